namespace ALRALOR.Input
{
    /// <summary>
    /// Сырой снимок одного тика управления полётом (план §3, §4.1).
    ///
    /// Диапазоны (контракт долевого домена, §4.1):
    /// <list type="bullet">
    /// <item><description><see cref="Thrust"/> — [-1, 1]; <c>clamp</c> — ответственность потребителя.</description></item>
    /// <item><description><see cref="StrafeX"/> — [-1, 1], положительное вправо.</description></item>
    /// <item><description><see cref="Brake"/> — удержанное торможение.</description></item>
    /// <item><description><see cref="MouseDeltaXPx"/> — смещение курсора за тик в пикселях.</description></item>
    /// <item><description><see cref="KeyboardYawAxis"/> — [-1, 1], положительное вправо.</description></item>
    /// </list>
    ///
    /// Движковые типы (<c>UnityEngine.Vector2</c>) не пересекают границу — для сборки сэмпла хватает скаляров.
    ///
    /// <para><b>Тачскрин (план §14.2).</b> Поля <see cref="TouchYawFraction"/>, <see cref="TouchYawHeld"/>
    /// и <see cref="TouchBrake"/> — тачскрин-вход в долевом/булевом домене; по умолчанию нейтральны.
    /// </para>
    /// </summary>
    public readonly struct FlightInputSample
    {
        /// <summary>
        /// The range is [-1, 1], but this struct stores the value as given; clamping is left to the
        /// consumer.
        /// </summary>
        public float Thrust { get; }

        public float StrafeX { get; }

        public bool Brake { get; }

        /// <summary>Смещение курсора за тик в пикселях.</summary>
        public float MouseDeltaXPx { get; }

        /// <summary>
        /// Positive means yaw to the right. The value is stored unclamped, like the other
        /// fractions.
        /// </summary>
        public float KeyboardYawAxis { get; }

        /// <summary>
        /// Доля отклонения рулевой ручки тача в долевом масштабе [-1, 1]. По умолчанию — ноль:
        /// поле добавлено <b>аддитивно</b>, существующие call-site'ы собираются без правок.
        /// </summary>
        public float TouchYawFraction { get; }

        /// <summary>Удержание рулевого пальца в ручке.</summary>
        public bool TouchYawHeld { get; }

        /// <summary>Удержание кнопки торможения на тачскрине.</summary>
        public bool TouchBrake { get; }

        /// <summary>
        /// The touch parameters are optional and default to neutral, so callers that only supply
        /// the five PC inputs still compile and produce a sample with no touch input.
        /// </summary>
        public FlightInputSample(
            float thrust,
            float strafeX,
            bool brake,
            float mouseDeltaXPx,
            float keyboardYawAxis,
            float touchYawFraction = 0f,
            bool touchYawHeld = false,
            bool touchBrake = false)
        {
            // Values are copied as given, with no validation or clamping. A NaN passed in here is
            // carried through to whoever reads the sample.
            Thrust = thrust;
            StrafeX = strafeX;
            Brake = brake;
            MouseDeltaXPx = mouseDeltaXPx;
            KeyboardYawAxis = keyboardYawAxis;
            TouchYawFraction = touchYawFraction;
            TouchYawHeld = touchYawHeld;
            TouchBrake = touchBrake;
        }

        /// <summary>Нейтральный сэмпл: ни тяги, ни стрейфа, ни торможения, ни мышиного смещения, ни рыскания, ни тача.</summary>
        public static FlightInputSample Empty => new FlightInputSample(0f, 0f, false, 0f, 0f);
    }
}
