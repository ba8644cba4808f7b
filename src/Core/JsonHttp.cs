using System.Collections.Generic;

namespace WarpSentinel.Core
{
    public sealed class JsonObj : List<KeyValuePair<string, object>>
    {
        public void Add(string name, object value) { Add(new KeyValuePair<string, object>(name, value)); }
        public bool Has(string name)
        {
            foreach (var p in this) if (p.Key == name) return true;
            return false;
        }
        public object Get(string name)
        {
            foreach (var p in this) if (p.Key == name) return p.Value;
            return null;
        }
        public void Set(string name, object value)
        {
            for (int i = 0; i < Count; i++)
                if (this[i].Key == name) { this[i] = new KeyValuePair<string, object>(name, value); return; }
            Add(name, value);
        }
    }
}
