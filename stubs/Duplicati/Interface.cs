// Stand-in for the Duplicati backup library (Duplicati.Library.Main), which no registry serves:
// only the members that SPackup calls, doing real backups to a local folder target.
// Each backup set is a folder "<time>-full" or "<time>-inc" in the target holding a manifest
// (the source folders and every file of the set) and the contents of the files that the set stores;
// an incremental set stores only the files changed since the set before it. With a passphrase the
// manifest and the contents are encrypted with AES-GCM under a key derived from it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace Duplicati.Library.Interface
{
    public interface ICompactResults { }

    public interface IRecreateDatabaseResults { }
}

namespace Duplicati.Library.Main
{
    public class ManifestEntry
    {
        public DateTime Time;
        public bool IsEncrypted;
        public bool IsFull;
        public long Filesize;
        public List<ManifestEntry> Incrementals = new List<ManifestEntry>();
        internal string Folder;
    }

    public class Interface
    {
        private const string TimeFormat = "yyyyMMdd'T'HHmmss'Z'";

        private class StoredFile
        {
            public int Folder;
            public string Path;
            public long Size;
            public DateTime Modified;
            public string Set;
            public string Blob;
        }

        private class Manifest
        {
            public string[] Folders;
            public List<StoredFile> Files;
        }

        private readonly string target;
        private readonly Dictionary<string, string> options;
        private readonly string passphrase;

        public Interface(string backend, Dictionary<string, string> options)
        {
            // Only local folders are accepted; any other scheme throws here. Duplicati itself also
            // reaches remote backends such as FTP or S3.
            if (backend.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                backend = backend.Substring("file://".Length);
            else if (backend.Contains("://"))
                throw new NotSupportedException("Unsupported backup target (only local folders): " + backend);
            target = backend;
            this.options = options;
            options.TryGetValue("passphrase", out passphrase);
        }

        public string Backup(string[] folders)
        {
            DateTime begin = DateTime.Now;
            if (folders.Length == 0)
                throw new ArgumentException("No folders to back up");
            string[] sources = folders.Select(f => Path.TrimEndingDirectorySeparator(Path.GetFullPath(f)) + "/").ToArray();
            foreach (string source in sources)
                if (!Directory.Exists(source))
                    throw new DirectoryNotFoundException("Source folder not found: " + source);

            Directory.CreateDirectory(target);
            List<ManifestEntry> sets = ListSets();
            ManifestEntry last = sets.LastOrDefault();
            DateTime time = Truncate(DateTime.Now);
            while (last != null && last.Time >= time)
            {
                Thread.Sleep(100);
                time = Truncate(DateTime.Now);
            }

            Manifest previous = last == null ? null : ReadManifest(last.Folder);
            bool full = previous == null
                || (options.TryGetValue("full-if-sourcefolder-changed", out string changed) && changed == "true"
                    && !previous.Folders.SequenceEqual(sources));
            Dictionary<string, StoredFile> before = full ? new Dictionary<string, StoredFile>()
                : previous.Files.ToDictionary(f => previous.Folders[f.Folder] + f.Path);

            string setName = time.ToUniversalTime().ToString(TimeFormat, CultureInfo.InvariantCulture) + (full ? "-full" : "-inc");
            string setFolder = Path.Combine(target, setName);
            Directory.CreateDirectory(setFolder);
            Manifest manifest = new Manifest { Folders = sources, Files = new List<StoredFile>() };
            long examinedSize = 0, storedSize = 0;
            int added = 0, modified = 0;
            for (int i = 0; i < sources.Length; i++)
            {
                foreach (string file in Directory.EnumerateFiles(sources[i], "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    FileInfo info = new FileInfo(file);
                    StoredFile stored = new StoredFile
                    {
                        Folder = i,
                        Path = Path.GetRelativePath(sources[i], file).Replace('\\', '/'),
                        Size = info.Length,
                        Modified = info.LastWriteTimeUtc
                    };
                    examinedSize += stored.Size;
                    if (before.TryGetValue(sources[i] + stored.Path, out StoredFile old) && old.Size == stored.Size && old.Modified == stored.Modified)
                    {
                        stored.Set = old.Set;
                        stored.Blob = old.Blob;
                    }
                    else
                    {
                        if (old == null) added++; else modified++;
                        stored.Set = setName;
                        stored.Blob = "f" + manifest.Files.Count;
                        WriteBlob(Path.Combine(setFolder, stored.Blob), File.ReadAllBytes(file));
                        storedSize += stored.Size;
                    }
                    manifest.Files.Add(stored);
                }
            }
            WriteBlob(Path.Combine(setFolder, ManifestName()), Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(manifest)));
            int deleted = before.Count - (manifest.Files.Count - added);

            return Results(begin,
                "BackupType: " + (full ? "Full" : "Incremental"),
                "Encrypted: " + Encrypted,
                "ExaminedFiles: " + manifest.Files.Count,
                "AddedFiles: " + added,
                "ModifiedFiles: " + modified,
                "DeletedFiles: " + deleted,
                "SizeOfExaminedFiles: " + examinedSize,
                "SizeOfStoredFiles: " + storedSize);
        }

        public string[] ListSourceFolders()
        {
            return ReadManifest(ChosenSet().Folder).Folders;
        }

        public List<string> ListCurrentFiles()
        {
            Manifest manifest = ReadManifest(ChosenSet().Folder);
            return manifest.Files.Select(f => EntryName(manifest, f)).ToList();
        }

        public string Restore(string[] targets)
        {
            DateTime begin = DateTime.Now;
            Manifest manifest = ReadManifest(ChosenSet().Folder);
            HashSet<string> wanted = null;
            if (options.TryGetValue("file-to-restore", out string files) && !String.IsNullOrEmpty(files))
                wanted = new HashSet<string>(files.Split(Path.PathSeparator));

            int restored = 0;
            long size = 0;
            foreach (StoredFile file in manifest.Files)
            {
                if (wanted != null && !wanted.Contains(EntryName(manifest, file)))
                    continue;
                string destination = manifest.Folders.Length == 1
                    ? Path.Combine(targets[0], file.Path)
                    : Path.Combine(targets[0], new DirectoryInfo(manifest.Folders[file.Folder]).Name, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                File.WriteAllBytes(destination, ReadBlob(Path.Combine(target, file.Set, file.Blob)));
                File.SetLastWriteTimeUtc(destination, file.Modified);
                restored++;
                size += file.Size;
            }
            return Results(begin, "RestoredFiles: " + restored, "SizeOfRestoredFiles: " + size);
        }

        /// <summary>
        /// The full backup sets, oldest first, each with the incremental sets that follow it
        /// </summary>
        public List<ManifestEntry> GetBackupSets()
        {
            List<ManifestEntry> fulls = new List<ManifestEntry>();
            foreach (ManifestEntry set in ListSets())
            {
                if (set.IsFull || fulls.Count == 0)
                    fulls.Add(set);
                else fulls[fulls.Count - 1].Incrementals.Add(set);
            }
            return fulls;
        }

        private bool Encrypted
        {
            get { return !String.IsNullOrEmpty(passphrase); }
        }

        private string ManifestName()
        {
            return Encrypted ? "manifest.aes" : "manifest.json";
        }

        private static DateTime Truncate(DateTime time)
        {
            return new DateTime(time.Ticks - time.Ticks % TimeSpan.TicksPerSecond, time.Kind);
        }

        private static string EntryName(Manifest manifest, StoredFile file)
        {
            return manifest.Folders.Length == 1 ? file.Path : file.Folder + "/" + file.Path;
        }

        private static string Results(DateTime begin, params string[] lines)
        {
            DateTime end = DateTime.Now;
            return String.Join(Environment.NewLine, new[] {
                "BeginTime: " + begin.ToString(CultureInfo.InvariantCulture),
                "EndTime: " + end.ToString(CultureInfo.InvariantCulture),
                "Duration: " + (end - begin)
            }.Concat(lines));
        }

        private List<ManifestEntry> ListSets()
        {
            if (!Directory.Exists(target))
                return new List<ManifestEntry>();
            List<ManifestEntry> sets = new List<ManifestEntry>();
            foreach (DirectoryInfo folder in new DirectoryInfo(target).EnumerateDirectories())
            {
                string[] parts = folder.Name.Split('-');
                if (parts.Length != 2 || (parts[1] != "full" && parts[1] != "inc")
                    || !DateTime.TryParseExact(parts[0], TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime time))
                    continue;
                sets.Add(new ManifestEntry
                {
                    Time = time.ToLocalTime(),
                    IsFull = parts[1] == "full",
                    IsEncrypted = File.Exists(Path.Combine(folder.FullName, "manifest.aes")),
                    Filesize = folder.EnumerateFiles().Sum(f => f.Length),
                    Folder = folder.Name
                });
            }
            return sets.OrderBy(s => s.Time).ToList();
        }

        /// <summary>
        /// The newest set at or before "restore-time", or the newest one
        /// </summary>
        private ManifestEntry ChosenSet()
        {
            List<ManifestEntry> sets = ListSets();
            if (options.TryGetValue("restore-time", out string restoreTime) && !String.IsNullOrEmpty(restoreTime))
            {
                DateTime time = DateTime.Parse(restoreTime, CultureInfo.InvariantCulture);
                sets = sets.Where(s => s.Time <= time).ToList();
            }
            if (sets.Count == 0)
                throw new FileNotFoundException("No backup set found in " + target + (restoreTime == null ? "" : " at or before " + restoreTime));
            return sets[sets.Count - 1];
        }

        private Manifest ReadManifest(string set)
        {
            string folder = Path.Combine(target, set);
            string name = File.Exists(Path.Combine(folder, "manifest.aes")) ? "manifest.aes" : "manifest.json";
            return JsonConvert.DeserializeObject<Manifest>(Encoding.UTF8.GetString(ReadBlob(Path.Combine(folder, name))));
        }

        // An encrypted file is salt (16 bytes), nonce (12), tag (16), then the cipher text.
        private void WriteBlob(string path, byte[] data)
        {
            if (!Encrypted)
            {
                File.WriteAllBytes(path, data);
                return;
            }
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            byte[] nonce = RandomNumberGenerator.GetBytes(12);
            byte[] tag = new byte[16];
            byte[] cipher = new byte[data.Length];
            using (AesGcm aes = new AesGcm(Key(salt), tag.Length))
                aes.Encrypt(nonce, data, cipher, tag);
            File.WriteAllBytes(path, salt.Concat(nonce).Concat(tag).Concat(cipher).ToArray());
        }

        private byte[] ReadBlob(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            if (!File.Exists(Path.Combine(Path.GetDirectoryName(path), "manifest.aes")))
                return data;
            if (!Encrypted)
                throw new CryptographicException("The backup is encrypted and no passphrase is given");
            byte[] plain = new byte[data.Length - 44];
            using (AesGcm aes = new AesGcm(Key(data[..16]), 16))
                aes.Decrypt(data[16..28], data[44..], data[28..44], plain);
            return plain;
        }

        private byte[] Key(byte[] salt)
        {
            return Rfc2898DeriveBytes.Pbkdf2(passphrase, salt, 10000, HashAlgorithmName.SHA256, 32);
        }
    }
}
