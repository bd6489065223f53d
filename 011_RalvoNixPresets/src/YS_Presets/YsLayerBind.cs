using System;
using Rhino;
using Rhino.DocObjects;
using RalvoNix.Common.Layers;

namespace RalvoNix.Presets
{
    /// <summary>
    /// Keep the RalvoNix layer tree alive in every Rhino document.
    ///
    /// Two subscribers, both install-once: RhinoDoc.NewDocument (a new empty
    /// file) and RhinoDoc.EndOpenDocument (an existing file). Merge opens
    /// (imports into a document that is already there) are skipped.
    ///
    /// Never throws, because a faulting document event must not take Rhino
    /// down with it.
    /// </summary>
    internal static class YsLayerBind
    {
        private static readonly object Gate = new object();
        private static bool _hooksRegistered;

        /// <summary>Install the hooks if they are not already installed, then
        /// heal the document that is already open (the plug-in may have loaded
        /// on top of an open document, where neither event fires).</summary>
        internal static void EnsureHooks()
        {
            lock (Gate)
            {
                if (_hooksRegistered)
                    return;
                RhinoDoc.NewDocument += OnNewDocument;
                RhinoDoc.EndOpenDocument += OnEndOpenDocument;
                _hooksRegistered = true;
            }

            Sync(RhinoDoc.ActiveDoc);
        }

        /// <summary>
        /// New empty file: Rhino hands us the document directly.
        /// </summary>
        private static void OnNewDocument(object sender, DocumentEventArgs e)
        {
            Sync(e?.Document);
        }

        /// <summary>
        /// Existing file just loaded. Merge=true means the file was imported
        /// into a document that is already open, so it is left alone.
        /// </summary>
        private static void OnEndOpenDocument(object sender, DocumentOpenEventArgs e)
        {
            if (e != null && e.Merge)
                return;

            Sync(e?.Document);
        }

        /// <summary>
        /// Create or adopt the RalvoNix tree in <paramref name="doc"/>.
        /// A null document leaves nothing to do.
        /// </summary>
        private static void Sync(RhinoDoc doc)
        {
            if (doc == null)
                return;

            try
            {
                YsLayerSyncResult result = YsLayerService.EnsureAll(doc, null);

                if (result.Failures.Count > 0)
                    RhinoApp.WriteLine(result.Summary());
                else if (result.Created.Count > 0 || result.Adopted.Count > 0)
                    RhinoApp.WriteLine(result.Summary());
            }
            catch (Exception ex)
            {
                // A document event that throws would propagate up through
                // Rhino's event dispatcher and could fail the host's open/new
                // operation; log and carry on instead.
                RhinoApp.WriteLine("RalvoNix: layer sync failed: " + ex.Message);
            }
        }
    }
}
