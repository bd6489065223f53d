/*
 * Defines the YS_Configure Rhino command in the script-runner style. Each run calls
 * ProjectPlugin.Initialize first and then ProjectPlugin.RunCode with the command, its fixed Guid,
 * the document and the run mode.
 */
using System;

using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Registration;
using Rhino.UI;

using RhinoCodePlatform.Rhino3D.Displays;

namespace RhinoCodePlatform.Rhino3D.Projects.Plugin
{
    [CommandStyle(Style.ScriptRunner)]
    public class ProjectCommand_cc49c0ef : Command
    {
        public Guid CommandId { get; } = new Guid("cc49c0ef-ba37-4c55-881d-930ef63dee98");

        public ProjectCommand_cc49c0ef()
        {
            // The static Instance is set here, so it is null before construction and then points
            // to the last object built.
            Instance = this;
        }

        ///<summary>The only instance of the ProjectCommand_cc49c0ef command.</summary>
        public static ProjectCommand_cc49c0ef Instance { get; private set; }

        public override string EnglishName => "YS_Configure";
        protected override string CommandContextHelpUrl => "";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            ProjectPlugin.Initialize();
            return ProjectPlugin.RunCode(this, CommandId, doc, mode);
        }
    }
}
