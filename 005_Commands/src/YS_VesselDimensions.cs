/*
 * Declares the YS_VesselDimensions command as a thin entry point. RunCommand calls
 * ProjectPlugin.Initialize before ProjectPlugin.RunCode, so RunCode starts only after Initialize
 * has returned.
 */
using System;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoCodePlatform.Rhino3D.Projects.Plugin
{
  [CommandStyle(Style.ScriptRunner)]
  public class ProjectCommand_62c790f0 : Command
  {
    public Guid CommandId { get; } = new Guid("62c790f0-c4d4-49e3-8387-214eb364deb6");
    public ProjectCommand_62c790f0() => Instance = this;
    public static ProjectCommand_62c790f0 Instance { get; private set; }
    /// <summary>
    /// EnglishName is the name typed at Rhino's command prompt to start this command.
    /// </summary>
    public override string EnglishName => "YS_VesselDimensions";

    protected override string CommandContextHelpUrl => "";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      ProjectPlugin.Initialize();

      return ProjectPlugin.RunCode(this, CommandId, doc, mode);
    }
  }

}
