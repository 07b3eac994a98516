/*
 * Persists warm-up inputs as text records and reads them back for later entries. Static helpers
 * derive a scope per galaxy and catalog revision, an identity per binding, and a base64 binary
 * record; TryDecode checks a record against its scope before verifying the payload. The native
 * store keeps one file per scope, with each line holding an identity and a record. It rewrites a
 * file through a temporary copy while holding both a process-wide lock and a lock file, and chains
 * tasks so reads follow earlier merges.
 */
namespace ALRALOR.Game.SkyV7;

using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Delivery;
using ALRALOR.Shared.Sky.V7.Identity;

internal sealed class SkyV7WarmRecipeStore
{
   internal const int MaxRecords = 32;
   internal const int MaxEncodedRecord = 90756;
   /// <summary>
   /// Returns empty for any input it cannot scope, and callers treat empty as "do not persist". For
   /// example, galaxy "g", schema 1 and revision "r5" give "g|1|r5".
   /// </summary>
   internal static string Scope(string galaxy, SkyV7Binding binding)
      => !string.IsNullOrEmpty(galaxy) && galaxy.Length <= 128
         && binding.SchemaVersion == 1 && !string.IsNullOrEmpty(binding.CatalogRevision)
         && binding.CatalogRevision.Length <= 256
            ? galaxy + "|" + binding.SchemaVersion + "|" + binding.CatalogRevision : "";
   /// <summary>
   /// Uppercase hex SHA-256 of sector, input hash and recipe key, which is 64 characters and fits
   /// the separator limit Load enforces.
   /// </summary>
   internal static string Identity(SkyV7Binding binding)
   {
      using SHA256 sha = SHA256.Create();
      return BitConverter.ToString(sha.ComputeHash(
         Encoding.UTF8.GetBytes(binding.SectorId + "|" + binding.InputHash.Value + "|" + binding.RecipeKey)))
         .Replace("-", "");
   }

   /// <summary>
   /// BinaryWriter writes each string with a length prefix, then the ints, the raw hash bytes, and
   /// the payload preceded by its explicit length.
   /// </summary>
   internal static string Encode(string galaxy, SkyV7WireInput wire)
   {
      SkyV7Binding binding = wire.Binding;
      using MemoryStream stream = new();
      using BinaryWriter writer = new(stream);
      writer.Write(galaxy);
      writer.Write(binding.SectorId);
      writer.Write(binding.RecipeKey);
      writer.Write(binding.CatalogRevision);
      writer.Write(binding.SchemaVersion);
      writer.Write(binding.InputHash.ToBytes());
      writer.Write(wire.CanonicalBytes.Length);
      writer.Write(wire.CanonicalBytes);
      return Convert.ToBase64String(stream.ToArray());
   }

   internal static bool TryDecode(string scope, string galaxy, string record,
      out SkyV7WireInput wire, out SkyV7Input input)
   {
      wire = null;
      input = null;
      // Caps the text before base64 decoding so an oversized record is never allocated.
      if (string.IsNullOrEmpty(record) || record.Length > MaxEncodedRecord)
         return false;
      try
      {
         using BinaryReader reader = new(new MemoryStream(Convert.FromBase64String(record)));
         if (reader.ReadString() != galaxy)
            return false;
         // Fields are read in the positional order and types Encode writes them, and they are
         // passed in that order to TryFromWire.
         int schema = reader.ReadInt32();
         string revision = reader.ReadString();
         string recipe = reader.ReadString();
         int count = reader.ReadInt32();
         byte[] hash = reader.ReadBytes(SkyV7InputHash.ByteLength);
         int length = reader.ReadInt32();
         // The payload length must be 1..65536 and exactly match the remaining bytes, so truncated
         // or padded records fail. The scope rebuilt from the decoded binding must equal the
         // requested one.
         if (revision.Length == 0 || revision.Length > 256 || length <= 0 || length > 65536
            || length != reader.BaseStream.Length - reader.BaseStream.Position
            || !SkyV7Binding.TryFromWire(schema, revision, recipe, count, hash, out SkyV7Binding binding)
            || binding == null || Scope(galaxy, binding) != scope)
            return false;
         wire = new(schema, binding, reader.ReadBytes(length), "");
         return SkyV7RecipeStore.TryVerify(wire, out input);
      }
      catch (Exception error) when (error is IOException or FormatException or ArgumentException)
      {
         return false;
      }
   }
}

internal sealed class SkyV7WarmRecipeNativeStore(string root, Action<string> diagnostic) : ISkyV7WarmRecipeStorage
{
   /// <summary>
   /// Static, so every instance in the process serializes its file access.
   /// </summary>
   private static readonly object gate = new();
   /// <summary>
   /// Tail of this instance's merge chain. Awaiting a faulted earlier merge rethrows, so later
   /// tasks in the chain fault as well.
   /// </summary>
   private Task pending = Task.CompletedTask;
   /// <summary>
   /// Waits only for merges queued before the call, and does not join the chain itself, so later
   /// merges never wait for reads.
   /// </summary>
   public Task<string[]> Read(string scope)
   {
      Task writes = pending;
      return Task.Run(async () =>
      {
         await writes.ConfigureAwait(false);
         lock (gate)
            return Load(PathFor(scope)).Values.ToArray();
      });
   }

   public Task<bool> Merge(string scope, string identity, string record)
   {
      Task prior = pending;
      Task<bool> current = Task.Run(async () =>
      {
         await prior.ConfigureAwait(false);
         lock (gate)
            return Save(PathFor(scope), identity, record);
      });
      pending = current;
      return current;
   }

   /// <summary>
   /// Hashing keeps arbitrary scope characters such as '|' out of file names.
   /// </summary>
   private string PathFor(string scope)
   {
      using SHA256 sha = SHA256.Create();
      return Path.Combine(root, BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(scope))).Replace("-", "") + ".recipes");
   }

   private System.Collections.Generic.Dictionary<string, string> Load(string path, bool forMerge = false)
   {
      System.Collections.Generic.Dictionary<string, string> values = new(StringComparer.Ordinal);
      try
      {
         using FileStream input = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
         // Rejects the whole file before parsing when it exceeds the limit for MaxRecords lines.
         if (input.Length > SkyV7WarmRecipeStore.MaxRecords * (80u + SkyV7WarmRecipeStore.MaxEncodedRecord))
            throw new InvalidDataException("record-limit");
         using StreamReader reader = new(input);
         for (string line; (line = reader.ReadLine()) != null;)
         {
            int separator = line.IndexOf(' ');
            // A separator at position 1..78, a record within MaxEncodedRecord characters, and at
            // most MaxRecords distinct identities; any bad line discards the whole file.
            if (separator <= 0 || separator > 78 || line.Length - separator - 1 > SkyV7WarmRecipeStore.MaxEncodedRecord || values.Count >= SkyV7WarmRecipeStore.MaxRecords)
               throw new InvalidDataException("record-format");
            values[line[..separator]] = line[(separator + 1)..];
         }
         return values;
      }
      catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
      {
         // During a merge, real I/O errors propagate so Save fails instead of overwriting the
         // file; a missing or invalid file starts empty and is replaced.
         if (forMerge && error is not (FileNotFoundException or DirectoryNotFoundException or InvalidDataException))
            throw;
         if (error is not FileNotFoundException and not DirectoryNotFoundException)
            diagnostic("read-" + error.GetType().Name);
         values.Clear();
         return values;
      }
   }

   private bool Save(string path, string identity, string record)
   {
      string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
      try
      {
         // The lock file, opened without sharing, excludes other processes using the same path for
         // the whole read-modify-write.
         Directory.CreateDirectory(root);
         using FileStream locked = new(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite,
            FileShare.None);
         var values = Load(path, forMerge: true);
         // An identical stored record skips the rewrite and counts as success.
         if (values.TryGetValue(identity, out string prior) && prior == record)
            return true;
         // A full file accepts only replacements of existing identities.
         if (values.Count >= SkyV7WarmRecipeStore.MaxRecords && !values.ContainsKey(identity))
            throw new InvalidDataException("record-limit");
         values[identity] = record;
         using (FileStream output = new(temporary, FileMode.CreateNew, FileAccess.Write))
         {
            // leaveOpen lets the writer's disposal flush its buffer into output before Flush(true)
            // pushes it to disk.
            using (StreamWriter writer = new(output, Encoding.UTF8, 1024, true))
               foreach ((string key, string value) in values)
                  writer.WriteLine(key + " " + value);
            output.Flush(true);
         }
         // File.Replace needs an existing target, so a first write moves the temporary file into
         // place instead.
         if (File.Exists(path))
            File.Replace(temporary, path, null);
         else
            File.Move(temporary, path);
         return true;
      }
      catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
      {
         diagnostic("write-" + error.GetType().Name);
         return false;
      }
      finally
      {
         try
         {
            // Runs after every path; once the file has been replaced or moved the temporary file
            // is gone, and deleting a missing file does not throw.
            File.Delete(temporary);
         }
         catch (Exception error) when (error is IOException or UnauthorizedAccessException)
         {
            diagnostic("cleanup-" + error.GetType().Name);
         }
      }
   }
}
