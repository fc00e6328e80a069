/*
 * Holds a user's premium service entries together with a machine id and a UTC time by which the
 * set must be checked again. ServiceInfo gives each entry's type, trial lengths for users and
 * guests, and whether it is unlimited.
 */
using System;
using System.Collections.Generic;
using NORRARO.Shared.Config;
using NORRARO.WebAPI.Contracts.Types;

namespace NORRARO.WebAPI.Contracts.DTO.Responses.Premium
{
    public class ServiceContainerDTO
    {
        public List<ServiceInfo> UserServices { get; set; }
        public string MachineId { get; set; }
        public DateTime NeedsRevalidationAtUTC { get; set; }

        /// <summary>
        /// UserServices starts empty. The machine-id overload chains here first, so the list always
        /// exists after construction.
        /// </summary>
        public ServiceContainerDTO()
        {
            UserServices = new List<ServiceInfo>();
        }

        public ServiceContainerDTO(string machineId) : this()
        {
            MachineId = machineId;
        }
    }

    public class ServiceInfo
    {
        public int Type { get; set; }
        public int TrialLengthMin { get; set; }
        public int TrialLengthGuestMin { get; set; }
        public bool IsUnlimited { get; set; }

        /// <summary>
        /// Casts Type to PremiumServiceType, so a value with no matching enum name prints as the
        /// number. For example, a limited entry with TrialLengthMin 30 prints its type name
        /// followed by " 30". Unlimited entries print "Unlimited". The guest length is not shown.
        /// </summary>
        public override string ToString()
        {
            return $"{(PremiumServiceType)Type} {(IsUnlimited ? "Unlimited" : TrialLengthMin.ToString())}";
        }
    }

}
