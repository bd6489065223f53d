/*
 * Appends one JSON object per line to a fixed log file, only when an environment variable equals
 * exactly "1", read once at type initialization. Log builds each line; Pt, Num and Str format
 * values for the data fragment that callers supply.
 */
using System;
using System.Globalization;
using Rhino.Geometry;

namespace RalvoNix.HullFairing
{
    /// <summary>Set <c>RALVONIX_HULL_DEBUG=1</c> for verbose debug logging.</summary>
    internal static class HullDebugLog
    {
        private const string LogPath = @"C:\Users\user\Projects\RalvoNix 1.2\debug-71b1d8.log";

        /// <summary>Off by default — noisy per-solve JSON. Set <c>RALVONIX_HULL_DEBUG=1</c> to enable.</summary>
        public static readonly bool Enabled =
            string.Equals(
                Environment.GetEnvironmentVariable("RALVONIX_HULL_DEBUG"),
                "1",
                StringComparison.Ordinal);

        /// <summary>
        /// Location, message and tag are inserted unescaped, while a null or empty dataJson becomes
        /// {}.
        /// </summary>
        public static void Log(string location, string message, string dataJson, string tag)
        {
            if (!Enabled)
            {
                return;
            }
            // Any exception here is swallowed, so logging cannot interrupt the caller.
            try
            {
                var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Six GUID hex digits make same-millisecond ids unlikely to collide.
                var id = "log_" + ts + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);
                var line = "{\"sessionId\":\"71b1d8\",\"id\":\"" + id + "\",\"timestamp\":" + ts
                           + ",\"location\":\"" + location + "\",\"message\":\"" + message
                           + "\",\"hypothesisId\":\"" + tag + "\",\"data\":"
                           + (string.IsNullOrEmpty(dataJson) ? "{}" : dataJson) + "}\n";
                System.IO.File.AppendAllText(LogPath, line);
            }
            catch
                {
                    /* log is best-effort */
                }
        }

        /// <summary>Same line as <see cref="Log"/>, for the powering callers' argument order.</summary>
        public static void Write(string tag, string location, string message, string dataJson) =>
            Log(location, message, dataJson, tag);

        public static string Pt(Point3d p) =>
            string.Format(CultureInfo.InvariantCulture, "[{0:R},{1:R},{2:R}]", p.X, p.Y, p.Z);

        /// <summary>
        /// Round-trip format with invariant culture keeps full precision and a dot decimal in any
        /// locale.
        /// </summary>
        public static string Num(double d) => d.ToString("R", CultureInfo.InvariantCulture);

        /// <summary>
        /// Backslashes are escaped before quotes so the added escape backslashes are not doubled.
        /// </summary>
        public static string Str(string s) =>
            s == null ? "null" : "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}
