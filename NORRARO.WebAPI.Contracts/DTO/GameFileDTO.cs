/*
 * Describes one file in a download: its path, checksum, download URL, byte counts and whether the
 * file is zipped.
 */
using System;

namespace NORRARO.WebAPI.Contracts.DTO
{
    public class GameFileDTO
    {
        public String FilePath { get; set; }
        public byte[] CheckSum { get; set; }
        public Int64 BytesToDownload { get; set; }
        public long UncompressedBytes { get; set; }
        public Int64 BytesDownloaded { get; set; }
        public string DownloadURL { get; set; }
        public bool IsZipped { get; set; }
        /// <summary>
        /// UncompressedBytes is not set here and stays 0 until it is assigned separately.
        /// </summary>
        public GameFileDTO(string filePath, string downloadURL, Int64 bytesDownloaded, Int64 bytesToDownload, byte[] checkSum, bool isZipped)
        {
            FilePath = filePath;
            DownloadURL = downloadURL;
            BytesDownloaded = bytesDownloaded;
            BytesToDownload = bytesToDownload;
            CheckSum = checkSum;
            IsZipped = isZipped;
        }
        
    }
}
