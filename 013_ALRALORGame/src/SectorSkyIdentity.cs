using System;
using System.Text;
using UnityEngine;

namespace ALRALOR.Game
{
    /// <summary>
    /// Описание стартового сектора и путей: рецепты
    /// версионируются в каталоге конфигурации, а не в Game. Стартовый сектор почти
    /// не использует провенанса: согласие на скорости подтверждается входом в него
    /// креслом. Пути генерируемых ассетов и стабильный GUID идентичны для E2-запекания
    /// и E3-проверки.
    /// </summary>
    public static class SectorSkyIdentity
    {
        public const string StartRegionId = "nachalo";

        public const string GeneratedRoot = "Assets/_Project/Sky/Generated";

        /// <summary>
        /// Валидация без доступов к граням: профиль запекания этого слоя.
        /// </summary>
        public const string GeneratedOutputProfile = "BakeMasterHdr";

        public const string SkyboxTextureProperty = "_Tex";

        // H2b: точки объектов едут с тем же ключом, что и кубик, и зовутся от его
        // имени (кубик минус «.cube», соглашение с синхронизацией каталога).
        public const string ObjectsAssetSuffix = ".objects";

        /// <summary>
        /// Keys for sectors 1 to 4; any other id maps to an empty key.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, string> StartSectorKeys =
            new System.Collections.Generic.Dictionary<int, string>
            {
                { 1, "perekrestok" },
                { 2, "severny" },
                { 3, "tianya" },
                { 4, "bridgeport" }
            };

        public static string SectorKey(int sectorId)
        {
            string key;
            return StartSectorKeys.TryGetValue(sectorId, out key) ? key : string.Empty;
        }

        public static string GeneratedAssetPath(string sectorKey)
        {
            // Example: key "severny" gives
            // Assets/_Project/Sky/Generated/severny/sky-severny.cube.exr.
            return GeneratedRoot + "/" + sectorKey + "/sky-" + sectorKey + ".cube.exr";
        }

        public static string GeneratedObjectsPath(string sectorKey)
        {
            return GeneratedRoot + "/" + sectorKey + "/sky-" + sectorKey + ".objects.json";
        }

        /// <summary>
        /// Путь ассета канонического материала генерируемого неба: один `Sky_<Сектор>`
        /// = регион + «_Skybox» (ре-бейк E5-перепена: отдельный товарный ассет,
        /// прежний путь `Sky_Start_Perekrestok_Skybox` сносится чисткой).
        /// </summary>
        public static string GeneratedMaterialPath(string sectorKey)
        {
            // Upper-cases only the first character. Example: "tianya" gives Sky_Tianya_Skybox.mat;
            // an empty key gives an empty path.
            return sectorKey.Length == 0
                ? string.Empty
                : "Assets/_Project/Materials/Skybox/Sky_" + char.ToUpperInvariant(sectorKey[0]) + sectorKey.Substring(1) + "_Skybox.mat";
        }

        public static string RecipePath(string sectorKey)
        {
            // Uses the fixed start region folder whatever the key.
            return "configs/sky/nachalo/" + sectorKey + ".json";
        }

        /// <summary>
        /// Данные скоростного неба сектора («на скорости» H1, H2c): зовётся от
        /// имени кубика (соглашение генератора: kubik с расширением выдачи
        /// заменяется на данные), путь общий для запекания, мостика и доставки.
        /// </summary>
        public static string GeneratedSpeedDataPath(string sectorKey)
        {
            return GeneratedRoot + "/" + sectorKey + "/" + ALRALOR.Shared.Sky.V5.Generation.BraraRoDelivery.DataFileName(sectorKey);
        }

        /// <summary>
        /// Листы одной плоскости набора: многоплоскостной набор файлов
        /// в нескольких каталогах.
        /// </summary>
        public static string GeneratedSpeedPlanePath(string sectorKey, int plane)
        {
            return GeneratedRoot + "/" + sectorKey + "/" + ALRALOR.Shared.Sky.V5.Generation.BraraRoDelivery.PlaneFileName(sectorKey, plane);
        }

        /// <summary>
        /// Все файлы набора «на скорости» сектора, данные первым: данные
        /// ведут листы, выгрузка их корректна (лист сирота).
        /// </summary>
        public static System.Collections.Generic.List<string> GeneratedSpeedAssetPaths(string sectorKey)
        {
            var paths = new System.Collections.Generic.List<string>();
            paths.Add(GeneratedSpeedDataPath(sectorKey));
            // Always planes 0 to 3, after the data file.
            for (int plane = 0; plane < 4; plane++)
            {
                paths.Add(GeneratedSpeedPlanePath(sectorKey, plane));
            }
            return paths;
        }

        /// <summary>
        /// Стабильный GUID генерируемого неба сектора: 32 шестнадцатеричных символа,
        /// выводится из пути ассета, не случайный.
        /// </summary>
        public static string GeneratedGuid(string regionId, string sectorKey)
        {
            // Same region and key always give the same GUID across machines.
            return GuidOf("u2.sky.generated-cubemap|" + regionId + "|" + sectorKey);
        }

        /// <summary>
        /// Стабильный GUID листа «на скорости» (те же 32 hex, что у
        /// кубка): сцена ссылкой на лист берёт контактную печать, выгрузка
        /// проверяет GUID мёртвого останца по ассет-индексу проекта.
        /// </summary>
        public static string GeneratedSpeedGuid(string regionId, string sectorKey, string fileName)
        {
            // Includes the file name so each brararo file gets its own GUID.
            return GuidOf("u2.sky.generated-speed|" + regionId + "|" + sectorKey + "|" + fileName);
        }

        private static string GuidOf(string text)
        {
            using (var hash = System.Security.Cryptography.SHA256.Create())
            {
                byte[] bytes = hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text));
                var sb = new StringBuilder(32);
                // Keeps the first 16 of the 32 SHA-256 bytes, giving 32 hex characters.
                for (int i = 0; i < 16; i++)
                {
                    // Lowercase hex, two characters per byte.
                    sb.Append(bytes[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Ожидаемое отображаемое имя кубкарты генерируемого неба сектора
        /// (имя без суффикса «.cube»). На импорте кубкарты Unity вычитает суффикс
        /// имени .cube из импортируемого имени текстуры (природа V2a, память
        /// из расёта); провенанс
        /// сравнивает полное манифестное имя файла с материалом fileIDToRecycleName.
        /// Пустое имя для неизвестного сектора.
        /// </summary>
        public static string GeneratedTextureName(int sectorId)
        {
            string sectorKey = SectorKey(sectorId);
            // Example: sector 2 gives "sky-severny.cube"; unknown sectors give empty.
            return sectorKey.Length == 0 ? string.Empty : "sky-" + sectorKey + ".cube";
        }

        /// <summary>
        /// Текстура скайбокса — генерируемое небо ровно этого сектора. Кубкарта
        /// другого сектора или не-кубкарта — нет.
        /// </summary>
        public static bool IsGeneratedSkyOf(int sectorId, string textureName)
        {
            string expected = GeneratedTextureName(sectorId);
            // Ordinal and exact, and never true for an unknown sector.
            return expected.Length > 0 && string.Equals(textureName, expected, StringComparison.Ordinal);
        }

        private static int skyboxTextureId;
        private static bool skyboxTextureIdReady;

        /// <summary>
        /// The property id is looked up once and cached for later calls.
        /// </summary>
        private static int SkyboxTextureId
        {
            get
            {
                if (!skyboxTextureIdReady)
                {
                    skyboxTextureId = Shader.PropertyToID(SkyboxTextureProperty);
                    skyboxTextureIdReady = true;
                }
                return skyboxTextureId;
            }
        }

        /// <summary>
        /// Текстура неба скайбокса (свойство _Tex), null когда материала нет
        /// или небо из другого источника, чем слой неба.
        /// </summary>
        public static Texture TextureOf(Material skybox)
        {
            if (skybox == null || !skybox.HasProperty(SkyboxTextureId))
            {
                return null;
            }
            Texture texture = skybox.GetTexture(SkyboxTextureId);
            // Maps a destroyed Unity texture, which is not C# null, to real null.
            return texture == null ? null : texture;
        }

        public static string TextureNameOf(Material skybox)
        {
            Texture texture = TextureOf(skybox);
            return texture == null ? string.Empty : texture.name;
        }

        /// <summary>
        /// Строка диагностики для сметы выгрузки и приёмки E4/E5: материал неба как у
        /// источника — ровно 3 сектора, владелец путь слоя неба.
        /// </summary>
        public static string Describe(int sectorId, string where, string textureName)
        {
            bool generated = IsGeneratedSkyOf(sectorId, textureName);
            // Expects a non-null textureName; empty shows a placeholder.
            string name = textureName.Length == 0 ? "<нет текстуры>" : textureName;
            return "[SectorSky] " + where + ", сектор " + sectorId + ": небо '" + name + "' — "
                + (generated ? "генерируемое небо сектора" : "НЕ генерируемое небо сектора (ожидалось '" + GeneratedTextureName(sectorId) + "')");
        }
    }
}
