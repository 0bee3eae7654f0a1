/*
 * Checks the wallet model: seed handling in NativeWalletBase, profile files and settings, amount
 * formatting, and ElectrumImporter for key exports and wallet files. Seed tests create keys with
 * InitializeKeys, then save the profile under a fresh name and open it as a pktexplorer backend,
 * so each test writes its own profile file. A seed counts as read back when the private key the
 * wallet hands out rebuilds the address it gave. Profile and label tests go through the
 * process-wide Settings.Default, with TestHome supplying the folder and the reload.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NBitcoin;
using NBitcoin.Altcoins;
using SelnoTro;
using SelnoTro.WalletBackend;
using Xunit;

namespace SelnoTro.Tests
{
    public class ModelTests
    {
        /// <summary>
        /// Every key and address here is built and compared on PKT mainnet; another network would
        /// give different strings and the comparisons would fail.
        /// </summary>
        static readonly Network Net = PacketCrypt.Instance.Mainnet;

        static async Task<IWalletBackend> OpenExplorer(WalletProfile profile)
        {
            // The type is set before Save, so the backend that Open returns is the pktexplorer
            // kind. A new GUID name keeps tests from sharing a profile file.
            profile.Type = "pktexplorer";
            profile.Save(Guid.NewGuid().ToString("N"));
            return await profile.Open();
        }

        // A new address's private key rebuilds the same address: the keys read back from the seed.
        static async Task AssertOwnsNewAddress(IWalletBackend wallet, bool legacy)
        {
            string address = await wallet.GetNewAddress(legacy);
            string key = await wallet.GetPrivateKey(address);
            // The key carries its script type as a prefix; the text after the first colon is the
            // WIF that Key.Parse reads.
            Assert.StartsWith(legacy ? "p2pkh:" : "p2wpkh:", key);
            var parsed = Key.Parse(key.Substring(key.IndexOf(':') + 1), Net);
            // Rebuilding an address of the requested type from that key must give back exactly the
            // string GetNewAddress returned.
            Assert.Equal(address, parsed.PubKey.GetAddress(legacy ? ScriptPubKeyType.Legacy : ScriptPubKeyType.Segwit, Net).ToString());
        }

        [Fact]
        public async Task NewSeedWithoutPassphraseReadsBackAndRefusesAChangedWord()
        {
            var profile = new WalletProfile();
            await NativeWalletBase.InitializeKeys(profile, "");
            Assert.Equal(15, profile.SeedWords.Split(' ').Length);
            using (var wallet = await OpenExplorer(profile))
            {
                await wallet.Unlock("", 60);
                await AssertOwnsNewAddress(wallet, false);
                await AssertOwnsNewAddress(wallet, true);
            }

            // "whisper ... abstract" is a valid 15-word seed; its last word changed fails the checksum
            await Assert.ThrowsAsync<InvalidOperationException>(() => NativeWalletBase.UnlockKey(
                "whisper morning grain eager execute outdoor same salute fit nose bottom wage library february abandon", ""));
            // The unchanged phrase must open, which shows the refusal above comes from the changed
            // last word and not from the phrase's form.
            Assert.NotNull(await NativeWalletBase.UnlockKey(
                "whisper morning grain eager execute outdoor same salute fit nose bottom wage library february abstract", ""));
        }

        [Fact]
        public async Task NewSeedWithPassphraseNeedsThatPassphrase()
        {
            var profile = new WalletProfile();
            // The passphrase contains a non-ASCII letter so the near-miss below can differ in that
            // letter alone.
            await NativeWalletBase.InitializeKeys(profile, "correct hörse");
            using (var wallet = await OpenExplorer(profile))
            {
                var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => wallet.Unlock("wrong", 60));
                // The message is compared exactly, so any change to its wording has to be made
                // here as well.
                Assert.Equal("Incorrect passphrase", refused.Message);
                // a passphrase that differs only in a non-ASCII character is another passphrase
                await Assert.ThrowsAsync<InvalidOperationException>(() => wallet.Unlock("correct hærse", 60));
                await wallet.Unlock("correct hörse", 60);
                await AssertOwnsNewAddress(wallet, false);
            }
        }

        [Fact]
        public async Task ElectrumAndHexSeedsGiveTheirAccounts()
        {
            // A 12-word Electrum seed keeps one account at m/0', of the type its seed version says
            var electrum = new WalletProfile { SeedWords = "wild father tree among universe such mobile favorite target dynamic credit identify" };
            await NativeWalletBase.InitializeKeys(electrum, "");
            // XOR is true only when exactly one of the two account keys is null, so the seed made
            // exactly one account.
            Assert.True(electrum.PublicKey == null ^ electrum.PublicKeyLegacy == null);
            using (var wallet = await OpenExplorer(electrum))
            {
                await wallet.Unlock("", 60);
                // Asks for a legacy address when the segwit key is missing and a segwit one
                // otherwise, so the check follows whichever account the seed made.
                await AssertOwnsNewAddress(wallet, electrum.PublicKey == null);
            }

            // A hex seed is the BIP32 seed itself: m/84'/0'/0' and m/44'/0'/0'
            var hex = new WalletProfile { SeedWords = "000102030405060708090a0b0c0d0e0f" };
            await NativeWalletBase.InitializeKeys(hex, "");
            // The 32 hex digits spell the 16 bytes 0 to 15, so the root is rebuilt from those
            // bytes. The neutered account keys at both paths must match the profile's public keys
            // as strings.
            var root = ExtKey.CreateFromSeed(Enumerable.Range(0, 16).Select(x => (byte)x).ToArray());
            Assert.Equal(root.Derive(new KeyPath("m/84'/0'/0'")).Neuter().GetWif(Net).ToWif(), hex.PublicKey);
            Assert.Equal(root.Derive(new KeyPath("m/44'/0'/0'")).Neuter().GetWif(Net).ToWif(), hex.PublicKeyLegacy);

            await Assert.ThrowsAsync<ArgumentException>(() => NativeWalletBase.InitializeKeys(new WalletProfile { SeedWords = "not a seed" }, ""));
        }

        [Fact]
        public void ProfileIsSavedReloadedMadeDefaultAndLockedOnce()
        {
            // A new GUID DatabaseName keeps this profile's file apart from every other test's; the
            // URL is only stored and read back.
            var profile = new WalletProfile { Name = "Savings", Type = "pktelectrum", URL = "tcp://127.0.0.1:1", DatabaseName = Guid.NewGuid().ToString("N") };
            profile.Save(null);
            // Save(null) names the file after DatabaseName.
            Assert.EndsWith(profile.DatabaseName + ".json", profile.ProfilePath);

            // GetProfiles loads a second, separate instance from disk, and the lock checks below
            // depend on having two instances.
            var loaded = Settings.Default.GetProfiles().Single(x => x.ProfilePath == profile.ProfilePath);
            Assert.Equal("Savings", loaded.Name);
            Assert.Equal("tcp://127.0.0.1:1", loaded.URL);
            Assert.False(loaded.IsDefault);

            // The flag is written at once, without Save
            loaded.Lock().IsDefault = true;
            Assert.True(Settings.Default.GetProfiles().Single(x => x.ProfilePath == profile.ProfilePath).IsDefault);

            // The locked profile can't be locked again, from another instance or the same one
            Assert.Throws<IOException>(() => profile.Lock());
            // Both the other instance and the one that holds the lock get IOException.
            Assert.Throws<IOException>(() => loaded.Lock());
            loaded.Unlock();
            // Once loaded releases the lock the first instance can take it, and it releases it
            // again so nothing stays locked for later tests.
            profile.Lock().Unlock();

            // A profile's delete list includes its own file.
            Assert.Contains(profile.ProfilePath, profile.GetFilesToDelete());
        }

        [Fact]
        public void AddressLabelsAreKeptAcrossAReload()
        {
            Settings.Default.SetWalletAddressLabel("pkt1qlabelled", "Rent");
            Settings.Default.Save();
            // The reload makes the read come from the saved file, not from the copy in memory.
            TestHome.ReloadSettings();
            Assert.Equal("Rent", Settings.Default.GetWalletAddressLabel("pkt1qlabelled"));
            Assert.Null(Settings.Default.GetWalletAddressLabel("pkt1qother"));
            // An unknown address and a null address both read as no label rather than throwing.
            Assert.Null(Settings.Default.GetWalletAddressLabel(null));
        }

        [Fact]
        public void AmountsAreFormatted()
        {
            // The default form rounds to two places, so 1234.5678 shows as 1234.57.
            Assert.Equal("1234.57 PKT", PktWalletUtil.FormatPktAmount(1234.5678m));
            Assert.Equal("-2.50 PKT", PktWalletUtil.FormatPktAmount(-2.5m));
            // Small amounts switch to µPKT: 0.0005 × 1,000,000 = 500.00.
            Assert.Equal("500.00 µPKT", PktWalletUtil.FormatPktAmount(0.0005m));
            // Zero prints bare, without decimals.
            Assert.Equal("0 PKT", PktWalletUtil.FormatPktAmount(0m));
            // With false, the amount keeps every digit it has.
            Assert.Equal("1234.5678 PKT", PktWalletUtil.FormatPktAmount(1234.5678m, false));
            // One satoshi formats as 0.000000001 PKT, so SatoshiPerPKT is one billion and the
            // unrounded form shows all nine places.
            Assert.Equal("0.000000001 PKT", PktWalletUtil.FormatPktAmount(1m / NativeWalletBase.SatoshiPerPKT, false));
        }

        [Fact]
        public void ElectrumExportsAndWalletFilesAreRead()
        {
            var key = new Key();
            var address = key.PubKey.GetAddress(ScriptPubKeyType.Segwit, Net).ToString();
            string dir = Path.Combine(TestHome.Path, "electrum");
            Directory.CreateDirectory(dir);

            string csv = Path.Combine(dir, "export.csv");
            // The CSV key carries a p2wpkh: prefix, yet Item2 must come back as the bare WIF.
            File.WriteAllText(csv, "address,private_key\n" + address + ",p2wpkh:" + key.GetWif(Net) + "\n");
            var fromCsv = ElectrumImporter.GetAddressWifKeysFromDump(csv).Single();
            Assert.Equal(address, fromCsv.Item1);
            Assert.Equal(key.GetWif(Net).ToString(), fromCsv.Item2);

            // An unencrypted standard segwit wallet: its receiving address comes with its label; an
            // address that is not the key at its place is skipped, and the next one still found
            var xprv = new ExtKey();
            // Receiving keys are child 0 of xprv, then index i. The list puts an unrelated address
            // at index 1, between the keys for indexes 0 and 2.
            var receiving = xprv.Derive(0).Derive(0).GetPublicKey().GetAddress(ScriptPubKeyType.Segwit, Net).ToString();
            var third = xprv.Derive(0).Derive(2).GetPublicKey().GetAddress(ScriptPubKeyType.Segwit, Net).ToString();
            string wallet = Path.Combine(dir, "default_wallet");
            File.WriteAllText(wallet, "{\"wallet_type\":\"standard\",\"seed_type\":\"segwit\",\"seed_version\":41,\"use_encryption\":false," +
                "\"keystore\":{\"type\":\"bip32\",\"derivation\":\"m/0'\",\"seed_type\":\"segwit\",\"seed\":\"words\"," +
                "\"xprv\":\"" + xprv.ToString(Net) + "\",\"xpub\":\"" + xprv.Neuter().ToString(Net) + "\"}," +
                "\"addresses\":{\"receiving\":[\"" + receiving + "\",\"" + address + "\",\"" + third + "\"],\"change\":[]},\"labels\":{\"" + receiving + "\":\"Mining\"}}");
            var fromWallets = ElectrumImporter.GetAddressWifKeysFromDump(wallet).ToList();
            // Only the first and third addresses come back: the unrelated one is dropped without
            // ending the scan.
            Assert.Equal(new[] { receiving, third }, fromWallets.Select(x => x.Item1));
            var fromWallet = fromWallets[0];
            // The private key is the one derived from xprv at the address's place, and the
            // address's label arrives as Item3.
            Assert.Equal(xprv.Derive(0).Derive(0).PrivateKey.GetWif(Net).ToString(), fromWallet.Item2);
            Assert.Equal("Mining", fromWallet.Item3);

            // An encrypted wallet file is base64 of "BIE1" and the cipher text: it yields nothing
            string encrypted = Path.Combine(dir, "encrypted_wallet");
            File.WriteAllText(encrypted, Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("BIE1").Concat(new byte[48]).ToArray()));
            // A file that starts with the encryption marker gives an empty result rather than an
            // exception.
            Assert.Empty(ElectrumImporter.GetAddressWifKeysFromDump(encrypted));
        }
    }
}
