/*
 * Describes one premium service's trial lengths and unlimited flag. Type is a raw int read as
 * PremiumServiceType.
 */
using System;
using Newtonsoft.Json;

namespace RallaTix.Lib.Client.Model {
    public enum PremiumServiceType {
        VRidge,
        GameWarp,
        /// <summary>
        /// The explicit value makes the valid numbers 0, 1 and 10.
        /// </summary>
        VRidgeSteam = 10
    }

    public class ServiceInfo {

        public int Type { get; set; }

        public int TrialLengthMin { get; set; }

        public int TrialLengthGuestMin { get; set; }

        public bool IsUnlimited { get; set; }

        public override string ToString() {
            // For example, Type 10 with IsUnlimited false and TrialLengthMin 30 prints
            // "VRidgeSteam 30". A number outside the enum prints as digits.
            return $"{((PremiumServiceType)Type).ToString()} {(IsUnlimited ? "Unlimited" : TrialLengthMin.ToString())}";
        }

    }
}
