namespace ALRALOR.Input
{
    /// <summary>
    /// Чистый предикат «палец активен» (§14.2.2).
    ///
    /// Активен ли палец с фазой как <b>вход пользователя</b>: <c>Began</c> (касание)
    /// или <c>Moved</c> (перемещение). Это включает повторное касание того же пальца id после подъёма — новый
    /// <c>Began</c>.
    /// </summary>
    public static class TouchActivity
    {
        /// <summary>Активен ли палец с этой фазой как вход пользователя (<c>Began</c> или <c>Moved</c>).</summary>
        public static bool IsInputEvent(TouchContactPhase phase)
            => phase == TouchContactPhase.Began || phase == TouchContactPhase.Moved;
    }
}
