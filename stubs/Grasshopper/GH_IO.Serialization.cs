// Stand-in for Grasshopper's GH_IO serialization: a writer/reader pair over an in-memory chunk of named values.
// A reader tells whether an item exists and reads a boolean directly.
using System.Collections.Generic;

namespace GH_IO.Serialization
{
    public interface GH_IWriter
    {
        void SetBoolean(string itemName, bool itemValue);
    }

    public interface GH_IReader
    {
        bool TryGetBoolean(string itemName, ref bool value);
        bool ItemExists(string itemName);
        bool GetBoolean(string itemName);
    }

    /// <summary>A named chunk that can be written and read back (what a saved .gh file holds for one object).</summary>
    public class GH_LooseChunk : GH_IWriter, GH_IReader
    {
        private readonly Dictionary<string, object> _items = new Dictionary<string, object>();

        public GH_LooseChunk(string name) { Name = name; }

        public string Name { get; }

        public void SetBoolean(string itemName, bool itemValue) => _items[itemName] = itemValue;

        public bool TryGetBoolean(string itemName, ref bool value)
        {
            if (!_items.TryGetValue(itemName, out var v) || !(v is bool b)) return false;
            value = b;
            return true;
        }

        public bool ItemExists(string itemName) => _items.ContainsKey(itemName);
        public bool GetBoolean(string itemName) => (bool)_items[itemName];
    }
}
