/*
 * Recycles objects: Get hands out a free object or makes a new one with the create delegate, and
 * Free runs the clear delegate and marks the object free again. Both sets compare items by T's
 * equality, so reference types such as HashSet<int> are tracked by identity.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MaxQuantPLibS.Dia.Lib
{
    public class Pool<T>
    {
        private readonly HashSet<T> _inUse;
        private readonly HashSet<T> _free;
        private readonly Func<T> _create;
        private readonly Action<T> _clear;

        public Pool(Func<T> create, Action<T> clear)
        {
            _inUse = new HashSet<T>();
            _free = new HashSet<T>();
            _create = create;
            _clear = clear;
        }

        public T Get()
        {
            T item;
            if (_free.Any())
            {
                item = _free.First();
                _free.Remove(item);
            }
            else
            {
                item = _create();
            }

            _inUse.Add(item);
            return item;
        }

        public void Free(T item)
        {
            _inUse.Remove(item);
            _clear(item);
            _free.Add(item);
        }
    }
}
