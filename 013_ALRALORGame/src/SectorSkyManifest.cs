/*
 * Stores one serialized record per sector sky cubemap, marking it as purchased or generated.
 * Purchased records carry source, licence, proof and notice text; generated records carry the
 * recipe and bake-key fields instead. The whole array is shared only through copies, via Entries,
 * and ForTests builds an instance in code without an asset file.
 */
using System;
using UnityEngine;

namespace ALRALOR.Game
{
    /// <summary>
    /// Манифест небес Спринта: владение кубкартой неба сектора по
    /// путям ассетов и стабильным GUID — купленное (лицензия) или генерируемое
    /// (рецепт и запекание, не для продажи). Реестр сумеет отличать оба источника и
    /// отвечает «чьё это небо» для диагностики стенда. Схема рассчитана и на былые
    /// 14 секторов Спринта на случай пресейплиста Рейса; по-прежнему три сектора.
    /// </summary>
    [CreateAssetMenu(fileName = "SectorSkyManifest", menuName = "U2/Sky/Sector Sky Manifest", order = 3)]
    public sealed class SectorSkyManifest : ScriptableObject
    {
        /// <summary>
        /// Unity stores enum fields by their integer value, so these explicit numbers must not be
        /// renumbered, or saved entries would change provenance.
        /// </summary>
        public enum SkyProvenance
        {
            Purchased = 0,
            Generated = 1
        }

        [Serializable]
        public struct Entry
        {
            [Tooltip("Номер сектора (1–4).")]
            public int SectorId;

            [Tooltip("Происхождение: купленное (лицензия) или генерируемое (рецепт и запекание).")]
            public SkyProvenance Provenance;

            [Tooltip("Путь кубкарты неба в проекте.")]
            public string AssetPath;

            [Tooltip("GUID кубкарты (32 шестнадцатеричных символа).")]
            public string AssetGuid;

            [Tooltip("Источник ассета.")]
            public string Source;

            [Tooltip("Название лицензии.")]
            public string License;

            [Tooltip("Доказательство права использования (где подтверждено).")]
            public string Proof;

            [Tooltip("Текст уведомления дословно как в Credits: имя, издатель, лицензия — по строке.")]
            [TextArea(2, 5)] public string Notice;

            [Tooltip("Генерируемое: ключ сектора в рецепте (perekrestok, severny, tianya, bridgeport).")]
            public string SectorKey;

            [Tooltip("Генерируемое: версия генератора неба (generatorVersion рецепта региона).")]
            public string GeneratorVersion;

            [Tooltip("Генерируемое: BakeKey — хеш входа запекания (bakeKey.inputHash, 64 hex). Полный ключ — вместе с версией генератора, профилем выхода, гранью и средой запекания.")]
            public string BakeKey;

            [Tooltip("Генерируемое: рецепт сектора от корня репозитория (configs/sky/...).")]
            public string Recipe;

            [Tooltip("Генерируемое: профиль выхода запекания (bakeKey.outputProfile).")]
            public string OutputProfile;

            [Tooltip("Генерируемое: грань кубкарты в текселях (bakeKey.faceSize).")]
            public int FaceSize;

            [Tooltip("Генерируемое: отпечаток среды запекания (bakeKey.bakeEnvironmentFingerprint).")]
            public string BakeEnvironment;
        }

        /// <summary>
        /// Starts as an empty array, but Entries still treats null as empty.
        /// </summary>
        [SerializeField] private Entry[] entries = Array.Empty<Entry>();

        public Entry[] Entries
        {
            // Clone copies the array, and since Entry is a struct each element is copied by value,
            // so editing the returned array leaves the stored entries untouched; null yields an
            // empty array.
            get { return (Entry[])(entries ?? Array.Empty<Entry>()).Clone(); }
        }

        /// <summary>
        /// Creates an in-memory instance with no asset behind it; passing an explicit null array
        /// stores an empty one.
        /// </summary>
        internal static SectorSkyManifest ForTests(params Entry[] es)
        {
            SectorSkyManifest manifest = CreateInstance<SectorSkyManifest>();
            manifest.entries = es ?? Array.Empty<Entry>();
            return manifest;
        }
    }
}
