/*
 * Describes an available update: id, manifest URL, patch notes, version string, API version and
 * the mobile app versions.
 */
using System;
using System.Collections.Generic;

namespace NORRARO.WebAPI.Contracts.DTO.Responses.Updater
{
    public class UpdateInfoDTO
    {
        public Guid Id { get; set; }
        public string ManifestURL { get; set; }
        public string PatchNotes { get; set; }
        public string VersionString { get; set; }
        public int APIVer { get; set; }
        public List<UpdateMobileVersionDTO> MobileVersions { get; set; }
        /// <summary>
        /// MobileVersions starts empty, so it is never null after construction.
        /// </summary>
        public UpdateInfoDTO()
        {
            MobileVersions = new List<UpdateMobileVersionDTO>();
        }
    }
}
