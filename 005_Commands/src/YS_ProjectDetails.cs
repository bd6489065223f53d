/*
 * Defines the YS_ProjectDetails command. Every run calls ProjectPlugin.Initialize, not just the
 * first run, then hands all work to ProjectPlugin.RunCode and reports whatever Result it returns.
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
  public class ProjectCommand_ae2e98fb : Command
  {
    /// <summary>
    /// The Guid is read-only and set once at construction, so RunCode receives the same value on
    /// every run; each command class here has its own literal.
    /// </summary>
    public Guid CommandId { get; } = new Guid("ae2e98fb-779f-4c61-9663-ce748a2c89e1");
    public ProjectCommand_ae2e98fb() => Instance = this;
    public static ProjectCommand_ae2e98fb Instance { get; private set; }
    public override string EnglishName => "YS_ProjectDetails";

    protected override string CommandContextHelpUrl => "";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      ProjectPlugin.Initialize();

      return ProjectPlugin.RunCode(this, CommandId, doc, mode);
    }
  }

}
