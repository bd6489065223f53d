using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Rhino;

namespace RalvoNix.Structure
{
    /// <summary>
    /// Verbose timing for debugging (set RALVONIX_TIMING to a value other than 0 to enable).
    /// Writes one JSON object per line to %LOCALAPPDATA%\YachtSoft\structure-timing.jsonl
    /// </summary>
    public static class StructureTiming
    {
        private static readonly string LogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalvoNix",
            "structure-timing.jsonl");

        private static readonly bool Verbose = ResolveVerbose();
        private static bool _dirReady;

        private static bool ResolveVerbose()
        {
            try
            {
                string v = Environment.GetEnvironmentVariable("RALVONIX_TIMING");
                return !string.IsNullOrEmpty(v) && v.Trim() != "0";
            }
            catch
            {
                return false;
            }
        }

        public static bool IsVerbose => Verbose;

        /// <summary>Turn a millisecond duration into a short-form duration for step messages.</summary>
        public static string Seconds(long ms)
        {
            return (ms / 1000.0).ToString("0.0", CultureInfo.InvariantCulture)
                + " s";
        }

        /// <summary>
        /// Write a step log into the Rhino command history so the user sees live progress for the
        /// command they triggered, and mirror it to the verbose file log if enabled.
        /// </summary>
        public static void Say(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            try
            {
                RhinoApp.WriteLine(text);
                RhinoApp.Wait();
            }
            catch { }
            Write("command", text);
        }

        /// <summary>
        /// Log a timing line when verbose timing is on, adding it to the supplied message list
        /// (if any) and writing it to the JSONL file log.
        /// </summary>
        public static void Line(IList<string> messages, string owner, string text)
        {
            if (!Verbose)
                return;
            string line = "TIME " + owner + ": " + text;
            if (messages != null)
                messages.Add(line);
            Write(owner, text);
        }

        public static void Write(string location, string message)
        {
            if (!Verbose)
                return;
            try
            {
                if (!_dirReady)
                {
                    string dir = Path.GetDirectoryName(LogPath);
                    if (!string.IsNullOrEmpty(dir))
                        Directory.CreateDirectory(dir);
                    _dirReady = true;
                }

                long t = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                string payload =
                    "{\"location\":\"" + Esc(location) + "\",\"message\":\"" + Esc(message) +
                    "\",\"timestamp\":" + t.ToString(CultureInfo.InvariantCulture) + "}";
                File.AppendAllText(LogPath, payload + "\n");
            }
            catch { }
        }

        private static string Esc(string s)
        {
            if (string.IsNullOrEmpty(s))
                return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
