/*
 * A set of premium service entries, each identified by an int type, tied to a machine id and a UTC
 * time when it must be checked again.
 */
using System;
using System.Collections.Generic;
using NORRARO.WebAPI.Contracts.Types;

namespace NORRARO.WebAPI.Contracts.DTO.Responses.Premium
{
    public class PremiumServiceDTO
    {
        public int Type { get; set; }
    }

    public class PremiumServiceSetDTO
    {
        public List<PremiumServiceDTO> PremiumServices { get; set; }
        public string MachineId { get; set; }
        public DateTime NeedsRevalidationAtUTC { get; set; }

        /// <summary>
        /// Starts with an empty service list so that entries can be added without a null check.
        /// </summary>
        public PremiumServiceSetDTO ()
        {
            PremiumServices = new List<PremiumServiceDTO>();
        }
        /// <summary>
        /// Chains to the parameterless constructor first, so the list also exists when a machine id
        /// is given.
        /// </summary>
        public PremiumServiceSetDTO (string machineId) : this()
        {
            MachineId = machineId;
        }
    }

  
}
