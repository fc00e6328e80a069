/*
 * One mobile app release, given by build type, operating system, version string and download link.
 */
using System;
using NORRARO.Shared.Config.Updater;

namespace NORRARO.WebAPI.Contracts.DTO.Responses.Updater
{
    public class UpdateMobileVersionDTO
    {
        public UpdaterConfigModel.MobileType VersionType { get; set; }
        public UpdaterConfigModel.MobileOS System { get; set; }
        public string Version { get; set; }
        public string DownloadLink { get; set; }
    }
}
