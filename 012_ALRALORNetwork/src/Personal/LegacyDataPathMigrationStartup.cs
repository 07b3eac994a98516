/*
 * Runs the legacy data copy once when the player starts, before the first scene loads and so
 * before other code reads settings or saves from the data root. It maps Unity's platform to the
 * migration's own platform values and uses Application.persistentDataPath as the current root. It
 * then logs each part's result, with failures as warnings.
 */
namespace ALRALOR.Network.Personal
{
    using System;
    using System.Runtime.CompilerServices;
    using UnityEngine;

    internal static class LegacyDataPathMigrationStartup
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void CopyLegacyDataBeforeFirstRead()
        {
            // The outer catch turns any exception that escapes Run, such as a path error while
            // building candidates, into a warning so startup continues.
            try
            {
                var report = RunForPlayer(
                    Application.platform,
                    Application.persistentDataPath,
                    ResolveUserHome());
                foreach (var result in new[] { report.Settings, report.Save })
                {
                    if (result.Outcome == LegacyDataCopyOutcome.Failed)
                    {
                        Debug.LogWarning(result.ToLogLine());
                    }
                    else
                    {
                        Debug.Log(result.ToLogLine());
                    }
                }
            }
            catch (Exception error)
            {
                Debug.LogWarning(
                    "[LegacyDataCopy] failed: " +
                    $"{error.GetType().Name}: {error.Message}");
            }
        }

        internal static LegacyDataCopyReport RunForPlayer(
            RuntimePlatform platform,
            string persistentDataPath,
            string userHome)
            => LegacyDataPathMigration.Run(
                persistentDataPath,
                LegacyDataPathMigration.LegacyRootCandidates(
                    MapPlatform(platform),
                    persistentDataPath,
                    userHome));

        /// <summary>
        /// Only the three desktop players map to a platform. The editor and every other runtime
        /// become Other, whose candidate list is empty.
        /// </summary>
        internal static LegacyDataPlatform MapPlatform(RuntimePlatform platform)
        {
            switch (platform)
            {
                case RuntimePlatform.WindowsPlayer:
                    return LegacyDataPlatform.Windows;

                case RuntimePlatform.OSXPlayer:
                    return LegacyDataPlatform.MacOS;

                case RuntimePlatform.LinuxPlayer:
                    return LegacyDataPlatform.Linux;

                default:
                    return LegacyDataPlatform.Other;
            }
        }

        /// <summary>
        /// HOME is preferred, and the Personal special folder is used when HOME is unset or blank.
        /// The result matters only for the macOS candidates.
        /// </summary>
        private static string ResolveUserHome()
        {
            var home = Environment.GetEnvironmentVariable("HOME");
            return string.IsNullOrWhiteSpace(home)
                ? Environment.GetFolderPath(Environment.SpecialFolder.Personal)
                : home;
        }
    }
}
