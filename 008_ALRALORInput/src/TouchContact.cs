using UnityEngine;

namespace ALRALOR.Input
{
    /// <summary>
    /// Фаза контакта касания — независимый от InputSystem список (§14.2.8 плана).
    /// Значения — те же, что у UnityEngine.TouchPhase (Began=0, Moved=1, Stationary=2, Ended=3, Canceled=4).
    /// </summary>
    public enum TouchContactPhase
    {
        /// <summary>
        /// The order must stay aligned with UnityEngine.TouchPhase if phases are converted by
        /// casting.
        /// </summary>
        Began,
        Moved,
        Stationary,
        Ended,
        Canceled,
    }

    /// <summary>
    /// Чистый снимок контакта касания: (id, фаза, позиция).
    /// </summary>
    public readonly struct TouchContact
    {
        /// <summary>
        /// Ids can be reused after a finger lifts, so a new Began with the same Id starts a new
        /// contact.
        /// </summary>
        public readonly int Id;
        public readonly TouchContactPhase Phase;
        public readonly Vector2 Position;

        public TouchContact(int id, TouchContactPhase phase, Vector2 position)
        {
            Id = id;
            Phase = phase;
            Position = position;
        }

        /// <summary>True для <c>Ended</c> и <c>Canceled</c> — контакт закончен и не несёт входа.</summary>
        public bool Ended => Phase == TouchContactPhase.Ended || Phase == TouchContactPhase.Canceled;
    }
}
