// Stand-in for the Entitas library (Context<TEntity>): creates, tracks and destroys the entities of one world.
using System;
using System.Collections.Generic;

namespace Entitas
{
    public class Context<TEntity> where TEntity : Entity
    {
        private readonly int _totalComponents;
        private readonly ContextInfo _contextInfo;
        private readonly Func<Entity, IAERC> _aercFactory;
        private readonly Func<TEntity> _entityFactory;
        // Kept in creation order, so GetEntities lists entities oldest first.
        private readonly List<TEntity> _entities = new List<TEntity>();
        private readonly Dictionary<TEntity, int> _present = new Dictionary<TEntity, int>(ReferenceEqualityComparer.Instance);
        private TEntity[] _cache;
        private int _creationIndex;

        public Context(int totalComponents, int startCreationIndex, ContextInfo contextInfo,
            Func<Entity, IAERC> aercFactory, Func<TEntity> entityFactory)
        {
            _totalComponents = totalComponents;
            _creationIndex = startCreationIndex;
            _contextInfo = contextInfo;
            _aercFactory = aercFactory;
            _entityFactory = entityFactory;
        }

        public int totalComponents => _totalComponents;
        public ContextInfo contextInfo => _contextInfo;
        public int count => _entities.Count;

        public TEntity CreateEntity()
        {
            // New entities always come from the factory here; Entitas first reuses entities from a
            // pool of destroyed ones, and this stub keeps no such pool.
            var entity = _entityFactory();
            // A null aercFactory gives the entity no reference counter here, so Retain and Release
            // do nothing and retainCount stays 0; Entitas falls back to a SafeAERC instead.
            entity.Initialize(_creationIndex++, _totalComponents, _contextInfo, _aercFactory?.Invoke(entity), OnDestroy);
            entity.Retain(this);
            _present.Add(entity, 0);
            _entities.Add(entity);
            _cache = null;
            return entity;
        }

        public bool HasEntity(TEntity entity) => _present.ContainsKey(entity);

        public TEntity[] GetEntities()
        {
            return _cache ??= _entities.ToArray();
        }

        public TEntity[] GetEntities(IMatcher<TEntity> matcher)
        {
            var result = new List<TEntity>();
            foreach (var entity in _entities)
                if (matcher.Matches(entity)) result.Add(entity);
            return result.ToArray();
        }

        public void DestroyAllEntities()
        {
            foreach (var entity in GetEntities())
                if (entity.isEnabled) entity.Destroy();
            _entities.Clear();
            _present.Clear();
            _cache = null;
        }

        private void OnDestroy(Entity entity)
        {
            var typed = (TEntity)entity;
            if (_present.Remove(typed))
            {
                _entities.Remove(typed);
                _cache = null;
            }
            entity.Release(this);
        }

        public override string ToString() => _contextInfo?.name ?? base.ToString();
    }
}
