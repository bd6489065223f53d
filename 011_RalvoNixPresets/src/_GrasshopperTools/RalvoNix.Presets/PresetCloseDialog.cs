using Eto.Forms;
using Rhino.UI;

namespace RalvoNix.Presets
{
    /// <summary>The modal question asked on close when the canvas differs from the last saved preset.</summary>
    internal static class PresetCloseDialog
    {
        /// <summary>True when the user answers Save.</summary>
        internal static bool AskSave(string rhinoPath)
        {
            string file = string.IsNullOrWhiteSpace(rhinoPath) ? "this document" : System.IO.Path.GetFileName(rhinoPath);
            string text = "The Grasshopper controls differ from the last saved preset of " + file + ".\n\nSave them as a preset?";
            return MessageBox.Show(RhinoEtoApp.MainWindow, text, "Presets", MessageBoxButtons.YesNo,
                MessageBoxType.Question, MessageBoxDefaultButton.Yes) == DialogResult.Yes;
        }
    }
}
