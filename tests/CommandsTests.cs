/*
 * Runs plug-in commands through the real command line. It checks that YS_Templates is recognised
 * but fails because its script is not in this build, and that an unknown name is rejected. Console
 * output is captured and searched for the expected lines. The test then checks that
 * YsInstall.RhpDir resolves to the folder of the assembly holding ProjectPlugin.
 */
using System;
using System.IO;
using RalvoNix.Components;
using Rhino;
using RhinoCodePlatform.Rhino3D.Projects.Plugin;
using Xunit;

namespace RalvoNix.Tests
{
    public class CommandsTests
    {
        [Fact]
        public void ACommandRunsByNameThroughThePlugIn_WhichYsInstallFindsByItsGuid()
        {
            // Both objects are created before any RunScript call. The assertions expect
            // YS_Templates to be known by name while YS_NoSuchCommand is not.
            new ProjectPlugin();
            new ProjectCommand_6856e347();
            var output = new StringWriter();
            var console = Console.Out;
            // Console.Out is swapped to capture the messages. The finally block restores it even
            // if RunScript throws, so later tests still write to the real console.
            Console.SetOut(output);
            try
            {
                Assert.False(RhinoApp.RunScript("YS_Templates", true));
                Assert.False(RhinoApp.RunScript("YS_NoSuchCommand", true));
            }
            finally { Console.SetOut(console); }
            Assert.Contains("YS_Templates: the script of this command (6856e347-bc3b-4c23-8779-2bc66633797e) is not part of this build", output.ToString());
            Assert.Contains("YS_Templates: Failure", output.ToString());
            Assert.Contains("Unknown command: YS_NoSuchCommand", output.ToString());

            // RhpDir returns the folder and reports through its out parameter how that folder was
            // found.
            Assert.Equal(Path.GetDirectoryName(typeof(ProjectPlugin).Assembly.Location), YsInstall.RhpDir(out string source));
            Assert.Equal("registered path", source);
        }
    }
}
