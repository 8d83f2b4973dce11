/*
 * Pairs objects with string ids in two dictionaries kept in step under one lock, so either side
 * finds the other; objects are compared by reference, not by Equals.
 */
using System.Collections.Generic;

namespace Shared.Client.Types
{
    /// <summary>
    /// Pairs objects with string ids both ways. Objects are matched by reference.
    /// </summary>
    public class BiDirectionalDictionary<T> where T : class
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, T> _objects = new Dictionary<string, T>();
        private readonly Dictionary<T, string> _ids = new Dictionary<T, string>(ReferenceEqualityComparer.Instance);

        public bool GetObjectFromId(string id, out T obj)
        {
            lock (_lock)
            {
                return _objects.TryGetValue(id, out obj);
            }
        }

        public bool GetIdFromObject(T obj, out string id)
        {
            lock (_lock)
            {
                return _ids.TryGetValue(obj, out id);
            }
        }

        public void AddObject(T obj, string id)
        {
            lock (_lock)
            {
                // A repeated id or object overwrites only its own entries: after AddObject(a, "x")
                // then AddObject(b, "x"), "x" finds b, yet a still finds "x".
                _objects[id] = obj;
                _ids[obj] = id;
            }
        }
    }
}
