/*
 * Builds a manifest of a game folder's subfolders and files, with each file's size and MD5 hash,
 * and saves, loads or deletes it as JSON under a content path. CreateManifest lists folders on the
 * calling thread, then hashes files on a new thread. It raises HashingComplete when that work
 * ends; IsInvalid tells whether it succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using NORRARO.WebAPI.Contracts.DTO;
using NORRARO.WebAPI.Contracts.Helpers;
using System.Threading;

namespace NORRARO.WebAPI.Contracts.CDN
{
    public class GameManifest : GameManifestDTO
    {
        /// <summary>
        /// Raised from the hashing thread, not the caller's, after success or failure. Handlers
        /// should read IsInvalid.
        /// </summary>
        public event EventHandler HashingComplete;

        public bool IsInvalid { get; set; }

        /// <summary>
        /// Saved to JSON with the manifest and starts at zero.
        /// </summary>
        [JsonProperty]
        public long BytesDownloaded = 0;

        public GameManifest()
        {
            FilesList = new List<GameFileDTO>();
            FoldersList = new List<string>();
        }

        public void CreateManifest(int gameId, string gameName, string gamePath, bool isGzipEnabled)
        {
            GameId = gameId;
            Name = gameName;
            // A name of "Game" gives an InstallDir of "Game\".
            InstallDir = (Name + "\\");

            try
            {
                // Every nested folder is stored relative to gamePath. An entry that resolves to an
                // empty relative path is skipped.
                string[] foldersArray = Directory.GetDirectories(gamePath, "*", SearchOption.AllDirectories);
                foreach (var item in foldersArray)
                {
                    string gameRelative = Extensions.ConvertAbsolutePathToRelativeToRoot(item, gamePath);
                    if (gameRelative != "")
                        FoldersList.Add(gameRelative);
                }
                // Control returns before any file is hashed, so FilesList and BytesToDownload fill
                // in while the caller goes on.
                Thread thread = new Thread(() => CreateFilesListAbsolute(gamePath, isGzipEnabled));
                thread.Start();
            }
            catch (Exception)
            {
                // A failure while listing folders or starting the thread is reported through the
                // same event as hashing.
                IsInvalid = true;
                if (HashingComplete != null)
                    HashingComplete(this, EventArgs.Empty);
            }
        }
        private void CreateFilesListAbsolute(string root, bool isGzipEnabled)
        {
            // Walks the whole tree and adds one GameFileDTO per file, in the order the files are
            // listed.
            string[] filesArray = Directory.GetFiles(root, ".", SearchOption.AllDirectories);
            foreach (var item in filesArray)
            {
                // Files with this suffix are left out of the manifest and the byte total.
                if (item.EndsWith(".DELETESAFELY"))
                    continue;


                long fileLength;
                byte[] md5;
                try
                {
                    using (FileStream file = File.OpenRead(item))
                    {
                        // Adds onto the current total and does not reset it first, so two 100-byte
                        // files add 200.
                        BytesToDownload += file.Length;
                        fileLength = file.Length;
                    }

                    MD5Hasher hasher = new MD5Hasher();
                    md5 = hasher.Hash(item);
                }
                catch (Exception)
                {
                    IsInvalid = true;
                    if (HashingComplete != null)
                        HashingComplete(this, EventArgs.Empty);
                    // Stops at the first file that cannot be read or hashed. Files added before it
                    // stay in FilesList.
                    return;
                }

                GameFileDTO gameFile = new GameFileDTO(Extensions.ConvertAbsolutePathToRelativeToRoot(item, root), null, 0, fileLength, md5, isGzipEnabled);
                FilesList.Add(gameFile);
            }
            // Set only after every file has been added.
            IsInvalid = false;
            if (HashingComplete != null)
                HashingComplete(this, EventArgs.Empty);
        }
        public void SaveManifestToFile(string contentPath, long gameId)
        {
            // For gameId 42 the file is "42_manifest.json" in contentPath.
            string filePath = Path.Combine(contentPath, gameId.ToString() + "_manifest.json");

            string json = JsonConvert.SerializeObject(this, Formatting.Indented);

            // Creates the folder if it is missing, so the write does not fail on a new content
            // path.
            Directory.CreateDirectory(contentPath);
            File.WriteAllText(filePath, json);
        }
        /// <summary>
        /// Uses the same file name as SaveManifestToFile and returns null when that file does not
        /// exist.
        /// </summary>
        public static GameManifest LoadManifestFile(int gameId, string contentPath)
        {
            string filePath = Path.Combine(contentPath, gameId.ToString() + "_manifest.json");

            if (File.Exists(filePath))
            {
                var json = File.ReadAllText(filePath);

                return JsonConvert.DeserializeObject<GameManifest>(json);
            }
            else return null;
        }
        /// <summary>
        /// Does nothing when the file is absent.
        /// </summary>
        public static void DeleteManifest(int gameId, string contentPath)
        {
            string filePath = Path.Combine(contentPath, gameId.ToString() + "_manifest.json");

            if (File.Exists(filePath))
                File.Delete(filePath);
        }

        public string GetVersionedName()
        {
            return GetVersionedName(Version);
        }
        /// <summary>
        /// Version "1.2" gives "1.2-manifest.json", which is a different name from the one the save
        /// and load methods use.
        /// </summary>
        public static string GetVersionedName(string version)
        {
            return version + "-manifest.json";
        }
    }
}
