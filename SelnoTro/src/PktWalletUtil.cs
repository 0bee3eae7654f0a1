using System;
using System.Globalization;

namespace SelnoTro
{
    public static class PktWalletUtil
    {
        static readonly string[] Units = { "PKT", "mPKT", "µPKT", "nPKT" };

        /// <summary>
        /// Formats a PKT amount. The compact form (grids and status bar) keeps two decimals in
        /// the largest unit of PKT, mPKT, µPKT and nPKT that holds at least 1; the full form
        /// (confirmations and messages) gives the exact amount in PKT.
        /// </summary>
        public static string FormatPktAmount(decimal amount, bool compact = true)
        {
            if (!compact || amount == 0)
                return amount.ToString("0.#########", CultureInfo.InvariantCulture) + " PKT";
            int unit = 0;
            decimal value = amount;
            while (unit < Units.Length - 1 && Math.Abs(value) < 1)
            {
                value *= 1000;
                unit++;
            }
            return value.ToString("0.00", CultureInfo.InvariantCulture) + " " + Units[unit];
        }
    }
}
