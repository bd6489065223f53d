using System;
using Rhino;
using Rhino.Commands;

namespace RhinoCodePlatform.Rhino3D.Projects.Plugin
{
    /// <summary>
    /// Rhino Command
    /// </summary>
    [CommandStyle(Style.Hidden | Style.ScriptRunner)]
    public class ProjectCommand_b8e4f6a1 : Command
    {
        public Guid CommandId { get; } = new Guid("b8e4f6a1-3c2d-4e5f-9a0b-1c2d3e4f5a6b");
  
        public ProjectCommand_b8e4f6a1()
        {
            Instance = this;
        }

        /// <summary>
        /// Returns the instance of this command.
        /// </summary>
        public static ProjectCommand_b8e4f6a1 Instance { get; private set; }

        /// <summary>
        /// Returns the English name of the command.
        /// </summary>
        public override string EnglishName => "RalvoNixCore";

        protected override string CommandContextHelpUrl => string.Empty;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            ProjectPlugin.Initialize();
            return ProjectPlugin.RunCode(this, CommandId, doc, mode);
        }
    }
}
