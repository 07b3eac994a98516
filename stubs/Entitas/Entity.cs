// Stand-in for the Entitas library (Entity): holds components by index, as created by a Context.
using System;
using System.Collections.Generic;

namespace Entitas
{
    /// <summary>
    /// This entity raises no events, such as OnComponentAdded or OnComponentRemoved, which the
    /// Entitas entity raises when its components change.
    /// </summary>
    public class Entity
    {
        private IComponent[] _components = Array.Empty<IComponent>();
        private ContextInfo _contextInfo;
        private IAERC _aerc;
        private Action<Entity> _onDestroy;

        public int creationIndex { get; private set; }
        public bool isEnabled { get; private set; }
        public int totalComponents => _components.Length;
        public IAERC aerc => _aerc;
        public int retainCount => _aerc == null ? 0 : _aerc.retainCount;

        internal void Initialize(int creationIndex, int totalComponents, ContextInfo contextInfo, IAERC aerc, Action<Entity> onDestroy)
        {
            this.creationIndex = creationIndex;
            _components = new IComponent[totalComponents];
            _contextInfo = contextInfo;
            _aerc = aerc;
            _onDestroy = onDestroy;
            isEnabled = true;
        }

        /// <summary>
        /// The index is ignored and a new component is always built; Entitas first takes a pooled
        /// component for that index when one is free.
        /// </summary>
        public T CreateComponent<T>(int index) where T : IComponent, new() => new T();

        public void AddComponent(int index, IComponent component)
        {
            if (!isEnabled) throw new EntityIsNotEnabledException("add component " + NameOf(index));
            if (HasComponent(index)) throw new EntityAlreadyHasComponentException(index, NameOf(index));
            _components[index] = component;
        }

        public void RemoveComponent(int index)
        {
            if (!isEnabled) throw new EntityIsNotEnabledException("remove component " + NameOf(index));
            if (!HasComponent(index)) throw new EntityDoesNotHaveComponentException(index, NameOf(index));
            _components[index] = null;
        }

        /// <summary>Sets the component at the index, adding it when absent and removing it when null.</summary>
        public void ReplaceComponent(int index, IComponent component)
        {
            if (!isEnabled) throw new EntityIsNotEnabledException("replace component " + NameOf(index));
            _components[index] = component;
        }

        public IComponent GetComponent(int index)
        {
            if (!HasComponent(index)) throw new EntityDoesNotHaveComponentException(index, NameOf(index));
            return _components[index];
        }

        public bool HasComponent(int index) => index >= 0 && index < _components.Length && _components[index] != null;

        public bool HasComponents(int[] indices)
        {
            foreach (int index in indices)
                if (!HasComponent(index)) return false;
            return true;
        }

        public bool HasAnyComponent(int[] indices)
        {
            foreach (int index in indices)
                if (HasComponent(index)) return true;
            return false;
        }

        /// <summary>
        /// A new array is built on every call; Entitas caches this array until the components
        /// change.
        /// </summary>
        public IComponent[] GetComponents()
        {
            var list = new List<IComponent>();
            foreach (var component in _components)
                if (component != null) list.Add(component);
            return list.ToArray();
        }

        public int[] GetComponentIndices()
        {
            var list = new List<int>();
            for (int i = 0; i < _components.Length; i++)
                if (_components[i] != null) list.Add(i);
            return list.ToArray();
        }

        public void RemoveAllComponents()
        {
            if (!isEnabled) throw new EntityIsNotEnabledException("remove all components");
            Array.Clear(_components, 0, _components.Length);
        }

        public void Retain(object owner) => _aerc?.Retain(owner);
        public void Release(object owner) => _aerc?.Release(owner);

        /// <summary>Removes every component, disables the entity and takes it out of its context.</summary>
        public void Destroy()
        {
            if (!isEnabled) throw new EntityIsNotEnabledException("destroy entity");
            Array.Clear(_components, 0, _components.Length);
            isEnabled = false;
            _onDestroy?.Invoke(this);
        }

        private string NameOf(int index)
        {
            var names = _contextInfo?.componentNames;
            return names != null && index >= 0 && index < names.Length ? names[index] : index.ToString();
        }

        /// <summary>
        /// Entitas also lists the names of the components the entity holds; this gives only the
        /// creation index.
        /// </summary>
        public override string ToString() => "Entity_" + creationIndex;
    }
}
