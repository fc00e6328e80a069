/*
 * Lists a machine's premium services along with a UTC time when they need revalidation. Both
 * constructors start UserServices as an empty list, so it is not null unless set that way later.
 */
using System;
using System.Collections.Generic;

namespace RallaTix.Lib.Client.Model {
    public class ServiceContainerDTO {

        public List<ServiceInfo> UserServices { get; set; }

        public string MachineId { get; set; }

        public DateTime NeedsRevalidationAtUTC { get; set; }

        public ServiceContainerDTO() {
            UserServices = new List<ServiceInfo>();
        }

        /// <summary>
        /// Chains to this() so the list exists before MachineId is set.
        /// </summary>
        public ServiceContainerDTO(string machineId) : this() {
            MachineId = machineId;
        }

    }

}
