using System;
using Rhino;
using Rhino.Commands;

namespace RhinoCodePlatform.Rhino3D.Projects.Plugin
{
    /// <summary>
    /// Rhino Command
    /// </summary>
    [CommandStyle(Style.Hidden | Style.ScriptRunner)]
    public class ProjectCommand_2f54355f : Command
    {
        public Guid CommandId { get; } = new Guid("2f54355f-f41a-4692-b885-c0f82b14c048");
  
        public ProjectCommand_2f54355f()
        {
            Instance = this;
        }

        /// <summary>
        /// Returns the instance of this command.
        /// </summary>
        public static ProjectCommand_2f54355f Instance { get; private set; }

        /// <summary>
        /// Returns the English name of the command.
        /// </summary>
        public override string EnglishName => "RalvoNix";

        protected override string CommandContextHelpUrl => string.Empty;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            ProjectPlugin.Initialize();
            return ProjectPlugin.RunCode(this, CommandId, doc, mode);
        }
    }
}
