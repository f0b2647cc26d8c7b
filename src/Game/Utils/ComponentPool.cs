using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Hellmets.Game.Utils
{
    /// <summary>
    /// Pool of prefab instances. Get activates a free instance (or instantiates a new one),
    /// Release resets it and keeps it for the next Get. Releasing an instance twice does nothing.
    /// </summary>
    public class ComponentPool<T> where T : Component
    {
        private readonly T _prefab;
        private readonly Action<T> _reset;
        private readonly Stack<T> _free = new Stack<T>();
        private readonly HashSet<T> _active = new HashSet<T>();

        public ComponentPool(T prefab, Action<T> reset)
        {
            _prefab = prefab;
            _reset = reset;
        }

        public T Get()
        {
            // Destroyed instances (scene teardown) are skipped by Unity's null check.
            T instance = null;
            while (_free.Count > 0 && !instance)
            {
                instance = _free.Pop();
            }

            if (!instance)
            {
                instance = Object.Instantiate(_prefab);
            }

            _active.Add(instance);
            instance.gameObject.SetActive(true);
            return instance;
        }

        public void Release(T instance)
        {
            if (!_active.Remove(instance))
            {
                return;
            }

            _reset(instance);
            _free.Push(instance);
        }

        public void ReleaseAll()
        {
            foreach (T instance in new List<T>(_active))
            {
                Release(instance);
            }
        }
    }
}
