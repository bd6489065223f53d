/*
 * Exposes YS_Templates as a Rhino command that does no work of its own. Each run initializes
 * ProjectPlugin and forwards the command, its Guid, the document and the mode to RunCode.
 */
using System;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoCodePlatform.Rhino3D.Projects.Plugin
{
  /// <summary>
  /// The ScriptRunner style lets this command run other Rhino commands through scripts while it is
  /// active.
  /// </summary>
  [CommandStyle(Style.ScriptRunner)]
  public class ProjectCommand_6856e347 : Command
  {
    public Guid CommandId { get; } = new Guid("6856e347-bc3b-4c23-8779-2bc66633797e");
    public ProjectCommand_6856e347() => Instance = this;
    public static ProjectCommand_6856e347 Instance { get; private set; }
    public override string EnglishName => "YS_Templates";

    protected override string CommandContextHelpUrl => "";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      ProjectPlugin.Initialize();

      return ProjectPlugin.RunCode(this, CommandId, doc, mode);
    }
  }

}
