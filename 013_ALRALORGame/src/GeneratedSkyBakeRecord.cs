using System;

namespace ALRALOR.Game
{
    /// <summary>
    /// Одна строка сведений записи запекания о сектора источника.
    /// </summary>
    public sealed class GeneratedSkyBakeRecord
    {
        /// <summary>
        /// Defaults are empty strings and empty arrays, so a record missing fields never holds
        /// null.
        /// </summary>
        public string SectorKey = string.Empty;
        public string InputHash = string.Empty;
        public int FaceSize;
        public string GeneratorVersion = string.Empty;
        public string OutputProfile = string.Empty;
        public string BakeEnvironmentFingerprint = string.Empty;

        // E5.d: манифестные имена производных от кубика — объекта, его
        // геометрии, списка мешей — в порядке манифестной проекции записи.
        public string BackgroundFile = string.Empty;
        public string ObjectsFile = string.Empty;
        public string ObjectsIdentity = string.Empty;
        public bool BackgroundMatchesBake;
        public bool RecipeMatchesBake;
        public bool ObjectsMatchesBake;

        // H2c: поля «на скорости» индекса: версия записи, манифестные имена
        // файла данных и плоскостных листов (аддитивно, пустые у записей
        // без этого слоя и у индексов без поля), сведения слоя доставки и
        // сверка проекции листов с записью запекания.
        public string SpeedDataVersion = string.Empty;
        public string SpeedDataFile = string.Empty;
        /// <summary>
        /// SpeedPlaneFiles and SpeedPlanesMatchBake are separate arrays; this class does not keep
        /// their lengths equal.
        /// </summary>
        public string[] SpeedPlaneFiles = Array.Empty<string>();
        // H2a: формат доставки на скорости, профиль и версия скоростного слоя в записи.
        public string SpeedDeliveryFormat = string.Empty;
        public string SpeedDeliveryProfile = string.Empty;
        public string SpeedDeliveryDataVersion = string.Empty;
        public bool[] SpeedPlanesMatchBake = Array.Empty<bool>();
        public bool SpeedDataMatchesBake;
        public bool SpeedDelivered;
    }
}
