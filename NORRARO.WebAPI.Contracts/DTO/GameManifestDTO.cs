/*
 * Describes one installable game version: its install folder, executable and launch arguments,
 * total sizes, the file and folder lists, and how long its download links stay valid.
 */
using System;
using System.Collections.Generic;

namespace NORRARO.WebAPI.Contracts.DTO
{
    public class GameManifestDTO
    {
        public int GameId { get; set; }
        public string Name { get; set; }
        public string InstallDir { get; set; }
        public DateTime LastUpdate { get; set; }
        public string ExePath { get; set; }
        public Int64 BytesToDownload { get; set; }
        public Int64 BytesUncompressed { get; set; }
        public virtual List<GameFileDTO> FilesList { get; set; }
        public virtual List<string> FoldersList { get; set; }
        public string Version { get; set; }
        public DateTime LinksValidUntil { get; set; }
        public virtual int? WrapperType { get; set; }
        public string WrapperConfigJson { get; set; }
        public string LaunchArgs { get; set; }  

        /// <summary>
        /// FilesList always starts as an empty list, so files can be added at once. FoldersList is
        /// not created here and stays null until it is assigned.
        /// </summary>
        public GameManifestDTO()
        {
            FilesList = new List<GameFileDTO>();
        }
    }
}
