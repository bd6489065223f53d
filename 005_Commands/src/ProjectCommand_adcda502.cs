using System;
using Rhino;
using Rhino.Commands;

namespace RhinoCodePlatform.Rhino3D.Projects.Plugin
{
    /// <summary>
    /// Rhino Command
    /// </summary>
    [CommandStyle(Style.ScriptRunner)]
    public class ProjectCommand_adcda502 : Command
    {
        public Guid CommandId { get; } = new Guid("adcda502-e13d-4d51-a239-b9f5035a133d");
  
        public ProjectCommand_adcda502()
        {
            Instance = this;
        }

        /// <summary>
        /// Returns the instance of this command.
        /// </summary>
        public static ProjectCommand_adcda502 Instance { get; private set; }

        /// <summary>
        /// Returns the English name of the command.
        /// </summary>
        public override string EnglishName => "YS_configure";

        protected override string CommandContextHelpUrl => string.Empty;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            ProjectPlugin.Initialize();
            return ProjectPlugin.RunCode(this, CommandId, doc, mode);
        }
    }
}
