using System;

namespace ALRALOR.Input
{
    /// <summary>Результат перехода автомата блокировки курсора.</summary>
    public readonly struct PointerLockTransition
    {
        public PointerLockState State { get; }
        public SteeringReleaseAction Release { get; }

        public PointerLockTransition(PointerLockState state, SteeringReleaseAction release)
        {
            State = state;
            Release = release;
        }
    }

    /// <summary>
    /// Чистый DFA блокировки курсора для управления мышью (план §10.4 + §14.2.7 тач-расширение).
    ///
    /// Ядро не зависит от <c>UnityEngine.*</c> и покрывается тестами без Unity. Применение
    /// блокировки курсора и таймер — обязанность вызывающего. Действия над штурвалом
    /// (пружинный возврат / сброс) возвращаются в <see cref="PointerLockTransition"/>.
    /// </summary>
    public sealed class PointerLockStateMachine
    {
        /// <summary>Текущее состояние автомата блокировки курсора.</summary>
        public PointerLockState State { get; private set; }

        /// <summary>Управляет ли мышь сейчас штурвалом — только под <c>Locked</c>.</summary>
        public bool IsSteeringWithMouse => State == PointerLockState.Locked;

        /// <summary>Показывать ли подсказку о захвате курсора — пока не <c>Locked</c>.</summary>
        public bool ShouldShowInactiveHint => State != PointerLockState.Locked;

        /// <summary>
        /// Применяет событие и возвращает переход.
        /// Комбинация без перехода порождает <see cref="ArgumentOutOfRangeException"/>.
        /// </summary>
        public PointerLockTransition Apply(PointerLockEvent evt)
        {
            // Resolve throws before State is assigned, so an invalid event leaves the machine in
            // its previous state.
            PointerLockTransition t = Resolve(State, evt);
            State = t.State;
            return t;
        }

        /// <summary>Сбросить автомат в <see cref="PointerLockState.Unlocked"/>.</summary>
        public void Reset() => State = PointerLockState.Unlocked;

        /// <summary>
        /// Чистый переход для пары (state, evt) без побочных эффектов — по таблице
        /// §10.4 (мышь) + §14.2.7 (тач).
        /// </summary>
        public static PointerLockTransition Resolve(PointerLockState state, PointerLockEvent evt)
        {
            // Every state/event pair is listed explicitly, with no default branch. Adding a new
            // enum value makes it reach the throw until a row is added for it.
            switch (state)
            {
                case PointerLockState.Unlocked:
                    // UserGesture — единственное событие, захватывающее курсор из Unlocked.
                    if (evt == PointerLockEvent.UserGesture)
                    {
                        return new PointerLockTransition(PointerLockState.Locked, SteeringReleaseAction.None);
                    }

                    // Остальные события в Unlocked — без изменения состояния.
                    if (evt == PointerLockEvent.Escape
                        || evt == PointerLockEvent.FocusLoss
                        || evt == PointerLockEvent.TouchSwitch
                        || evt == PointerLockEvent.CooldownElapsed)
                    {
                        return new PointerLockTransition(PointerLockState.Unlocked, SteeringReleaseAction.None);
                    }

                    // Only an event value outside the listed set falls through to the throw.
                    break;

                case PointerLockState.Locked:
                    // Escape → пружинный возврат + окно повторного захвата (§10.4).
                    if (evt == PointerLockEvent.Escape)
                    {
                        return new PointerLockTransition(
                            PointerLockState.CooldownReacquire,
                            SteeringReleaseAction.ReleaseToSpring);
                    }

                    // FocusLoss → немедленный сброс штурвала.
                    if (evt == PointerLockEvent.FocusLoss)
                    {
                        return new PointerLockTransition(
                            PointerLockState.Unlocked,
                            SteeringReleaseAction.ResetImmediate);
                    }

                    // TouchSwitch → пружинный возврат.
                    if (evt == PointerLockEvent.TouchSwitch)
                    {
                        return new PointerLockTransition(
                            PointerLockState.Unlocked,
                            SteeringReleaseAction.ReleaseToSpring);
                    }

                    // UserGesture и устаревший CooldownElapsed — Locked без побочных эффектов.
                    if (evt == PointerLockEvent.UserGesture
                        || evt == PointerLockEvent.CooldownElapsed)
                    {
                        return new PointerLockTransition(PointerLockState.Locked, SteeringReleaseAction.None);
                    }

                    break;

                // While in cooldown, a gesture does not lock. Only CooldownElapsed or focus/touch
                // events leave this state, so the caller's timer must deliver CooldownElapsed.
                case PointerLockState.CooldownReacquire:
                {
                    // UserGesture внутри окна → остаёмся в CooldownReacquire.
                    if (evt == PointerLockEvent.UserGesture)
                    {
                        return new PointerLockTransition(
                            PointerLockState.CooldownReacquire,
                            SteeringReleaseAction.None);
                    }

                    // Окно истекло → Unlocked.
                    if (evt == PointerLockEvent.CooldownElapsed)
                    {
                        return new PointerLockTransition(
                            PointerLockState.Unlocked,
                            SteeringReleaseAction.None);
                    }

                    // FocusLoss → немедленный сброс штурвала.
                    if (evt == PointerLockEvent.FocusLoss)
                    {
                        return new PointerLockTransition(
                            PointerLockState.Unlocked,
                            SteeringReleaseAction.ResetImmediate);
                    }

                    // Повторный Escape не сбрасывает и не продлевает окно.
                    if (evt == PointerLockEvent.Escape)
                    {
                        return new PointerLockTransition(
                            PointerLockState.CooldownReacquire,
                            SteeringReleaseAction.None);
                    }

                    // TouchSwitch → пружинный возврат + Unlocked.
                    if (evt == PointerLockEvent.TouchSwitch)
                    {
                        return new PointerLockTransition(
                            PointerLockState.Unlocked,
                            SteeringReleaseAction.ReleaseToSpring);
                    }

                    break;
                }
            }

            // This is reached only for a pair with no table entry. The message includes both
            // values for diagnostics.
            throw new ArgumentOutOfRangeException(
                nameof(evt),
                evt,
                $"Нет перехода для состояния {state} и события {evt}");
        }
    }
}
