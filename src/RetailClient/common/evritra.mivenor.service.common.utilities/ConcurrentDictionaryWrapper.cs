using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace evritra.mivenor.service.common.utilities
{
    /// <summary>
    /// Each call is atomic on its own, but a Get followed by an AddOrUpdate is not; callers needing
    /// both hold their own lock.
    /// </summary>
    public class ConcurrentDictionaryWrapper<TKey, TValue>
    {
        private ConcurrentDictionary<TKey, TValue> mDictionary = new ConcurrentDictionary<TKey, TValue>();

        public int Count
        {
            get
            {
                return mDictionary.Count;
            }
        }

        public TValue Get(TKey key)
        {
            TValue value;
            // A missing key gives default(TValue), so a stored null cannot be told apart from no
            // entry.
            return mDictionary.TryGetValue(key, out value) ? value : default(TValue);
        }

        public void AddOrUpdate(TKey key, TValue value)
        {
            mDictionary[key] = value;
        }

        public void Remove(TKey key)
        {
            TValue value;
            // Removing a key that is not present does nothing.
            mDictionary.TryRemove(key, out value);
        }

        public bool ContainsKey(TKey key)
        {
            return mDictionary.ContainsKey(key);
        }

        public List<TValue> GetValues()
        {
            // This returns a copy, so later changes to the dictionary do not affect the list.
            return mDictionary.Values.ToList();
        }
    }
}
