/*
 * Keeps one selection hint in navigation-selection.json beside the save state file, carried from
 * one session to the next. At shutdown the hint is stamped with the SHA-256 of the state file and
 * written through a temporary file and a move. Before the next launch the file is read and
 * deleted, and the hint is returned only if it is still valid and the state hash is unchanged.
 * Errors never escape: the hint file is deleted and a warning is logged.
 */
using UnityEngine;
using System;
using System.IO;
using System.Security.Cryptography;

namespace ALRALOR.Network.Personal
{
    public sealed class PersonalSelectionHintStore
    {
        private readonly string statePath;
        private readonly string hintPath;
        public PersonalSelectionHintStore(string statePath)
        {
            this.statePath = Path.GetFullPath(statePath);
            hintPath = Path.Combine(Path.GetDirectoryName(this.statePath), "navigation-selection.json");
        }
        /// <summary>
        /// File.Delete does not throw for a missing file. Other errors are only logged.
        /// </summary>
        public void Discard() { try { File.Delete(hintPath); } catch (Exception error) { Warn(error); } }
        public PersonalSelectionHint ConsumeBeforeLaunch()
        {
            try
            {
                if (!File.Exists(hintPath)) return null;
                string text = File.ReadAllText(hintPath);
                // The file is deleted before parsing, so a hint is consumed at most once, even
                // when it is rejected.
                File.Delete(hintPath);
                PersonalSelectionHint hint = JsonUtility.FromJson<PersonalSelectionHint>(text);
                // The state file is hashed fresh for the comparison. A missing or unreadable state
                // file throws into the catch, and no hint is returned.
                return hint?.HasValidIntent == true && hint.stateSha256 == HashState() ? hint : null;
            }
            catch (Exception error) { Discard(); Warn(error); return null; }
        }
        public void CompleteShutdown(PersonalSelectionHint value, bool cleanExit)
        {
            // The old hint is always removed first, so after an unclean exit or an invalid value
            // no earlier hint survives.
            Discard();
            if (!cleanExit || value?.HasValidIntent != true) return;
            string temporaryPath = hintPath + ".tmp";
            try
            {
                // Bind a previous-session restoration hint to the exact saved
                // state it observed. A changed or unavailable state file is
                // stale and cannot steer or restore a later session.
                value.stateSha256 = HashState();
                using (FileStream stream = new FileStream(temporaryPath, FileMode.Create,
                    FileAccess.Write, FileShare.None))
                using (StreamWriter writer = new StreamWriter(stream))
                {
                    writer.Write(JsonUtility.ToJson(value, true));
                    writer.Flush();
                    // Flush(true) pushes the data to disk before the move. FileMode.Create
                    // overwrites any leftover temporary file.
                    stream.Flush(true);
                }
                // The move exposes only a complete file. Discard has just removed any existing
                // hint, which File.Move would not overwrite.
                File.Move(temporaryPath, hintPath);
            }
            catch (Exception error)
            {
                Discard();
                Warn(error);
            }
            finally
            {
                // After a successful move the temporary file is gone, and this delete does
                // nothing.
                try { File.Delete(temporaryPath); }
                catch (Exception error) when (error is IOException
                    || error is UnauthorizedAccessException) { Warn(error); }
            }
        }
        private string HashState()
        {
            // Produces 64 lowercase hex characters; for example, bytes 0xAB, 0x01 become "ab01".
            using (SHA256 sha256 = SHA256.Create())
            using (FileStream stream = File.OpenRead(statePath))
                return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-",
                    string.Empty).ToLowerInvariant();
        }
        private static void Warn(Exception error)
        {
            // Only the exception type name is logged, not its message.
            Debug.LogWarning("[Personal] Selection hint пропущен ("
                + error.GetType().Name + ").");
        }
    }
}
