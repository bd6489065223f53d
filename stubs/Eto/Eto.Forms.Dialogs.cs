// Stand-in for Eto.Forms' modal dialogs (folder picker, message box). No dialog is ever shown, so nothing blocks the
// example or the tests: each answers at once as the user would by accepting what it offers, and writes the question
// and the answer to the console. SelectFolderDialog answers Ok with the folder it opens at (its Directory) when that
// folder exists, else Cancel; MessageBox answers its default button (the first button when Default).
using System;

namespace Eto.Forms
{
    public enum DialogResult { None, Ok, Cancel, Yes, No, Abort, Ignore, Retry }
    public enum MessageBoxButtons { OK, OKCancel, YesNo, YesNoCancel }
    public enum MessageBoxType { Information, Warning, Error, Question }
    public enum MessageBoxDefaultButton { Default, OK, Cancel, Yes, No }

    public class Control { }

    public class Window : Control { }

    public class SelectFolderDialog
    {
        public string Title { get; set; }
        public string Directory { get; set; }

        public DialogResult ShowDialog(Control parent)
        {
            var result = !string.IsNullOrEmpty(Directory) && System.IO.Directory.Exists(Directory) ? DialogResult.Ok : DialogResult.Cancel;
            Console.WriteLine($"[dialog] {Title}: {Directory} -> {result}");
            return result;
        }
    }

    public static class MessageBox
    {
        public static DialogResult Show(Control parent, string text, string caption, MessageBoxButtons buttons,
            MessageBoxType type = MessageBoxType.Information, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Default)
        {
            DialogResult result;
            switch (defaultButton)
            {
                case MessageBoxDefaultButton.OK: result = DialogResult.Ok; break;
                case MessageBoxDefaultButton.Cancel: result = DialogResult.Cancel; break;
                case MessageBoxDefaultButton.Yes: result = DialogResult.Yes; break;
                case MessageBoxDefaultButton.No: result = DialogResult.No; break;
                default: result = buttons == MessageBoxButtons.YesNo || buttons == MessageBoxButtons.YesNoCancel ? DialogResult.Yes : DialogResult.Ok; break;
            }
            Console.WriteLine($"[dialog] {caption}: {text.Replace("\n", " ")} -> {result}");
            return result;
        }
    }
}
