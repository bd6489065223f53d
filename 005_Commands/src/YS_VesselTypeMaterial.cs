/*
 * Supplies the YS_VesselTypeMaterial command. Each run calls ProjectPlugin.Initialize, then passes
 * the command, its Guid, the document and the run mode to ProjectPlugin.RunCode.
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
  public class ProjectCommand_e8847bc8 : Command
  {
    public Guid CommandId { get; } = new Guid("e8847bc8-d703-4f60-a88f-b0c7cb952e3c");
    public ProjectCommand_e8847bc8() => Instance = this;
    /// <summary>
    /// The setter is private, so outside code can read the instance that was constructed but cannot
    /// replace it.
    /// </summary>
    public static ProjectCommand_e8847bc8 Instance { get; private set; }
    public override string EnglishName => "YS_VesselTypeMaterial";

    protected override string CommandContextHelpUrl => "";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      ProjectPlugin.Initialize();

      // The Result comes straight from RunCode, so success, cancel or failure is decided there.
      return ProjectPlugin.RunCode(this, CommandId, doc, mode);
    }
  }

}
