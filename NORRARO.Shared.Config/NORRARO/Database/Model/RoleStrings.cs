using System;

namespace NORRARO.Database.Model
{
    public static class RoleStrings
    {
        public const string Administrator = "Administrator";

        [Obsolete]
        public const string User = "User";

        public const string Publisher = "Publisher";

        public const string Tester = "Tester";

        public const string ContentManager = "Content Manager";

        public const string ContentTester = "Content Tester";

        public const string Merchant = "Merchant";
    }
}
