using System;
using System.Collections.Generic;

namespace PelbeTro.Utilities.ResourceManager
{
    /// <summary>
    /// A cache of loaded resources, such as decoded images, held within a memory budget: past
    /// <see cref="TotalMemory"/>, the least recently used ones are dropped, to be loaded again when
    /// they are needed.
    /// </summary>
    public class ResourceManager
    {
        private class Entry
        {
            public string Key;
            public object Value;
            public long Size;
        }

        private static ResourceManager s_current = new ResourceManager();

        private LinkedList<Entry> _entries = new LinkedList<Entry>();
        private Dictionary<string, LinkedListNode<Entry>> _index = new Dictionary<string, LinkedListNode<Entry>>();
        private long _totalMemory = long.MaxValue;
        private long _usedMemory;

        /// <summary>
        /// Gets the program's cache.
        /// </summary>
        public static ResourceManager Current
        {
            get { return s_current; }
        }

        /// <summary>
        /// Gets or sets the budget, in bytes. No limit until it is set.
        /// </summary>
        public long TotalMemory
        {
            get { return _totalMemory; }
            set
            {
                lock (_entries)
                {
                    _totalMemory = value;
                    Trim();
                }
            }
        }

        /// <summary>
        /// Returns the resource cached under <paramref name="key"/>, now the most recently used,
        /// or null when it is not (or no longer) cached.
        /// </summary>
        public object Get(string key)
        {
            lock (_entries)
            {
                LinkedListNode<Entry> node;
                if (!_index.TryGetValue(key, out node))
                    return null;
                _entries.Remove(node);
                _entries.AddFirst(node);
                return node.Value.Value;
            }
        }

        /// <summary>
        /// Caches a resource that takes <paramref name="size"/> bytes under
        /// <paramref name="key"/>, in place of any before, then drops the least recently used
        /// ones past the budget. The newest stays, even alone past the budget.
        /// </summary>
        public void Add(string key, object value, long size)
        {
            lock (_entries)
            {
                LinkedListNode<Entry> node;
                if (_index.TryGetValue(key, out node))
                    Remove(node);
                Entry entry = new Entry();
                entry.Key = key;
                entry.Value = value;
                entry.Size = size;
                _index[key] = _entries.AddFirst(entry);
                _usedMemory += size;
                Trim();
            }
        }

        private void Trim()
        {
            while (_usedMemory > _totalMemory && _entries.Count > 1)
                Remove(_entries.Last);
        }

        private void Remove(LinkedListNode<Entry> node)
        {
            _entries.Remove(node);
            _index.Remove(node.Value.Key);
            _usedMemory -= node.Value.Size;
        }
    }
}
