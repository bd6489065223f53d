using System;
using System.IO;

namespace RalvoNix.Presets
{
    /// <summary>
    /// Folder picking state for the file-browse nodes: the last picked folder and a status line.
    /// </summary>
    public sealed class FolderBrowseState
    {
        public const string DefaultTitle = "Open Local Folder";
        private const string NotSet = "Not set - press Open to choose a folder";

        private string _path = "";
        private string _status = NotSet;

        /// <summary>Last folder the user picked, full path. Empty until they pick one.</summary>
        public string Path { get { return _path; } }

        public string Status { get { return _status; } }

        /// <summary>The folder to open the picker at: the last pick, else the settings root,
        /// else the desktop, whichever exists first.</summary>
        public string StartDirectory(string settingsRoot, string desktop)
        {
            return FirstExistingDirectory(_path, settingsRoot, desktop);
        }

        /// <summary>The first entry that names a folder which exists, else "".</summary>
        public static string FirstExistingDirectory(params string[] candidates)
        {
            if (candidates == null) return "";
            foreach (string candidate in candidates)
            {
                string folder = Normalize(candidate);
                if (folder.Length == 0) continue;
                try { if (Directory.Exists(folder)) return folder; }
                catch (ArgumentException) { }
            }
            return "";
        }

        /// <summary>The picker title: the configured one, else the default.</summary>
        public static string ResolveTitle(string title)
        {
            string t = (title == null) ? "" : title.Trim();
            return t.Length > 0 ? t : DefaultTitle;
        }

        public void ApplyPick(string picked)
        {
            string folder = Normalize(picked);
            if (folder.Length == 0)
            {
                _status = _path.Length > 0 ? "Cancelled - kept " + _path : "Cancelled - nothing stored";
            }
            else
            {
                _path = folder;
                _status = "Picked " + folder;
            }
        }

        public void Clear()
        {
            _path = "";
            _status = "Cleared";
        }

        public static string Normalize(string path)
        {
            string p = (path == null) ? "" : path.Trim().Trim('"');
            if (p.Length == 0) return "";
            try
            {
                string full = System.IO.Path.GetFullPath(p);
                string trimmed = full.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
                return trimmed.Length == 0 || trimmed.EndsWith(":", StringComparison.Ordinal) ? full : trimmed;
            }
            catch (Exception) { return p; }
        }
    }
}
