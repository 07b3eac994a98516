namespace ALRALOR.Input
{
    /// <summary>
    /// Чистый хаб запросов меню [TP-8.6].
    ///
    /// Точка входа не знает вьювов/контроллера меню: подписчики регистрируют колбэки и
    /// получают публикации <see cref="Requested"/> и <see cref="OpenRequested"/>.
    /// </summary>
    public static class MenuRequestHub
    {
        public static event System.Action Requested;
        /// <summary>
        /// Raising with no subscribers does nothing. Handlers are invoked synchronously on the
        /// caller's thread.
        /// </summary>
        public static void Raise() => Requested?.Invoke();

        public static event System.Action OpenRequested;
        public static void RaiseOpen() => OpenRequested?.Invoke();
    }
}
