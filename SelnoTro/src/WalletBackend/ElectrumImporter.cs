/*
 * Reads Electrum wallet exports and turns them into address, private key and label triples for
 * this network's native segwit addresses. Instance use takes a set order: `LoadFile` parses the
 * JSON, `CheckImportable` checks the wallet format and stores the seed and extended keys,
 * `DecodeKeys` decrypts them with the password and checks them, and `GetAddressKeys` derives the
 * receiving and change keys. `GetAddressKeysFromDump` also accepts delimited text dumps and JSON
 * maps from address to key. For a wallet file it drives a fresh importer through these same steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NBitcoin;
using NBitcoin.Altcoins;
using NBitcoin.Crypto;

namespace SelnoTro.WalletBackend
{
    /// https://github.com/spesmilo/electrum/blob/426b064c6d6681ff4fccb5d9c49fa9950a6e9d36/electrum/wallet.py
    public class ElectrumImporter
    {
        private JsonElement rootElement;
        private string seed;
        private string xprv;
        private string xpub;

        /// <summary>
        /// The input is Base64 holding a 16-byte IV followed by the AES-CBC ciphertext. The key is
        /// the 32-byte double SHA-256 of the UTF-8 password, and a null password counts as empty.
        /// </summary>
        private static string DecryptWithPassword(string input, string password)
        {
            byte[] decoded = Convert.FromBase64String(input);

            var key = Hashes.DoubleSHA256(Encoding.UTF8.GetBytes(password ?? string.Empty)).ToBytes(true);

            byte[] iv = new byte[16];
            Array.Copy(decoded, 0, iv, 0, 16);
            byte[] encrypted = new byte[decoded.Length - 16];
            Array.Copy(decoded, 16, encrypted, 0, encrypted.Length);
            using (var cipher = Aes.Create())
            {
                cipher.Mode = CipherMode.CBC;
                cipher.Padding = PaddingMode.PKCS7;
                using (var decryptor = cipher.CreateDecryptor(key, iv))
                {
                    encrypted = decryptor.TransformFinalBlock(encrypted, 0, encrypted.Length);
                }
            }
            return Encoding.UTF8.GetString(encrypted);
        }

        public bool IsEncryptedFile { get; private set; }
        public bool IsEncryptedKey { get; private set; }
        public string Seed { get; private set; }

        public ExtKey ExtKey { get; private set; }
        public ExtPubKey ExtPubKey { get; private set; }

        static Network Network = PacketCrypt.Instance.Mainnet;

        /// <summary>
        /// A file that starts with the four-byte encrypted-file marker only sets `IsEncryptedFile`
        /// and is not parsed, so `rootElement` stays default.
        /// </summary>
        public void LoadFile(string path)
        {
            rootElement = default;
            IsEncryptedFile = false;
            IsEncryptedKey = false;
            Seed = null;
            using (var file = File.OpenRead(path))
            {
                var magic = file.ReadBytes(4);
                if(magic[0] == 0x51 && magic[1] == 0x6b && magic[2] == 0x6c && magic[3] == 0x46)
                {
                    IsEncryptedFile = true;
                    return;
                }
                file.Seek(0, SeekOrigin.Begin);
                var doc = JsonDocument.Parse(file);
                rootElement = doc.RootElement;
            }
        }

        /// <summary>
        /// Accepts only a standard BIP32 segwit keystore with derivation `m/0'` and seed version
        /// 41. Apart from `wallet_type`, a missing property throws `KeyNotFoundException` instead
        /// of returning false.
        /// </summary>
        public bool CheckImportable()
        {
            if (!rootElement.TryGetProperty("wallet_type", out var wallettype) || wallettype.GetString() != "standard")
                return false;
            if (rootElement.GetProperty("seed_type").GetString() != "segwit")
                return false;
            if (rootElement.GetProperty("seed_version").GetInt32() != 41)
                return false;
            var keystore = rootElement.GetProperty("keystore");
            if (keystore.GetProperty("type").GetString() != "bip32")
                return false;
            if (keystore.GetProperty("derivation").GetString() != "m/0'")
                return false;
            if (keystore.GetProperty("seed_type").GetString() != "segwit")
                return false;
            seed = keystore.GetProperty("seed").GetString();
            xprv = keystore.GetProperty("xprv").GetString();
            xpub = keystore.GetProperty("xpub").GetString();
            // Encrypted keystores are accepted only with hash version 1. Decryption waits for a
            // password in `DecodeKeys`.
            if (rootElement.GetProperty("use_encryption").GetBoolean())
            {
                if (keystore.GetProperty("pw_hash_version").GetInt32() != 1)
                    return false;
                IsEncryptedKey = true;
            }

            ExtPubKey = ExtPubKey.Parse(xpub, Network);

            return true;
        }

        /// <summary>
        /// Throws `InvalidDataException` when the private key's public half differs from the stored
        /// xpub, for example after decrypting with a wrong password. Clearing `IsEncryptedKey`
        /// keeps a second call from decrypting values that are already plain text.
        /// </summary>
        public void DecodeKeys(string password)
        {
            if(IsEncryptedKey)
            {
                seed = DecryptWithPassword(seed, password);
                xprv = DecryptWithPassword(xprv, password);
            }

            ExtKey = ExtKey.Parse(xprv, Network);
            // Validate:
            if (ExtKey.Neuter() != ExtPubKey)
                throw new InvalidDataException();

            IsEncryptedKey = false;
            Seed = seed;
        }

        /// <summary>
        /// Receiving keys come from child 0 and change keys from child 1 of the account key. The
        /// sequence is lazy, so `DecodeKeys` must have set `ExtKey` before enumeration.
        /// </summary>
        public IEnumerable<Tuple<string, Key, string?>> GetAddressKeys()
        {
            var addresses = rootElement.GetProperty("addresses");
            var labels = rootElement.GetProperty("labels");
            foreach (var item in ImportAddresses(ExtKey.Derive(0), addresses.GetProperty("receiving").EnumerateArray(), labels))
                yield return item;
            foreach (var item in ImportAddresses(ExtKey.Derive(1), addresses.GetProperty("change").EnumerateArray(), labels))
                yield return item;
        }

        private static IEnumerable<Tuple<string, Key, string?>> ImportAddresses(ExtKey extKey, IEnumerable<JsonElement> addresses, JsonElement labels)
        {
            int index = 0;
            foreach (var addr in addresses)
            {
                // The index advances for every listed address, including skipped ones, so each
                // address is checked against the key at its own position.
                var extended = extKey.Derive(index++, false);
                var calculated = extended.GetPublicKey().GetAddress(ScriptPubKeyType.Segwit, Network);
                var imported = addr.GetString();
                // Listed addresses that do not match the derived segwit address are dropped
                // silently.
                if (imported != calculated.ToString())
                    continue;
                yield return new Tuple<string, Key, string?>(addr.GetString(), extended.PrivateKey, labels.TryGetProperty(imported, out var label) ? label.ToString() : null);
            }
        }

        /// <summary>
        /// Lazy iterator: the file opens only when enumeration starts. The first line decides the
        /// format. A line not starting with `{` that contains a tab, semicolon or comma, checked in
        /// that order, is read as delimited text. Any other file is read as JSON.
        /// </summary>
        public static IEnumerable<Tuple<string, Key, string?>> GetAddressKeysFromDump(string path)
        {
            // Electrum textual file
            using (var file = File.OpenRead(path))
            {
                // `leaveOpen` is true so the file can still be rewound for the JSON path after the
                // reader is disposed.
                using (var reader = new StreamReader(file, Encoding.UTF8, false, 80, true))
                {
                    var line = reader.ReadLine();
                    if (line == null)
                        yield break;
                    char separator = '\0';
                    if (!line.StartsWith("{")) // Not an electrum json file
                    {
                        if (line.Contains("\t"))
                            separator = '\t';
                        else if (line.Contains(";"))
                            separator = ';';
                        else if (line.Contains(","))
                            separator = ',';
                    }

                    if (separator != '\0')
                    {

                        while (line != null)
                        {
                            var parts = line.Split(separator);
                            if (parts.Length >= 2)
                            {
                                parts[0] = parts[0].Trim();
                                parts[1] = parts[1].Trim();
                                // Skips a header row in which either column has its header name.
                                // Only addresses with the `pkt1` prefix and a key that parses are
                                // yielded.
                                if (parts[0] != "address" && parts[1] != "private_key")
                                {
                                    if (parts[0].StartsWith("pkt1"))
                                    {
                                        var key = TryParseKey(parts[1]);
                                        if (key != null)
                                        {
                                            yield return new Tuple<string, Key, string?>(parts[0], key, null);
                                        }
                                    }
                                }
                            }
                            line = reader.ReadLine();
                        }
                        yield break;
                    }
                }
                file.Seek(0, SeekOrigin.Begin);

                var magic = file.ReadBytes(4);
                // An encrypted wallet file yields nothing.
                if (magic[0] == 0x51 && magic[1] == 0x6b && magic[2] == 0x6c && magic[3] == 0x46)
                    yield break;
                file.Seek(0, SeekOrigin.Begin);
                var doc = JsonDocument.Parse(file);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                    yield break;

                // Electrum wallet file
                if(root.TryGetProperty("wallet_type", out var obj))
                {
                    var importer = new ElectrumImporter();
                    importer.rootElement = root;
                    if (!importer.CheckImportable())
                        yield break;
                    // Keys that need a password yield nothing, because this path has none.
                    if (importer.IsEncryptedKey)
                        yield break;
                    importer.DecodeKeys(null);
                    foreach (var item in importer.GetAddressKeys())
                        yield return item;
                }

                // Also runs for wallet files. Any top-level string property whose name has the
                // `pkt1` prefix is treated as an address mapped to a key.
                foreach (var element in root.EnumerateObject())
                {
                    if (!element.Name.StartsWith("pkt1"))
                        continue;
                    if (element.Value.ValueKind == JsonValueKind.String && TryParseKey(element.Value.GetString()) is Key key)
                    {
                        yield return new Tuple<string, Key, string?>(element.Name, key, null);
                    }
                }
            }
        }

        /// <summary>
        /// Removes an optional `p2wpkh:` prefix, then parses a WIF key for this network. A format
        /// error gives null, and any other exception still propagates.
        /// </summary>
        private static Key TryParseKey(string key)
        {
            if (key.StartsWith("p2wpkh:"))
                key = key.Substring(7);
            try
            {
                return Key.Parse(key, Network);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// Same entries as `GetAddressKeysFromDump`, with each key written in WIF for this network.
        /// </summary>
        public static IEnumerable<Tuple<string, string, string?>> GetAddressWifKeysFromDump(string path)
        {
            return GetAddressKeysFromDump(path).Select(x => new Tuple<string, string, string?>(x.Item1, x.Item2.ToString(Network), x.Item3));
        }
    }
}
