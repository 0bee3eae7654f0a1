/*
 * An abstract PKT wallet core that keeps the keys and addresses of one WalletProfile and builds,
 * signs and verifies transactions. Subclasses supply coin lookup and broadcasting through
 * GetSpendableCoins and BroadcastTransaction. InitializeKeys creates or imports a seed and stores
 * only account public keys in the profile, and the constructor rebuilds the address list from
 * those keys. Unlock or QuickUnlock then places the root private key in extKey, and Lock clears
 * it, so every method that signs, decrypts or derives private keys needs a prior unlock. New
 * addresses and keys are persisted through Profile.Save.
 */
using NBitcoin;
using NBitcoin.Altcoins;
using NBitcoin.DataEncoders;
using NBitcoin.Policy;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Numerics;
using Konscious.Security.Cryptography;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace SelnoTro.WalletBackend
{
    abstract class NativeWalletBase
    {

        /// <summary>
        /// The network used for every address, key and WIF encoding and decoding in this class.
        /// </summary>
        protected static Network PktMainNet = PacketCrypt.Instance.Mainnet;
        /// <summary>
        /// Base units per PKT, which is 2^30; for example 0.5 PKT is 536870912 units.
        /// </summary>
        protected internal const int SatoshiPerPKT = 1073741824;


        /// <summary>
        /// Root extended private key. It is null until Unlock or QuickUnlock succeeds, and Lock
        /// sets it back to null.
        /// </summary>
        protected ExtKey extKey;
        /// <summary>
        /// Account paths relative to the root, set by Unlock and QuickUnlock. A null path means the
        /// seed has no account of that type.
        /// </summary>
        protected string extKeyPathSegwit;
        protected string extKeyPathLegacy;

        /// <summary>
        /// Account-level public keys, taken from the profile or derived at unlock, so addresses can
        /// be derived while the wallet is locked.
        /// </summary>
        protected ExtPubKey extPubKeySegwit;
        protected ExtPubKey extPubKeyLegacy;
        /// <summary>
        /// Known address strings. They are used to reject duplicates and serve as the default
        /// source set for SendFrom.
        /// </summary>
        protected List<string> addresses = new List<string>();


        /// <summary>
        /// SendFrom and SetVote pass callbacks that return true once they hold enough coins.
        /// </summary>
        protected abstract Task GetSpendableCoins(BitcoinAddress[] addresses, Func<Coin, bool> addCoin);
        protected abstract Task BroadcastTransaction(NBitcoin.Transaction tx);

        public WalletProfile Profile { get; private set; }

        public NativeWalletBase(WalletProfile profile)
        {
            // The locked profile returned here is the instance kept, and it is published as the
            // current profile. Dispose undoes both.
            profile = profile.Lock();
            this.Profile = profile;
            Settings.CurrentProfile = profile;

            if (!string.IsNullOrEmpty(profile.PublicKey))
                this.extPubKeySegwit = ExtPubKey.Parse(profile.PublicKey, PktMainNet);
            if (!string.IsNullOrEmpty(profile.PublicKeyLegacy))
                this.extPubKeyLegacy = ExtPubKey.Parse(profile.PublicKeyLegacy, PktMainNet);

            // Stored addresses are taken as they are. Path-only entries are re-derived from the
            // matching account key, and entries whose key is missing are skipped.
            if (profile.Addresses != null)
            {
                foreach (var address in profile.Addresses)
                {
                    if (!string.IsNullOrEmpty(address.Address))
                    {
                        this.addresses.Add(address.Address);
                    }
                    else if (!string.IsNullOrEmpty(address.Path))
                    {
                        // Any Type other than "legacy", null included, is treated as segwit.
                        if (address.Type == "legacy" && this.extPubKeyLegacy != null)
                            this.addresses.Add(this.extPubKeyLegacy.Derive(new KeyPath(address.Path)).PubKey.GetAddress(ScriptPubKeyType.Legacy, PktMainNet).ToString());
                        else if (address.Type != "legacy" && this.extPubKeySegwit != null)
                            this.addresses.Add(this.extPubKeySegwit.Derive(new KeyPath(address.Path)).PubKey.GetAddress(ScriptPubKeyType.Segwit, PktMainNet).ToString());
                    }
                }
            }
        }


        // accepts a 15-word seed, a hex seed or a 12-word Electrum seed + optional passphrase string
        public static async Task InitializeKeys(WalletProfile profile, string passphrase)
        {
            // A new seed is encoded as 21 bytes: a flag byte (bit 0 = passphrase-encrypted), a
            // checksum byte, then 19 payload bytes whose first two hold the creation day count.
            ExtKey ekey;

            if (string.IsNullOrEmpty(profile.SeedWords))
            {
                // Only 17 bytes stay random, because bytes 0 and 1 are replaced by the day count
                // below.
                byte[] seedbytes = new byte[19]; // 152 bits
                RandomUtils.GetBytes(seedbytes);

                // Whole days since the Unix epoch, stored big-endian. For example, 300 days gives
                // bytes 0x01, 0x2C.
                ushort days = (ushort)((DateTime.UtcNow.Subtract(DateTime.UnixEpoch).TotalSeconds / 60 / 60 / 24));

                seedbytes[0] = (byte)(days >> 8);
                seedbytes[1] = (byte)(days >> 0);

                // The root key comes from the plain 19 bytes before any passphrase XOR. UnlockKey
                // gets back exactly these bytes after undoing the XOR.
                ekey = ExtKey.CreateFromSeed(seedbytes);
                // Widening to 21 and moving the payload up by 2 frees byte 0 for flags and byte 1
                // for the checksum. Buffer.BlockCopy handles the overlapping copy.
                Array.Resize<byte>(ref seedbytes, 21);
                Buffer.BlockCopy(seedbytes, 0, seedbytes, 2, 19);

                if (!string.IsNullOrEmpty(passphrase))
                {
                    // Bit 0 tells UnlockKey that the payload must be XORed with the passphrase
                    // hash.
                    seedbytes[0] = 0x01;

                    // hash passphrase
                    Argon2 argon2 = new Argon2id(Encoding.UTF8.GetBytes(passphrase));
                    argon2.Salt = Encoding.ASCII.GetBytes("pktwallet seed 0");
                    argon2.Iterations = 32;
                    argon2.MemorySize = 262144;
                    argon2.DegreeOfParallelism = 8;
                    // UnlockKey must use these exact Argon2id settings and salt, or the XOR cannot
                    // be undone.
                    byte[] salthash = await Task.Run(() => argon2.GetBytes(19));

                    for (int i = 2; i < 21; i++)
                        seedbytes[i] ^= salthash[i - 2];
                }
                else
                {
                    seedbytes[0] = 0x00;
                }

                // make sure network is MainNet
                seedbytes[0] &= 0b1_1111;

                // calculate checksum
                seedbytes[1] = 0;
                // The checksum is the first byte of a keyed Blake2b over all 21 bytes, computed
                // with byte 1 zeroed. UnlockKey rebuilds the same input before comparing.
                byte[] hash;
                using (HMACBlake2B blake = new HMACBlake2B(256))
                    hash = blake.ComputeHash(seedbytes);
                seedbytes[1] = hash[0];

                // convert byte array to word phrase
                Array.Reverse(seedbytes);
                // After reversal, byte 0 becomes the most significant byte of the little-endian
                // BigInteger. The mask keeps its top three bits clear, so the value fits in 165
                // bits (15 × 11) and stays positive.
                BigInteger value = new BigInteger(seedbytes);
                int[] words = new int[15];
                for (int i = 0; i < words.Length; i++)
                {
                    // words[0] takes the lowest 11 bits, and UnlockKey rebuilds the value in the
                    // same order.
                    words[i] = (int)(value & 0x7ff);
                    value >>= 11;
                }
                profile.SeedWords = Wordlist.English.GetSentence(words);
            }
            else if (profile.SeedWords.Split(' ').Length == 15)
            {
                // 15-word seed
                ekey = await UnlockKey(profile.SeedWords, passphrase);
            }
            else if (Regex.IsMatch(profile.SeedWords, "^([A-Fa-f0-9]{2})+$"))
            {
                // hex-encoded seed
                byte[] imported_seed = Encoders.Hex.DecodeData(profile.SeedWords);
                // The decoded hex bytes are used directly as the seed, with no checksum or flags.
                ekey = ExtKey.CreateFromSeed(imported_seed);
            }
            else if (profile.SeedWords.Split(' ').Length == 12)
            {
                // Electrum v2.0 seed + passphrase

                var seed = new UTF8Encoding(false).GetBytes(profile.SeedWords.Normalize(NormalizationForm.FormKD));
                // Only the leading byte of this HMAC is read. It decides whether the seed has a
                // legacy-only or a segwit-only account, both at m/0'.
                var salttype = new UTF8Encoding(false).GetBytes("Seed version".Normalize(NormalizationForm.FormKD));
                var salt = new UTF8Encoding(false).GetBytes("electrum".Normalize(NormalizationForm.FormKD));
                var typehash = new HMACSHA512(salttype).ComputeHash(seed);
                // The stretch uses the fixed salt "electrum", so the passphrase argument does not
                // enter this branch.
                var gen = NBitcoin.Crypto.Pbkdf2.ComputeDerivedKey(new HMACSHA512(seed), salt, 2048, 64);
                ekey = ExtKey.CreateFromSeed(gen);

                if (typehash[0] == 0x01)
                {
                    profile.PublicKey = null;
                    profile.PublicKeyLegacy = ekey.Derive(0, hardened: true).Neuter().GetWif(PktMainNet).ToWif();
                }
                else
                {
                    profile.PublicKey = ekey.Derive(0, hardened: true).Neuter().GetWif(PktMainNet).ToWif();
                    profile.PublicKeyLegacy = null;
                }
                // Returning here skips the m/84' and m/44' account keys, which do not apply to
                // this seed type.
                return;
            }
            else throw new ArgumentException("The provided seed phrase is not valid", nameof(profile.SeedWords));


            // Unlock uses these same account paths for 15-word and hex seeds, so UnlockInternal's
            // comparison against the stored key succeeds.
            ExtPubKey extPubKey = ekey.Derive(new KeyPath(string.Format("m/{0}'/{1}'/{2}'", 84, 0, 0))).Neuter();
            profile.PublicKey = extPubKey.GetWif(PktMainNet).ToWif();

            ExtPubKey extPubKeyLegacy = ekey.Derive(new KeyPath(string.Format("m/{0}'/{1}'/{2}'", 44, 0, 0))).Neuter();
            profile.PublicKeyLegacy = extPubKeyLegacy.GetWif(PktMainNet).ToWif();
        }

        /// <summary>
        /// The shared current profile is cleared only if it still points at this wallet's profile,
        /// so a newer wallet's profile is not dropped.
        /// </summary>
        public virtual void Dispose() {
            if (Settings.CurrentProfile == this.Profile)
                Settings.CurrentProfile = null;
            this.Profile.Unlock();
        }

        /// <summary>
        /// The default does nothing; subclasses with storage can override it.
        /// </summary>
        public virtual Task CompactDatabase()
        {
            return Task.CompletedTask;
        }


        /// <summary>
        /// Reverses InitializeKeys: words → 165-bit value → 21 bytes, then version check, checksum
        /// check, optional passphrase decryption, and finally the 19 payload bytes as the seed.
        /// </summary>
        protected internal static async Task<ExtKey> UnlockKey(string seedwords, string passphrase)
        {
            // Each word maps to an 11-bit index. Anything other than 15 known words is rejected
            // here.
            var indices = Wordlist.English.ToIndices(seedwords.Trim().ToLowerInvariant());
            if (indices.Length != 15) throw new InvalidOperationException("Invalid seed words");

            // convert seed words to word BigInteger
            BigInteger value = 0;
            // Working from the last word down leaves indices[0] in the lowest 11 bits, matching
            // the encoder.
            for (int i = indices.Length - 1; i >= 0; i--)
            {
                BigInteger next = new BigInteger(indices[i]);
                value <<= 11;
                value |= next;
            }

            // convert BigInteger to byte[]
            byte[] seedbytes = value.ToByteArray();
            // pad seed size to 168-bit
            if (seedbytes.Length < 21) Array.Resize<byte>(ref seedbytes, 21);
            // ToByteArray is little-endian and drops high zero bytes. Padding first, then
            // reversing, puts the flag byte at index 0 even when it is zero.
            Array.Reverse(seedbytes);

            // More than 21 bytes means the value was too large for a valid seed.
            if (seedbytes.Length != 21) throw new InvalidOperationException("Invalid seed words (length)");

            // version check
            if (((seedbytes[0] >> 1) & 0b1111) != 0)
                throw new InvalidOperationException("Invalid seed words (version)");

            // The checksum is saved before byte 1 is zeroed, so it can be compared against a
            // recomputation over the same bytes InitializeKeys hashed.
            byte checksum = seedbytes[1];
            // reset checksum to zero
            seedbytes[0] &= 0b1_1111;
            seedbytes[1] = 0;

            // compute checksum from masked seedbytes
            byte[] hash;
            using (HMACBlake2B blake = new HMACBlake2B(256))
                hash = blake.ComputeHash(seedbytes);

            // check checksum, seedbytes are discarded if they fail this check
            if (checksum != hash[0])
                throw new InvalidOperationException("Invalid seed words (checksum)");


            // check encrypted bit
            if ((seedbytes[0] & 0b1) != 0)
            {
                // hash passphrase
                Argon2 argon2 = new Argon2id(Encoding.UTF8.GetBytes(passphrase));
                argon2.Salt = Encoding.ASCII.GetBytes("pktwallet seed 0");
                argon2.Iterations = 32;
                argon2.MemorySize = 262144;
                argon2.DegreeOfParallelism = 8;
                // The XOR uses the same Argon2id settings as InitializeKeys. A wrong passphrase
                // yields a different seed here rather than an error, and UnlockInternal catches
                // that.
                byte[] salthash = await Task.Run(() => argon2.GetBytes(19));

                for (int i = 2; i < 21; i++)
                    seedbytes[i] ^= salthash[i - 2];
            }

            // Bytes 2 and 3 hold the big-endian day count; for example, 0x01 and 0x2C give 300
            // days after the epoch.
            ushort days = (ushort)((seedbytes[2] << 8) | seedbytes[3]);
            ulong seconds = (ulong)days * 60 * 60 * 24;
            var wallet_created_at = DateTime.UnixEpoch.AddSeconds(seconds);

            // finally, copy the root seed over and resize to 152-bit, disgarding the metadata
            Buffer.BlockCopy(seedbytes, 2, seedbytes, 0, 19);
            // The flag and checksum bytes are dropped, which leaves the same 19 bytes
            // InitializeKeys passed to CreateFromSeed.
            Array.Resize<byte>(ref seedbytes, 19);

            return ExtKey.CreateFromSeed(seedbytes);
        }


        /// <summary>
        /// If a public key is already stored, it must match the one derived from the seed, or the
        /// unlock is refused. If none is stored, the derived one is saved into the profile. The
        /// legacy key is not checked; a missing one is derived at extKeyPathLegacy.
        /// </summary>
        void UnlockInternal(ExtKey ekey)
        {
            if (extKeyPathSegwit != null)
            {
                // The derived account key is checked against the stored one before extKey is set.
                var xpub = ekey.Derive(new KeyPath(extKeyPathSegwit)).Neuter();
                if (this.extPubKeySegwit == null)
                {
                    this.extPubKeySegwit = xpub;
                    Profile.PublicKey = xpub.GetWif(PktMainNet).ToWif();
                }
                else if (xpub != this.extPubKeySegwit)
                {
                    throw new InvalidOperationException("Incorrect passphrase");
                }
            }
            if (extKeyPathLegacy != null)
            {
                if (this.extPubKeyLegacy == null)
                {
                    this.extPubKeyLegacy = ekey.Derive(new KeyPath(extKeyPathLegacy)).Neuter();
                    Profile.PublicKeyLegacy = extPubKeyLegacy.GetWif(PktMainNet).ToWif();
                }
            }
            // This line is reached only after the segwit check passes, so a rejected passphrase
            // leaves the wallet locked.
            this.extKey = ekey;
        }

        /// <summary>
        /// The timeout parameter is not read in this method.
        /// </summary>
        public async Task Unlock(string passphrase, int timeout)
        {
            // These defaults cover 15-word and hex seeds. The Electrum branch below replaces them.
            extKeyPathSegwit = "m/84'/0'/0'";
            extKeyPathLegacy = "m/44'/0'/0'";

            ExtKey ekey;
            // The word count is tested before the hex pattern. A multi-word phrase cannot match
            // the pattern, because spaces are not hex characters.
            if (Profile.SeedWords.Split(' ').Length == 15)
            {
                ekey = await UnlockKey(Profile.SeedWords, passphrase);
            }
            else if (Regex.IsMatch(Profile.SeedWords, "^([A-Fa-f0-9]{2})+$"))
            {
                ekey = ExtKey.CreateFromSeed(Encoders.Hex.DecodeData(Profile.SeedWords));
            }
            else if (Profile.SeedWords.Split(' ').Length == 12)
            {
                // Electrum v2.0 seed + passphrase

                var seed = new UTF8Encoding(false).GetBytes(Profile.SeedWords.Normalize(NormalizationForm.FormKD));
                var salttype = new UTF8Encoding(false).GetBytes("Seed version".Normalize(NormalizationForm.FormKD));
                var salt = new UTF8Encoding(false).GetBytes("electrum".Normalize(NormalizationForm.FormKD));
                var typehash = new HMACSHA512(salttype).ComputeHash(seed);
                var gen = NBitcoin.Crypto.Pbkdf2.ComputeDerivedKey(new HMACSHA512(seed), salt, 2048, 64);
                ekey = ExtKey.CreateFromSeed(gen);

                // The account choice must match InitializeKeys, or the stored public key
                // comparison fails.
                if (typehash[0] == 0x01)
                {
                    extKeyPathSegwit = null;
                    extKeyPathLegacy = "m/0'";
                }
                else
                {   
                    extKeyPathSegwit = "m/0'";
                    extKeyPathLegacy = null;
                }
            }
            else throw new ArgumentException("The provided seed phrase is not valid", nameof(Profile.SeedWords));

            UnlockInternal(ekey);
        }

        /// <summary>
        /// Exports the root extended private key as text, which QuickUnlock accepts later. It
        /// requires an unlocked wallet.
        /// </summary>
        public Task<string> GetQuickUnlockCode()
        {
            return Task.FromResult<string>(extKey.ToString(PktMainNet));
        }

        /// <summary>
        /// Skips seed decoding and the Argon2 cost by parsing the exported root key directly. The
        /// paths still have to be chosen from the stored seed words.
        /// </summary>
        public async Task QuickUnlock(string code, int timeout)
        {
            extKeyPathSegwit = "m/84'/0'/0'";
            extKeyPathLegacy = "m/44'/0'/0'";

            // Only the type byte is needed to choose the account paths; the key itself comes from
            // the code.
            if (Profile.SeedWords.Split(' ').Length == 12)
            {
                // Electrum v2.0 seed + passphrase

                var seed = new UTF8Encoding(false).GetBytes(Profile.SeedWords.Normalize(NormalizationForm.FormKD));
                var salttype = new UTF8Encoding(false).GetBytes("Seed version".Normalize(NormalizationForm.FormKD));
                var typehash = new HMACSHA512(salttype).ComputeHash(seed);

                if (typehash[0] == 0x01)
                {
                    extKeyPathSegwit = null;
                    extKeyPathLegacy = "m/0'";
                }
                else
                {
                    extKeyPathSegwit = "m/0'";
                    extKeyPathLegacy = null;
                }
            }
            // UnlockInternal rejects a code whose segwit account key differs from the stored one.
            UnlockInternal(ExtKey.Parse(code, PktMainNet));
        }

        public Task Lock()
        {
            // The private key is taken before the field is cleared so it can still be disposed
            // afterwards.
            var privkey = extKey?.PrivateKey;
            this.extKey = null;
            if (privkey != null) privkey.Dispose();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Accepts a WIF key or, failing that, a plain address. A plain address is stored without a
        /// key, as watch-only.
        /// </summary>
        public virtual Task ImportPrivateKey(string wif, bool legacy)
        {
            string address;
            Key privkey = null;
            try
            {
                // For a WIF key, the legacy flag decides whether a P2PKH or segwit address is
                // built.
                privkey = Key.Parse(wif, PktMainNet);
                address = privkey.PubKey.GetAddress(legacy ? ScriptPubKeyType.Legacy : ScriptPubKeyType.Segwit, PktMainNet).ToString();
            }
            catch (FormatException)
            {
                // ignore and assume it's a plain address
                address = BitcoinAddress.Create(wif, PktMainNet).ToString();
            }

            // A new address is saved with its key encrypted to the root public key. That step
            // needs an unlocked wallet whenever a private key was given.
            if (!addresses.Contains(address))
            {
                addresses.Add(address);
                if (Profile.Addresses == null) Profile.Addresses = new List<WalletProfileAddress>();
                byte[] encrypted = privkey == null ? null : extKey.GetPublicKey().Encrypt(privkey.ToBytes());
                Profile.Addresses.Add(new WalletProfileAddress { Address = address, EncryptedKey = encrypted });
                Profile.Save();
            }
            else if (privkey != null && GetPrivateKeyForAddress(address) == null)
            {
                // we already have the addres imported, but the key is missing from the profile
                var mem = Profile.Addresses.Find(x => x.Address == address);
                // The key is filled in only for entries that have neither a key nor a derivation
                // path, so derived addresses are left unchanged.
                if (mem != null && mem.EncryptedKey == null && string.IsNullOrEmpty(mem.Path))
                {
                    mem.EncryptedKey = extKey.GetPublicKey().Encrypt(privkey.ToBytes());
                    Profile.Save();
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns the first unused external address on the chosen account, or an empty string if
        /// that account has no key or the first 10000 indices are all known.
        /// </summary>
        public virtual async Task<string> GetNewAddress(bool legacy)
        {
            var xpub = legacy ? this.extPubKeyLegacy : this.extPubKeySegwit;
            if (xpub == null) return string.Empty;
            for (int i = 0; i < 10000; i++)
            {
                // The path is relative to the account key, for example "0/7".
                // GetPrivateKeyForAddress later prefixes the account path to it.
                string path = string.Format("{0}/{1}", 0, i);
                string address = xpub.Derive(new KeyPath(path)).PubKey
                    .GetAddress(legacy ? ScriptPubKeyType.Legacy : ScriptPubKeyType.Segwit, PktMainNet).ToString();
                if (!addresses.Contains(address))
                {
                    addresses.Add(address);
                    if (Profile.Addresses == null) Profile.Addresses = new List<WalletProfileAddress>();
                    Profile.Addresses.Add(new WalletProfileAddress
                    {
                        Address = address,
                        Path = path,
                        Type = legacy ? "legacy" : "segwit"
                    });
                    Profile.Save();
                    return address;
                }
            }
            return string.Empty;
        }

        public Task<string> GetWalletSeed()
        {
            return Task.FromResult<string>(Profile.SeedWords);
        }

        /// <summary>
        /// Resolves a signing key by stored encrypted key, then stored path, then a search over the
        /// first 10000 external keys. It returns null if none is found and requires extKey.
        /// </summary>
        protected ISecret GetPrivateKeyForAddress(string address)
        {
            var mem = Profile.Addresses?.Find(x => x.Address == address);
            if (mem != null)
            {
                if (mem.EncryptedKey != null)
                {
                    // Decryption uses the root private key, the counterpart of the root public key
                    // that ImportPrivateKey encrypted with.
                    byte[] key = extKey.PrivateKey.Decrypt(mem.EncryptedKey);
                    Key keyobj = new Key(key, fCompressedIn: true);
                    return keyobj.GetBitcoinSecret(PktMainNet);
                }
                else if (!string.IsNullOrEmpty(mem.Path))
                {
                    // Type "legacy" selects the legacy account; any other value selects segwit, as
                    // in the constructor.
                    return this.extKey.Derive(new KeyPath(mem.Type == "legacy" ? this.extKeyPathLegacy : this.extKeyPathSegwit)).Derive(new KeyPath(mem.Path));
                }
            }

            bool legacy = false;
            try
            {
                // Only a P2PKH script selects the legacy account. Other scripts, or an unparsable
                // address, fall back to segwit.
                legacy = BitcoinAddress.Create(address, PktMainNet).ScriptPubKey.IsScriptType(ScriptType.P2PKH);
            }
            catch (FormatException) { }

            // search for the private key

            ExtKey acc_key = this.extKey.Derive(new KeyPath(legacy ? this.extKeyPathLegacy : this.extKeyPathSegwit));
            // Each candidate's address is compared as a string, so a match requires the same
            // account type.
            for (int i = 0; i < 10000; i++)
            {
                var key = acc_key.Derive(new KeyPath(string.Format("{0}/{1}", 0, i)));
                if (key.PrivateKey.PubKey.GetAddress(legacy ? ScriptPubKeyType.Legacy : ScriptPubKeyType.Segwit, PktMainNet).ToString() != address)
                    continue;
                return key;
            }
            return null;
        }

        public async Task<string> GetPrivateKey(string address)
        {
            var key = GetPrivateKeyForAddress(address);
            if (key == null) return null;
            // A prefix records the script type the key belongs to, for example "p2wpkh:" followed
            // by the WIF. If the address cannot be parsed, no prefix is added.
            string output = key.PrivateKey.GetWif(PktMainNet).ToWif();
            try
            {
                var script = BitcoinAddress.Create(address, PktMainNet).ScriptPubKey;
                if (script.IsScriptType(ScriptType.P2WPKH))
                    output = "p2wpkh:" + output;
                else if (script.IsScriptType(ScriptType.P2PKH))
                    output = "p2pkh:" + output;
            }
            catch (FormatException) { }
            return output;
        }

        /// <summary>
        /// Returns a 32-byte SHA-256 value that depends only on the name and the m/44'/0'/0'
        /// private key, so the same seed and name always give the same bytes.
        /// </summary>
        public async Task<byte[]> GetSecretKey(string name)
        {
            var derivation_path = new KeyPath(string.Format("m/{0}'/{1}'/{2}'", 44, 0, 0));
            var acc_key = extKey.Derive(derivation_path);
            using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                sha.AppendData(Encoding.ASCII.GetBytes("GET_SECRET_1"));
                var name_bytes = Encoding.UTF8.GetBytes(name);
                // The 8-byte length prefix stops a name's bytes from running into the key bytes
                // that follow.
                sha.AppendData(BitConverter.GetBytes((ulong)name_bytes.Length));
                sha.AppendData(name_bytes);
                sha.AppendData(acc_key.PrivateKey.ToBytes());
                return sha.GetHashAndReset();
            }
        }

        public async Task<string> SendFrom(string to, decimal value, string[] from)
        {
            // With no sources given, every known address is used.
            if (from == null || from.Length == 0) from = addresses.ToArray<string>();
            BitcoinAddress changeAddress = null;
            var secrets = new HashSet<ISecret>();
            var sendAddresses = new Dictionary<string, BitcoinAddress>();
            // Addresses without a resolvable key are silently skipped and contribute no coins.
            foreach (var addr in from.Distinct())
            {
                var priv = GetPrivateKeyForAddress(addr);
                if (priv != null)
                {
                    // Change goes back to the first source whose key yields that exact address as
                    // segwit or as legacy. Otherwise no change address is set.
                    if (changeAddress == null)
                    {
                        changeAddress = priv.PrivateKey.PubKey.GetAddress(ScriptPubKeyType.Segwit, PktMainNet);
                        if (changeAddress.ToString() != addr) changeAddress = priv.PrivateKey.PubKey.GetAddress(ScriptPubKeyType.Legacy, PktMainNet);
                        if (changeAddress.ToString() != addr) changeAddress = null;
                    }
                    secrets.Add(priv);
                    sendAddresses.Add(addr, BitcoinAddress.Create(addr, PktMainNet));
                }
            }

            // The amount is rounded up to whole units. For example, 1.5 PKT gives 1610612736, and
            // sneeded becomes 1610712736.
            long samount = (long)Math.Ceiling(value * SatoshiPerPKT);
            long sneeded = samount + 100000; // add some buffer for fees and dust prevention

            List<Coin> coins = new List<Coin>();
            await GetSpendableCoins(sendAddresses.Values.ToArray(), coin =>
            {
                coins.Add(coin);
                // Once the list is over the cap, the smallest coin is removed after each addition,
                // so the largest amounts are kept.
                if (coins.Count > 1460) // 90% of max ops
                {
                    // keep the highest amounts in coin selection
                    coins.Remove(coins.Aggregate((Coin min, Coin next) => next.Amount < min.Amount ? next : min));
                }
                // A fixed amount stops once the total reaches sneeded. A zero amount (sweep) stops
                // only when the cap is full.
                return (samount != 0 && coins.Sum(x => x.Amount.Satoshi) >= sneeded) ||
                       (samount == 0 && coins.Count == 1460);
            });

            long totalcoinvalue = coins.Sum(x => x.Amount.Satoshi);

            // Only samount is checked here, without the buffer, so fee shortfalls are left to the
            // builder.
            if (samount != 0 && samount > totalcoinvalue)
                throw new InvalidOperationException(string.Format("Insufficient funds available, found only {0} in {1} unspent outputs",
                    PktWalletUtil.FormatPktAmount((decimal)totalcoinvalue / SatoshiPerPKT, false), coins.Count));

            TransactionBuilder txbuilder = PktMainNet.CreateTransactionBuilder();

            /* NOTE: Disable coin filtering policies */
            txbuilder.DustPrevention = false;
            txbuilder.FilterUneconomicalCoins = false;

            txbuilder.AddCoins(coins);
            txbuilder.AddKeys(secrets.ToArray());
            if (changeAddress != null) txbuilder.SetChange(changeAddress);
            // A positive value sends that exact amount. Otherwise everything left after fees goes
            // to the recipient.
            if (value > 0)
                txbuilder.Send(BitcoinAddress.Create(to, PktMainNet), new Money(value * SatoshiPerPKT, MoneyUnit.Satoshi));
            else txbuilder.SendAllRemaining(BitcoinAddress.Create(to, PktMainNet));
            // Fees are estimated at the standard minimum relay fee rate.
            txbuilder.SendEstimatedFees(txbuilder.StandardTransactionPolicy.MinRelayTxFee);


            // BuildTransaction(true) also signs with the added keys, and it runs off the calling
            // thread because it can be slow on many inputs.
            var txout = await Task.Run(() => txbuilder.BuildTransaction(true));
            TransactionPolicyError[] errors = new TransactionPolicyError[0];
            if (!await Task.Run(() => txbuilder.Verify(txout, out errors)))
                throw new InvalidOperationException("Transaction invalid: " + string.Join(", ", errors.Select(x => x.ToString())));

            // The transaction is broadcast only after it passes verification, and its hash is
            // returned as the id.
            await BroadcastTransaction(txout);

            return txout.GetHash().ToString();
        }

        /// <summary>
        /// Builds a transaction with one input and an OP_RETURN vote output from one address. The
        /// rest, minus fee, goes back to that address.
        /// </summary>
        public async Task<string> SetVote(string from, string votefor, bool iscandidate)
        {
            BitcoinAddress voteForAddress = string.IsNullOrEmpty(votefor) ? null : BitcoinAddress.Create(votefor, PktMainNet);

            var addressKey = GetPrivateKeyForAddress(from);
            if (addressKey == null) throw new InvalidOperationException("Could not get private key for sender address");
            // The sender must resolve to itself as segwit or legacy; otherwise no transaction is
            // built.
            BitcoinAddress changeAddress = addressKey.PrivateKey.PubKey.GetAddress(ScriptPubKeyType.Segwit, PktMainNet);
            if (changeAddress.ToString() != from) changeAddress = addressKey.PrivateKey.PubKey.GetAddress(ScriptPubKeyType.Legacy, PktMainNet);
            if (changeAddress.ToString() != from) changeAddress = null;
            if (changeAddress == null) throw new InvalidOperationException("Could not determine change address");

            Coin spendCoin = null;
            // Each offered coin replaces the previous one. The callback stops the scan once a coin
            // above 100000 units has been seen.
            await GetSpendableCoins(new BitcoinAddress[] { changeAddress }, coin => {
                spendCoin = coin;
                // keep iterating until a suffiently large coin is found to cover the fees
                // the proceeds are burned, but they must pay for the fee
                return coin.Amount.Satoshi > 100000;
            });

            if (spendCoin == null)
                throw new InvalidOperationException("No coins are available to cover the transaction fee.");

            // build re-stake OP_RETURN script
            byte[] votebytes = voteForAddress == null ? new byte[0] : voteForAddress.ScriptPubKey.ToBytes();
            // The payload is a candidate flag byte followed by the scriptPubKey of the voted-for
            // address, or only the flag when no vote target is given.
            byte[] votedata = new byte[1 + votebytes.Length];
            votedata[0] = (byte)(iscandidate ? 1 : 0);
            votebytes.CopyTo(votedata, 1);
            var vote_push_op = Op.GetPushOp(votedata);
            // For some one-byte payloads, minimal encoding would yield a number opcode. Forcing
            // opcode 0x01 keeps the flag as an explicit one-byte push.
            if (vote_push_op.Code == OpcodeType.OP_0 ||
               (vote_push_op.Code >= OpcodeType.OP_1 && vote_push_op.Code <= OpcodeType.OP_16) ||
               vote_push_op.Code == OpcodeType.OP_1NEGATE)
            {
                // direct push of one byte
                vote_push_op.Code = (OpcodeType)0x01;
            }
            var restake_script = new Script() + OpcodeType.OP_RETURN + vote_push_op;

            TransactionBuilder txbuilder = PktMainNet.CreateTransactionBuilder();

            /* NOTE: Disable coin filtering policies */
            txbuilder.DustPrevention = false;
            txbuilder.FilterUneconomicalCoins = false;

            txbuilder.AddCoin(spendCoin);
            txbuilder.AddKeys(addressKey);
            // The vote output carries zero value; SendAll then assigns the remaining coin value to
            // the sender.
            txbuilder.Send(restake_script, Money.Zero);
            txbuilder.SendAll(changeAddress);
            txbuilder.SendEstimatedFees(txbuilder.StandardTransactionPolicy.MinRelayTxFee);

            var txout = await Task.Run(() => txbuilder.BuildTransaction(true));
            TransactionPolicyError[] errors = new TransactionPolicyError[0];
            if (!await Task.Run(() => txbuilder.Verify(txout, out errors)))
                throw new InvalidOperationException("Transaction invalid: " + string.Join(", ", errors.Select(x => x.ToString())));

            await BroadcastTransaction(txout);

            return txout.GetHash().ToString();
        }

        /// <summary>
        /// Reads the embedded "height;hash" checkpoint list, which is assumed to be in ascending
        /// height order. Lines that are empty or start with ";" are skipped.
        /// </summary>
        protected internal virtual BlockPointer GetBlockCheckpoint(int target_height, bool forwards)
        {
            // Searching backward starts from the genesis block at height 0. Searching forward
            // starts from null, which is returned if no checkpoint reaches the target.
            BlockPointer chkptat = forwards ? null : new BlockPointer(0, PktMainNet.GenesisHash);
            using (Stream stream = typeof(SQLiteWalletDatabase).Assembly.GetManifestResourceStream(typeof(SQLiteWalletDatabase), "checkpoints.csv"))
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Length == 0 || line.StartsWith(";")) continue;
                        string[] fields = line.Split(';');
                        var chkpt = new BlockPointer(int.Parse(fields[0]), uint256.Parse(fields[1]));
                        // For checkpoints 1000, 2000 and 3000 with target 2500, a forward search
                        // returns 3000.
                        if (forwards)
                        {
                            if (chkpt.Height < target_height) continue;
                            return chkpt;
                        }
                        // In the same example, a backward search keeps 2000 and stops reading at
                        // 3000.
                        if (chkpt.Height <= target_height && chkpt.Height > chkptat.Height)
                            chkptat = chkpt;
                        if (chkpt.Height >= target_height) break;
                    }
                    return chkptat;
                }
            }
        }
    }
}
