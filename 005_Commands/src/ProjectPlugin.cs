using System;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;

// Rhino takes a plug-in's id from its assembly's Guid; YsInstall looks RalvoNix up by it.
[assembly: Guid("0ab58677-1bb7-43cf-b13d-9a8c5e0acfa2")]

namespace RhinoCodePlatform.Rhino3D.Projects.Plugin
{
    /// <summary>
    /// The plug-in that Rhino 8's script editor generates around a script project: it owns the
    /// project's commands, and each command runs its script through <see cref="RunCode"/>.
    /// The scripts themselves (the project data the script editor embeds) are in no file of this
    /// build, so a command can only say so.
    /// </summary>
    public class ProjectPlugin : PlugIn
    {
        public ProjectPlugin()
        {
            Instance = this;
        }

        /// <summary>
        /// Returns the instance of this plug-in.
        /// </summary>
        public static ProjectPlugin Instance { get; private set; }

        /// <summary>
        /// Prepares the plug-in before a command runs (once). The generated plug-in loads the script
        /// platform and its embedded project here; this build has neither, so there is nothing to do.
        /// </summary>
        public static void Initialize()
        {
        }

        /// <summary>
        /// Runs the script of the command with this id: none is part of this build, so it reports that
        /// on the command line and fails.
        /// </summary>
        public static Result RunCode(Command command, Guid id, RhinoDoc doc, RunMode mode)
        {
            RhinoApp.WriteLine("{0}: the script of this command ({1}) is not part of this build; nothing was done.", command.EnglishName, id);
            return Result.Failure;
        }
    }
}
