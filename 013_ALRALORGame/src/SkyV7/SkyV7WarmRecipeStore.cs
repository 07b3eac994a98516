/*
 * Stores encoded sky recipe inputs in small per-scope text files and turns them back into verified
 * inputs. SkyV7WarmRecipeStore builds the scope text, the record identity and the Base64 record.
 * The native store keeps one file per scope, and each line of that file holds an identity, a space
 * and a record. Merges run one after another through a chained task, reads wait for the writes
 * queued before them, and a static lock guards all file access. TryDecode rebuilds the binding and
 * returns an input only when it matches the scope and passes verification.
 */
using System;

using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using ALRALOR.Shared.Sky.V7.Delivery;
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Identity;

namespace ALRALOR.Game.SkyV7
{
    internal sealed class SkyV7WarmRecipeNativeStore:ISkyV7WarmRecipeStorage
    {
        /// <summary>
        /// This lock is static, so every store instance in the process serialises its file access,
        /// not only the instance that queued the work.
        /// </summary>
        static readonly object gate=new object();
        readonly string root;
        readonly Action<string> diagnostic;
        /// <summary>
        /// Holds the tail of the merge chain. Each Merge awaits the previous tail, so merges finish
        /// in call order and a Read sees every merge that started before it.
        /// </summary>
        Task pending=Task.CompletedTask;
        public SkyV7WarmRecipeNativeStore(string root,Action<string> diagnostic){this.root=root;this.diagnostic=diagnostic;}
        public Task<string[]> Read(string scope)
        {
            Task writes=pending;
            return Task.Run(async()=>{await writes.ConfigureAwait(false);lock(gate)return System.Linq.Enumerable.ToArray(Load(PathFor(scope)).Values);});
        }
        public Task<bool> Merge(string scope,string identity,string record)
        {
            Task prior=pending;
            Task<bool> next=Task.Run(async()=>{await prior.ConfigureAwait(false);lock(gate)return Save(PathFor(scope),identity,record);});
            pending=next;
            return next;
        }
        string PathFor(string scope)
        {
            // The file name is the 64-character uppercase hex SHA-256 of the UTF-8 scope, so any
            // scope text maps to a fixed-length name with no path characters.
            using(var sha=SHA256.Create())return Path.Combine(root,BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(scope))).Replace("-","")+".recipes");
        }
        System.Collections.Generic.Dictionary<string,string> Load(string path,bool forMerge=false)
        {
            var values=new System.Collections.Generic.Dictionary<string,string>(StringComparer.Ordinal);
            try{using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))
            {
                // Rejects a file larger than MaxRecords full-size lines, where each line allows 78
                // key characters, a maximal record and two characters for the space and line
                // break.
                if(stream.Length>SkyV7WarmRecipeStore.MaxRecords*(78+SkyV7WarmRecipeStore.MaxEncodedRecord+2))throw new InvalidDataException("record-limit");
                using(var reader=new StreamReader(stream))
                {
                    string line;
                    while((line=reader.ReadLine())!=null)
                    {
                        int gap=line.IndexOf(' ');
                        // Each line needs a key of 1 to 78 characters before its first space, and
                        // the 64-character identities fit. A 33rd line also fails this check.
                        if(gap<=0||gap>78||line.Length-gap-1>SkyV7WarmRecipeStore.MaxEncodedRecord||values.Count>=SkyV7WarmRecipeStore.MaxRecords)throw new InvalidDataException("record-format");
                        values[line.Substring(0,gap)]=line.Substring(gap+1);
                    }
                }
                return values;
            }}
            catch(Exception error)when(error is IOException||error is UnauthorizedAccessException||error is InvalidDataException)
            {
                // During a merge, a missing or malformed file counts as empty so the rewrite
                // replaces it. Other I/O errors, such as a file held open elsewhere, pass up to
                // Save, which then returns false.
                if(forMerge&&!(error is FileNotFoundException||error is DirectoryNotFoundException||error is InvalidDataException))throw;
                // A missing file is the normal first-use case and is not reported.
                if(!(error is FileNotFoundException||error is DirectoryNotFoundException))diagnostic("read-"+error.GetType().Name);
                values.Clear();
                return values;
            }
        }
        bool Save(string path,string identity,string record)
        {
            var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
            try
            {
                Directory.CreateDirectory(root);
                // The exclusive handle on a side lock file stops other processes from running this
                // read-modify-write at the same time, because the static lock only covers this
                // process.
                using(var owner=new FileStream(path+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
                {
                    var values=Load(path,true);
                    // If the identical record is already stored, this reports success without
                    // rewriting the file.
                    if(values.TryGetValue(identity,out var current)&&current==record)return true;
                    // Once 32 identities are stored, a new identity is refused and Merge returns
                    // false, but replacing an existing identity still works.
                    if(values.Count>=SkyV7WarmRecipeStore.MaxRecords&&!values.ContainsKey(identity))throw new InvalidDataException("record-limit");
                    values[identity]=record;
                    using(var output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write))
                    {
                        using(var writer=new StreamWriter(output,Encoding.UTF8,1024,true))
                        {
                            foreach(var value in values)writer.WriteLine(value.Key+" "+value.Value);
                        }
                        // Flushes to disk before the swap, so the replaced file is never a partly
                        // written one.
                        output.Flush(true);
                    }
                    if(File.Exists(path))File.Replace(temporary,path,null);
                    else File.Move(temporary,path);
                }
                return true;
            }catch(Exception error)when(error is IOException||error is UnauthorizedAccessException||error is InvalidDataException)
            {diagnostic("write-"+error.GetType().Name);return false;}
            finally{try{File.Delete(temporary);}catch(Exception error)when(error is IOException||error is UnauthorizedAccessException){diagnostic("cleanup-"+error.GetType().Name);}}
         }
     }
    internal sealed class SkyV7WarmRecipeStore
    {
        internal const int MaxRecords=32;
        internal const int MaxEncodedRecord=90756;
        internal static string Scope(string galaxy,SkyV7Binding binding)
        {
            // Gives "" for any binding it will not store. For example, galaxy "M" with schema 1
            // and revision "r7" gives "M|1|r7", while schema 2 gives "".
            return string.IsNullOrEmpty(galaxy)||galaxy.Length>128||binding.SchemaVersion!=1||string.IsNullOrEmpty(binding.CatalogRevision)||binding.CatalogRevision.Length>256?"":galaxy+"|"+binding.SchemaVersion+"|"+binding.CatalogRevision;
        }
        internal static string Identity(SkyV7Binding binding)
        {
            // Takes the hex SHA-256 over sector, input hash and recipe key, so the same input
            // always maps to the same key in the scope file.
            using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(binding.SectorId+"|"+binding.InputHash.Value+"|"+binding.RecipeKey))).Replace("-","");
        }
        internal static string Encode(string galaxy,SkyV7WireInput wire)
        {
            var binding=wire.Binding;
            using(var stream=new MemoryStream())
            using(var writer=new BinaryWriter(stream))
            {
                // BinaryWriter prefixes each string with its length, and TryDecode must read the
                // fields back in exactly this order.
                writer.Write(galaxy);writer.Write(binding.SectorId);writer.Write(binding.RecipeKey);writer.Write(binding.CatalogRevision);
                writer.Write(binding.SchemaVersion);writer.Write(binding.InputHash.ToBytes());writer.Write(wire.CanonicalBytes.Length);writer.Write(wire.CanonicalBytes);
                return Convert.ToBase64String(stream.ToArray());
            }
        }
        internal static bool TryDecode(string scope,string galaxy,string record,out SkyV7WireInput wire,out SkyV7Input input)
        {
            wire=null;input=null;
            if(string.IsNullOrEmpty(record)||record.Length>MaxEncodedRecord)return false;
            try{using(var reader=new BinaryReader(new MemoryStream(Convert.FromBase64String(record))))
            {
                if(reader.ReadString()!=galaxy)return false;
                int sector=reader.ReadInt32();string recipe=reader.ReadString();string catalog=reader.ReadString();
                // Reads exactly the 32 hash bytes.
                int schema=reader.ReadInt32();byte[] hash=reader.ReadBytes(SkyV7InputHash.ByteLength);int length=reader.ReadInt32();
                // The payload length must be 1 to 65536 and must equal the bytes left, so extra or
                // missing data rejects the record. A stream cut short earlier throws
                // EndOfStreamException, which is an IOException, and also yields false.
                if(catalog.Length==0||catalog.Length>256||length<=0||length>65536||length!=reader.BaseStream.Length-reader.BaseStream.Position)return false;
                // Recomputing the scope from the decoded binding stops a record copied into
                // another scope's file from being accepted. The wire input is built only after the
                // binding checks pass, and it must then pass TryVerify.
                return SkyV7Binding.TryFromWire(sector,recipe,catalog,schema,hash,out var exact)&&exact!=null&&Scope(galaxy,exact)==scope&&(wire=new SkyV7WireInput(sector,exact,reader.ReadBytes(length)))!=null&&SkyV7RecipeStore.TryVerify(wire,out input);
            }}catch(Exception error)when(error is IOException||error is FormatException||error is ArgumentException){return false;}
        }
     }
}
