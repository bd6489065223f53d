/*
 * Registers a Rhino command named YS_Project. Each run calls ProjectPlugin.Initialize, then passes
 * the command itself, its fixed Guid, the document and the run mode to ProjectPlugin.RunCode, and
 * returns that call's Result unchanged.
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
  public class ProjectCommand_e4b989e3 : Command
  {
    public Guid CommandId { get; } = new Guid("e4b989e3-4e43-480a-9973-97acd424469e");
    /// <summary>
    /// Each construction overwrites the static Instance, so it refers to the most recently built
    /// object.
    /// </summary>
    public ProjectCommand_e4b989e3() => Instance = this;
    public static ProjectCommand_e4b989e3 Instance { get; private set; }
    public override string EnglishName => "YS_Project";

    protected override string CommandContextHelpUrl => "";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      ProjectPlugin.Initialize();

      return ProjectPlugin.RunCode(this, CommandId, doc, mode);
    }
  }

}
