using System.Collections.Generic;
using System.Linq;

namespace RalvoNix.Presets
{
    /// <summary>
    /// Offers each registered Presets component's manual save once when the Grasshopper document closes
    /// (every component hears the close; only the first call offers), and re-arms when a document opens.
    /// </summary>
    internal static class PresetCloseHooks
    {
        private static readonly HashSet<PresetsComponent> Components = new HashSet<PresetsComponent>();
        private static bool _offered;

        internal static void Register(PresetsComponent component)
        {
            if (component == null)
                return;
            lock (Components) { Components.Add(component); }
        }

        internal static void Unregister(PresetsComponent component)
        {
            if (component == null)
                return;
            lock (Components) { Components.Remove(component); }
        }

        internal static void OfferSaveFromClose()
        {
            List<PresetsComponent> snapshot;
            lock (Components)
            {
                if (_offered)
                    return;
                _offered = true;
                snapshot = Components.ToList();
            }

            foreach (var component in snapshot)
                component.OfferManualSaveOnClose();
        }

        internal static void ResetOffer()
        {
            lock (Components) { _offered = false; }
        }
    }
}
