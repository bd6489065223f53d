/*
 * Defines a Rhino command in the script-runner style. Each run calls ProjectPlugin.Initialize,
 * then ProjectPlugin.RunCode, passing the command itself, its fixed Guid, the document and the run
 * mode. It returns RunCode's result unchanged.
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
    public class ProjectCommand_63d1cca6 : Command
    {
        public Guid CommandId { get; } = new Guid("63d1cca6-632f-43a8-8a72-b7006a82267f");

        public ProjectCommand_63d1cca6()
        {
            // Instance holds the last constructed object and stays null until this constructor
            // runs.
            Instance = this;
        }

        ///<summary>The only instance of the ProjectCommand_63d1cca6 command.</summary>
        public static ProjectCommand_63d1cca6 Instance { get; private set; }

        public override string EnglishName => "YS_Templates";
        protected override string CommandContextHelpUrl => "";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            ProjectPlugin.Initialize();
            return ProjectPlugin.RunCode(this, CommandId, doc, mode);
        }
    }
}
