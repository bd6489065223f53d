/*
 * Keeps one process-wide set of Presets components and passes Rhino document events on to them.
 * The first Register attaches handlers for begin-save, end-open and idle, and records the active
 * document; later calls only add to the set. Idle polling compares the active document by
 * reference with the tracked one and reports a switch with both the old and new documents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;

namespace RalvoNix.Presets
{
    /// <summary>
    /// Routes Rhino save/open/document-switch hooks to registered Presets components.
    /// </summary>
    internal static class PresetRhinoBind
    {
        /// <summary>
        /// Guarded by locking on itself; the handlers only see copies taken through Snapshot.
        /// </summary>
        private static readonly HashSet<PresetsComponent> Components = new HashSet<PresetsComponent>();
        /// <summary>
        /// Checked and set inside the Components lock in Register, so hooks are attached once even
        /// with concurrent registrations; Unregister leaves them attached.
        /// </summary>
        private static bool _hooksRegistered;
        private static RhinoDoc _trackedActiveDoc;

        internal static void Register(PresetsComponent component)
        {
            if (component == null)
                return;

            lock (Components)
            {
                Components.Add(component);
                EnsureHooks();
            }
        }

        internal static void Unregister(PresetsComponent component)
        {
            if (component == null)
                return;

            lock (Components)
            {
                Components.Remove(component);
            }
        }

        private static void EnsureHooks()
        {
            if (_hooksRegistered)
                return;

            RhinoDoc.BeginSaveDocument += OnBeginSaveDocument;
            RhinoDoc.EndOpenDocument += OnEndOpenDocument;
            RhinoApp.Idle += OnIdle;
            _trackedActiveDoc = RhinoDoc.ActiveDoc;
            _hooksRegistered = true;
        }

        private static IEnumerable<PresetsComponent> Snapshot()
        {
            lock (Components)
            {
                // Copying under the lock lets callbacks run unlocked, and lets components register
                // or unregister during a callback without breaking the loop.
                return Components.ToList();
            }
        }

        private static void OnBeginSaveDocument(object sender, Rhino.DocumentSaveEventArgs e)
        {
            var doc = e?.Document;
            if (doc == null)
                return;

            foreach (var component in Snapshot())
            {
                component.OnRhinoBeginSave(doc);
            }
        }

        private static void OnEndOpenDocument(object sender, Rhino.DocumentOpenEventArgs e)
        {
            var doc = e?.Document;
            if (doc == null)
                return;

            // Updating the tracked document here means the next idle tick sees no change, so an
            // opened document gets only OnRhinoEndOpen and not a second switch notice.
            _trackedActiveDoc = doc;

            foreach (var component in Snapshot())
            {
                component.OnRhinoEndOpen(doc);
            }
        }

        private static void OnIdle(object sender, EventArgs e)
        {
            var active = RhinoDoc.ActiveDoc;
            if (ReferenceEquals(active, _trackedActiveDoc))
                return;

            var previous = _trackedActiveDoc;
            _trackedActiveDoc = active;

            foreach (var component in Snapshot())
            {
                component.OnRhinoActiveDocChanged(active, previous);
            }
        }
    }
}
