using System;
using Rhino;
using Rhino.Commands;

namespace RhinoCodePlatform.Rhino3D.Projects.Plugin
{
    /// <summary>
    /// Rhino Command
    /// </summary>
    [CommandStyle(Style.ScriptRunner)]
    public class ProjectCommand_a23d1ba8 : Command
    {
        public Guid CommandId { get; } = new Guid("a23d1ba8-6a62-4e73-8438-2d5f5c60571e");
  
        public ProjectCommand_a23d1ba8()
        {
            Instance = this;
        }

        /// <summary>
        /// Returns the instance of this command.
        /// </summary>
        public static ProjectCommand_a23d1ba8 Instance { get; private set; }

        /// <summary>
        /// Returns the English name of the command.
        /// </summary>
        public override string EnglishName => "YS_RootDirectory";

        protected override string CommandContextHelpUrl => string.Empty;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            ProjectPlugin.Initialize();
            return ProjectPlugin.RunCode(this, CommandId, doc, mode);
        }
    }
}
