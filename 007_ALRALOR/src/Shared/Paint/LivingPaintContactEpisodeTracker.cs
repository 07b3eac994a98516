/*
 * Decides, for each unordered pair of entity ids, whether a contact earns that pair's single mark,
 * and forgets pairs that go unseen for long enough. Callers bracket every simulation tick with
 * BeginTick and EndTick and call ObserveContact in between. Any call out of that order throws.
 * BeginTick clears each episode's seen flag, ObserveContact marks a pair seen and may spend its
 * mark, and EndTick counts absent ticks and drops pairs that have expired.
 */
using System.Diagnostics.CodeAnalysis;

namespace ALRALOR.Shared.Paint;

/// <summary>
/// Deduplicates one continuing pair for a single mark latch. A pair that stays absent for three simulation
/// ticks is forgotten, so a later contact of that pair starts a new episode.
/// </summary>
public sealed class LivingPaintContactEpisodeTracker
{
    public const float MinimumCollisionEnergyJoules = 5000f;
    public const int RearmAfterAbsentTicks = 3;

    /// <summary>
    /// Keyed by the normalized pair, so contacts reported as (7, 3) and (3, 7) share one episode.
    /// </summary>
    private readonly Dictionary<ContactPair, EpisodeState> _episodes = new();
    private bool _tickOpen;

    public void BeginTick()
    {
        if (_tickOpen)
            throw new InvalidOperationException("The previous contact tick has not ended.");

        foreach (var episode in _episodes.Values)
            episode.SeenThisTick = false;

        _tickOpen = true;
    }

    /// <returns>Whether this tick spends the pair's one mark through the closing/energy threshold.</returns>
    public bool ObserveContact(
        int firstEntityId,
        int secondEntityId,
        bool closing,
        float collisionEnergyJ
    )
    {
        if (!_tickOpen)
            throw new InvalidOperationException(
                "BeginTick must be called before observing contacts."
            );
        // NaN, infinite and negative energies are rejected before any episode is created or
        // refreshed.
        if (!float.IsFinite(collisionEnergyJ) || collisionEnergyJ < 0f)
            throw new ArgumentOutOfRangeException(nameof(collisionEnergyJ));

        var key = new ContactPair(firstEntityId, secondEntityId);
        if (!_episodes.TryGetValue(key, out var episode))
        {
            episode = new EpisodeState();
            _episodes.Add(key, episode);
        }

        episode.SeenThisTick = true;
        episode.AbsentTicks = 0;
        // A contact that is not closing, or is under 5000 J, still refreshes the episode, so a
        // long soft scrape keeps the pair alive without ever marking it. The first closing contact
        // at or above 5000 J returns true, and every later one returns false until the episode
        // expires.
        if (
            episode.MarkEmitted
            || !closing
            || collisionEnergyJ < MinimumCollisionEnergyJoules
        )
            return false;

        episode.MarkEmitted = true;
        return true;
    }

    public void EndTick()
    {
        if (!_tickOpen)
            throw new InvalidOperationException("No contact tick is open.");

        // Expired keys are collected first and removed after the loop, because removing from a
        // Dictionary while enumerating it throws.
        List<ContactPair>? expired = null;
        foreach (var entry in _episodes)
        {
            var episode = entry.Value;
            if (episode.SeenThisTick)
            {
                episode.AbsentTicks = 0;
                continue;
            }

            // Suppose a pair was last seen in tick 10. Its count reaches 1, 2 and 3 at the ends of
            // ticks 11, 12 and 13, and the pair is removed at the end of tick 13. A contact in
            // tick 14 then starts a fresh episode that can mark again.
            episode.AbsentTicks++;
            if (episode.AbsentTicks < RearmAfterAbsentTicks)
                continue;

            expired ??= [];
            expired.Add(entry.Key);
        }

        if (expired is not null)
        {
            foreach (var key in expired)
                _episodes.Remove(key);
        }

        _tickOpen = false;
    }

    private sealed class EpisodeState
    {
        public bool SeenThisTick { get; set; }
        public bool MarkEmitted { get; set; }
        public int AbsentTicks { get; set; }
    }

    private readonly struct ContactPair : IEquatable<ContactPair>
    {
        private int First { get; }
        private int Second { get; }

        /// <summary>
        /// Putting the smaller id first makes the key independent of argument order. Equal ids
        /// still form a valid pair.
        /// </summary>
        public ContactPair(int first, int second)
        {
            if (first <= second)
            {
                First = first;
                Second = second;
                return;
            }

            First = second;
            Second = first;
        }

        public bool Equals(ContactPair other)
        {
            return First == other.First && Second == other.Second;
        }

        public override bool Equals([NotNullWhen(true)] object? obj)
        {
            return obj is ContactPair other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(First, Second);
        }
    }
}
