using NBitcoin;
using NBitcoin.Altcoins;
using NBitcoin.DataEncoders;
using SelnoTro.WalletBackend;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SelnoTro
{
    /// <summary>
    /// Finds the addresses of a seed that hold coins, through the explorer, for importing their
    /// keys into another wallet.
    /// </summary>
    public static class WalletAddressImporter
    {
        // The search of an account ends after this many addresses in a row without coins.
        const int UnusedRun = 20;

        /// <summary>
        /// The addresses holding coins, from the same accounts as NativeWalletBase: a 15-word or
        /// hex seed's segwit m/84'/0'/0' and legacy m/44'/0'/0', a 12-word Electrum seed's m/0' of
        /// the one type its seed version says; each address on chain 0 with its bare WIF key, its
        /// legacy flag and its balance in PKT (confirmed and unconfirmed).
        /// </summary>
        public static async Task<List<Tuple<string, string, bool, decimal>>> GetActiveAddressesFromSeed(string seedWords, string passphrase)
        {
            if (string.IsNullOrWhiteSpace(seedWords))
                throw new ArgumentException("The provided seed phrase is not valid", nameof(seedWords));
            seedWords = seedWords.Trim();
            var network = PacketCrypt.Instance.Mainnet;

            ExtKey root;
            string segwitAccount = "m/84'/0'/0'";
            string legacyAccount = "m/44'/0'/0'";
            if (seedWords.Split(' ').Length == 15)
            {
                root = await NativeWalletBase.UnlockKey(seedWords, passphrase);
            }
            else
            {
                // Checks the seed, and for an Electrum seed keeps the public key of the one
                // account type its seed version says.
                var profile = new WalletProfile { SeedWords = seedWords };
                await NativeWalletBase.InitializeKeys(profile, passphrase);
                if (Regex.IsMatch(seedWords, "^([A-Fa-f0-9]{2})+$"))
                {
                    root = ExtKey.CreateFromSeed(Encoders.Hex.DecodeData(seedWords));
                }
                else
                {
                    var seed = new UTF8Encoding(false).GetBytes(seedWords.Normalize(NormalizationForm.FormKD));
                    root = ExtKey.CreateFromSeed(NBitcoin.Crypto.Pbkdf2.ComputeDerivedKey(new HMACSHA512(seed), Encoding.UTF8.GetBytes("electrum"), 2048, 64));
                    segwitAccount = profile.PublicKey != null ? "m/0'" : null;
                    legacyAccount = profile.PublicKeyLegacy != null ? "m/0'" : null;
                }
            }

            var found = new List<Tuple<string, string, bool, decimal>>();
            foreach (var legacy in new[] { false, true })
            {
                var accountPath = legacy ? legacyAccount : segwitAccount;
                if (accountPath == null)
                    continue;
                var account = root.Derive(new KeyPath(accountPath));
                for (int i = 0, unused = 0; unused < UnusedRun; i++)
                {
                    var key = account.Derive(new KeyPath("0/" + i)).PrivateKey;
                    var address = key.PubKey.GetAddress(legacy ? ScriptPubKeyType.Legacy : ScriptPubKeyType.Segwit, network).ToString();
                    var info = await ExplorerBackend.GetUrl("https://explorer.pkt.cash/api/v1/PKT/pkt/address/" + address);
                    var balance = (decimal)(ulong.Parse(info.GetProperty("balance").GetString()) + ulong.Parse(info.GetProperty("unconfirmedReceived").GetString())) / NativeWalletBase.SatoshiPerPKT;
                    if (balance == 0)
                    {
                        unused++;
                        continue;
                    }
                    unused = 0;
                    found.Add(Tuple.Create(address, key.GetWif(network).ToWif(), legacy, balance));
                }
            }
            return found;
        }
    }
}
