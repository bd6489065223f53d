/*
 * Keeps one shared set of Rhino document event handlers and a registry of Pick Geometry
 * components, and asks the affected components to expire when an event may change what they
 * picked. Register adds a component and subscribes the events on first use, while Unregister only
 * removes it from the set. Replace and delete events reach components watching that object id.
 * Add, undelete and tag-change events reach components whose key is unlinked, and a document
 * switch reaches them all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;

namespace RalvoNix.Presets
{
    //Rhino document events for the Pick Geometry components, hooked once and
    //shared by all of them. Picked objects carry their tag in the user string
    //"YS_PickGeo".
    internal static class YsPickGeoBind
    {
        private const string TagKey = "YS_PickGeo";

        /// <summary>
        /// Set once and never cleared, so each event is subscribed at most once; Unregister leaves
        /// the handlers in place.
        /// </summary>
        private static bool _hooksRegistered;
        /// <summary>
        /// Last active document seen by OnIdle, compared by reference to notice a switch.
        /// </summary>
        private static RhinoDoc _trackedActiveDoc;
        private static readonly HashSet<YsPickGeoComponent> Components =
            new HashSet<YsPickGeoComponent>();

        //Counts every change that may add, restore or move a tag.
        internal static int TagStamp { get; private set; }

        internal static void Register(YsPickGeoComponent component)
        {
            if (component == null) return;
            lock (Components)
            {
                Components.Add(component);
                // Runs inside the lock, so two first registrations at once cannot both subscribe
                // the events.
                EnsureHooks();
            }
        }

        internal static void Unregister(YsPickGeoComponent component)
        {
            if (component == null) return;
            lock (Components) { Components.Remove(component); }
        }

        private static void EnsureHooks()
        {
            if (_hooksRegistered) return;

            RhinoDoc.ReplaceRhinoObject += OnReplace;
            RhinoDoc.DeleteRhinoObject += OnDelete;
            RhinoDoc.UndeleteRhinoObject += OnUndelete;
            RhinoDoc.AddRhinoObject += OnAdd;
            RhinoDoc.ModifyObjectAttributes += OnModifyAttributes;
            RhinoDoc.EndOpenDocument += OnDocSwitch;
            RhinoDoc.NewDocument += OnDocSwitch;
            RhinoApp.Idle += OnIdle;

            _trackedActiveDoc = RhinoDoc.ActiveDoc;
            _hooksRegistered = true;
        }

        /// <summary>
        /// Handlers loop over a copy taken under the lock, so the set can change during the loop
        /// without breaking enumeration.
        /// </summary>
        private static List<YsPickGeoComponent> Snapshot()
        {
            lock (Components) { return Components.ToList(); }
        }

        private static void OnReplace(object sender, RhinoReplaceObjectEventArgs e)
        {
            if (e != null) ExpireWatching(e.ObjectId);
        }

        private static void OnDelete(object sender, RhinoObjectEventArgs e)
        {
            if (e != null) ExpireWatching(e.ObjectId);
        }

        private static void OnUndelete(object sender, RhinoObjectEventArgs e)
        {
            // Bumped before the null check, so an undelete without event args still counts.
            TagStamp++;
            if (e != null) ExpireWatchingOrTagged(e.ObjectId, e.TheObject);
        }

        private static void OnAdd(object sender, RhinoObjectEventArgs e)
        {
            TagStamp++;
            if (e != null) ExpireTaggedIfUnlinked(e.TheObject);
        }

        //Only a change of the tag itself matters here.
        private static void OnModifyAttributes(object sender, RhinoModifyObjectAttributesEventArgs e)
        {
            string oldTag = e?.OldAttributes?.GetUserString(TagKey);
            string newTag = e?.NewAttributes?.GetUserString(TagKey);
            // Equal tags, including both null, mean the tag did not change, so nothing is counted
            // or expired.
            if (oldTag == newTag) return;

            TagStamp++;
            if (e?.RhinoObject != null) ExpireTaggedIfUnlinked(e.RhinoObject);
        }

        private static void OnDocSwitch(object sender, EventArgs e)
        {
            TagStamp++;
            foreach (var c in Snapshot()) c.RequestExpire();
        }

        //Switching the active document raises no event of its own, so it is
        //noticed on idle.
        private static void OnIdle(object sender, EventArgs e)
        {
            var active = RhinoDoc.ActiveDoc;
            // Same document object means no switch; a null active document after a real one does
            // count as a switch.
            if (ReferenceEquals(active, _trackedActiveDoc)) return;
            _trackedActiveDoc = active;
            OnDocSwitch(sender, e);
        }

        private static void ExpireWatching(Guid id)
        {
            foreach (var c in Snapshot())
                if (c.IsWatching(id)) c.RequestExpire();
        }

        private static void ExpireWatchingOrTagged(Guid id, RhinoObject obj)
        {
            string tag = obj != null ? obj.Attributes?.GetUserString(TagKey) : null;
            foreach (var c in Snapshot())
            {
                // && binds tighter than ||, so a null tag only skips the key test, and a watched
                // id still expires the component.
                if (c.IsWatching(id) || tag != null && c.IsUnlinkedKey(tag))
                    c.RequestExpire();
            }
        }

        private static void ExpireTaggedIfUnlinked(RhinoObject obj)
        {
            string tag = obj != null ? obj.Attributes?.GetUserString(TagKey) : null;
            // An empty tag is treated as untagged, so no component is expired.
            if (string.IsNullOrEmpty(tag)) return;
            foreach (var c in Snapshot())
                if (c.IsUnlinkedKey(tag)) c.RequestExpire();
        }
    }
}
