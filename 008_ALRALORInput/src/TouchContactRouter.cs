using System;
using System.Collections.Generic;
using UnityEngine;

namespace ALRALOR.Input
{
    /// <summary>
    /// Router from one normalized platform snapshot to the portable flight
    /// surface. Compatibility callbacks, derived drags, or stale positions
    /// cannot recreate contacts after End is observed.
    /// </summary>
    public sealed class TouchContactRouter
    {
        private readonly HashSet<int> known = new();
        private readonly HashSet<int> ignoredUntilRelease = new();
        private readonly HashSet<int> alive = new();

        /// <summary> Drain tests only; ignored released ids do not count. </summary>
        public int KnownCount => known.Count;
        public bool IsKnown(int id) => known.Contains(id);
        public bool IsIgnored(int id) => ignoredUntilRelease.Contains(id);

        /// <summary>
        /// Routes one snapshot in four passes: cancel check, ends, moves and begins, then sweep of
        /// ids absent from the snapshot.
        /// </summary>
        public void Route(TouchFlightCore core, IReadOnlyList<TouchContact> contacts,
            Func<TouchContact, TouchBeginContext> beginContext)
        {
            if (core == null) throw new ArgumentNullException(nameof(core));
            alive.Clear();

            // Any Canceled contact anywhere in the snapshot clears the whole core, not only that
            // contact's owner.
            bool releaseAll = false;
            for (int i = 0; i < contacts.Count; i++)
                releaseAll |= contacts[i].Phase == TouchContactPhase.Canceled;
            if (releaseAll) core.ResetAll();

            // Ending a previously owned contact may start the deferred swap,
            // which resets the core, so ended ids are handled before any
            // move or begin in this pass.
            for (int i = 0; i < contacts.Count; i++)
            {
                var contact = contacts[i];
                if (!contact.Ended)
                {
                    alive.Add(contact.Id);
                }
                else
                {
                    releaseAll |= contact.Phase == TouchContactPhase.Canceled;
                    // Remove+EndTouch must be one ordered action. When a swap
                    // drains during the call, the core clears its owner map;
                    // testing the return value alone would leave the duplicate
                    // Began event for this same-frame id able to restart.
                    if (!ignoredUntilRelease.Remove(contact.Id)
                        && known.Remove(contact.Id))
                        core.EndTouch(contact.Id);
                }
            }
            // ReleaseAll runs after the end pass, so ended ids have already been released one by
            // one; the still-live ids go to the ignored set.
            if (releaseAll) ReleaseAll(core, contacts);

            for (int i = 0; i < contacts.Count; i++)
            {
                var contact = contacts[i];
                if (contact.Ended) continue;
                if (contact.Phase == TouchContactPhase.Began)
                {
                    // A fresh Began clears a stale ignore, so a reused id can own a control again.
                    ignoredUntilRelease.Remove(contact.Id);
                    // A prior capture spanned non-consecutive update calls, so
                    // its old owner was not necessarily ended by ID recurrence.
                    if (known.Remove(contact.Id))
                        core.EndTouch(contact.Id);
                }
                // Ignored ids stay dead until an End is seen or they vanish from a snapshot.
                if (ignoredUntilRelease.Contains(contact.Id)) continue;
                if (known.Contains(contact.Id))
                {
                    core.MoveTouch(contact.Id, contact.Position);
                    continue;
                }
                if (contact.Phase != TouchContactPhase.Began)
                {
                    // Unknown drags remain ignored until release; a moving
                    // contact is never promoted into a new owner.
                    ignoredUntilRelease.Add(contact.Id);
                    continue;
                }
                known.Add(contact.Id);
                // beginContext is only called for a real Began with an unknown id, once per new
                // owner.
                var context = beginContext(contact);
                core.BeginTouch(contact.Id, contact.Position, context);
            }

            // Ids missing from this snapshot are treated as released; their owners are ended here
            // because no End event arrived.
            known.RemoveWhere(id =>
            {
                if (alive.Contains(id)) return false;
                core.EndTouch(id);
                return true;
            });
            // An ignored id that is absent from the snapshot is dropped, so its next Began starts
            // clean.
            ignoredUntilRelease.RemoveWhere(id => !alive.Contains(id));
        }

        /// <summary>
        /// Clears all live flight state and keeps participating ids dead
        /// until release.
        /// </summary>
        public void ReleaseAll(TouchFlightCore core, IReadOnlyList<TouchContact> current)
        {
            // Clear also drops owner entries, so the core holds no ids that the router has just
            // forgotten.
            core?.Clear();
            for (int i = 0; i < current.Count; i++)
                if (!current[i].Ended) ignoredUntilRelease.Add(current[i].Id);
            known.Clear();
        }

        /// <summary>
        /// Forgets both sets without ending any owner in the core. Any
        /// not-ended contact can route again as a fresh valid Began.
        /// </summary>
        public void Forget()
        {
            // The core's owners are left in place; a caller that needs them gone must clear the
            // core too.
            known.Clear();
            ignoredUntilRelease.Clear();
        }
    }
}
