// Stand-in for the Entitas library (IMatcher<TEntity>, Matcher<TEntity>): selects entities by the components they hold.
using System.Collections.Generic;
using System.Linq;

namespace Entitas
{
    public interface IMatcher<TEntity> where TEntity : Entity
    {
        /// <summary>Every component index this matcher names (its all-of and any-of parts).</summary>
        int[] indices { get; }
        bool Matches(TEntity entity);
        IMatcher<TEntity> NoneOf(params int[] indices);
        IMatcher<TEntity> NoneOf(params IMatcher<TEntity>[] matchers);
    }

    public sealed class Matcher<TEntity> : IMatcher<TEntity> where TEntity : Entity
    {
        private int[] _allOf = System.Array.Empty<int>();
        private int[] _anyOf = System.Array.Empty<int>();
        private int[] _noneOf = System.Array.Empty<int>();

        public int[] allOfIndices => _allOf;
        public int[] anyOfIndices => _anyOf;
        public int[] noneOfIndices => _noneOf;
        /// <summary>
        /// Unlike Entitas, whose indices also include the none-of indices, this holds only the
        /// all-of and any-of indices.
        /// </summary>
        public int[] indices => _allOf.Concat(_anyOf).Distinct().ToArray();

        private Matcher()
        {
        }

        public static IMatcher<TEntity> AllOf(params int[] indices) => new Matcher<TEntity> { _allOf = Distinct(indices) };
        public static IMatcher<TEntity> AllOf(params IMatcher<TEntity>[] matchers) => AllOf(Merge(matchers));
        public static IMatcher<TEntity> AnyOf(params int[] indices) => new Matcher<TEntity> { _anyOf = Distinct(indices) };
        public static IMatcher<TEntity> AnyOf(params IMatcher<TEntity>[] matchers) => AnyOf(Merge(matchers));

        /// <summary>
        /// Returns a new matcher that adds to the earlier none-of indices; the Entitas matcher
        /// replaces them in place and returns itself.
        /// </summary>
        public IMatcher<TEntity> NoneOf(params int[] indices) =>
            new Matcher<TEntity> { _allOf = _allOf, _anyOf = _anyOf, _noneOf = Distinct(_noneOf.Concat(indices)) };

        public IMatcher<TEntity> NoneOf(params IMatcher<TEntity>[] matchers) => NoneOf(Merge(matchers));

        public bool Matches(TEntity entity)
        {
            if (entity == null || !entity.isEnabled) return false;
            foreach (int index in _allOf)
                if (!entity.HasComponent(index)) return false;
            if (_anyOf.Length > 0 && !entity.HasAnyComponent(_anyOf)) return false;
            foreach (int index in _noneOf)
                if (entity.HasComponent(index)) return false;
            return true;
        }

        /// <summary>
        /// Entitas throws when a matcher being merged names more than one index; this stub merges
        /// any.
        /// </summary>
        private static int[] Merge(IMatcher<TEntity>[] matchers)
        {
            var merged = new List<int>();
            foreach (var matcher in matchers) merged.AddRange(matcher.indices);
            return Distinct(merged);
        }

        private static int[] Distinct(IEnumerable<int> indices) => indices.Distinct().OrderBy(i => i).ToArray();

        public override string ToString() =>
            $"AllOf({string.Join(", ", _allOf)}).AnyOf({string.Join(", ", _anyOf)}).NoneOf({string.Join(", ", _noneOf)})";
    }
}
