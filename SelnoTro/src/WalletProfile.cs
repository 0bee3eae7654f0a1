/*
 * Describes one wallet profile, stored as a JSON file in the profiles folder, and maps its Type
 * string to the backend that serves it. Initialize makes a profile's keys, or has the pktwallet
 * program create the wallet, and Save stores the profile. Lock claims the profile by opening its
 * .lock file without sharing. Open builds and starts the backend and records the profile as
 * Settings.CurrentProfile. ProfilePath is not serialized: Load and Save set it, and a null value
 * marks a profile that was never saved.
 */
using SelnoTro.WalletBackend;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace SelnoTro
{
    /// <summary>
    /// A wallet profile: the backend type, its server and the wallet's keys and addresses, kept
    /// as a JSON file in the profiles folder. A running wallet holds the profile's lock file.
    /// </summary>
    public class WalletProfile
    {
        bool isDefault;
        FileStream lockStream;

        public string Name { get; set; }
        public string Type { get; set; }
        public string SeedWords { get; set; }
        public string DatabaseName { get; set; }
        public string PublicKey { get; set; }
        public string PublicKeyLegacy { get; set; }
        public List<WalletProfileAddress> Addresses { get; set; }
        public string URL { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool ValidateCertificate { get; set; } = true;

        /// <summary>
        /// Written to the profile's file at once when the profile is saved already.
        /// </summary>
        public bool IsDefault
        {
            get => isDefault;
            // ProfilePath is still null during deserialization, because Load sets it only
            // afterwards, so loading a profile does not rewrite its file. On a saved profile, each
            // change is written right away.
            set
            {
                isDefault = value;
                if (ProfilePath != null)
                    Save();
            }
        }

        [JsonIgnore]
        public string ProfilePath { get; private set; }

        internal static WalletProfile Load(string path)
        {
            try
            {
                var profile = JsonSerializer.Deserialize<WalletProfile>(File.ReadAllText(path));
                // The serializer ignores ProfilePath, so it is filled in here from the path that
                // was read.
                profile.ProfilePath = path;
                return profile;
            }
            catch (Exception e) when (e is IOException || e is JsonException)
            {
                // A missing or unreadable file, or bad JSON, gives null, and GetProfiles drops
                // such entries.
                return null;
            }
        }

        /// <summary>
        /// Saves a new profile under the file that name picks (its database name, else a new
        /// one); a saved profile keeps its file.
        /// </summary>
        public void Save(string name = null)
        {
            if (ProfilePath == null)
            {
                Directory.CreateDirectory(Settings.ProfilesPath);
                // The file name comes from name, then DatabaseName, then a new GUID in "N" form
                // (32 hex digits without hyphens). For example, "main" gives profiles/main.json.
                // Once set, the path stays, so later saves overwrite that file even if
                // DatabaseName changes.
                ProfilePath = Path.Combine(Settings.ProfilesPath, (name ?? DatabaseName ?? Guid.NewGuid().ToString("N")) + ".json");
            }
            File.WriteAllText(ProfilePath, JsonSerializer.Serialize(this));
        }

        /// <summary>
        /// Takes the profile's exclusive lock; IOException when it is in use.
        /// </summary>
        public WalletProfile Lock()
        {
            if (ProfilePath == null)
                Save();
            if (lockStream != null)
                throw new IOException("The profile is in use.");
            // With FileShare.None, a second open of this lock file fails with IOException, whether
            // it comes from another process or from another profile object loaded from the same
            // file. This keeps a profile to one running wallet. The lock file stays on disk after
            // Unlock.
            lockStream = new FileStream(ProfilePath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return this;
        }

        public void Unlock()
        {
            lockStream?.Dispose();
            lockStream = null;
        }

        internal string DatabasePath => Path.Combine(Settings.FolderPath, DatabaseName + ".sqlite");

        /// <summary>
        /// Lazily yields the profile file, then the lock file, SQLite database and pktwallet wallet
        /// file when each exists. The pktwallet file is checked only for that Type.
        /// </summary>
        public IEnumerable<string> GetFilesToDelete()
        {
            yield return ProfilePath;
            if (File.Exists(ProfilePath + ".lock"))
                yield return ProfilePath + ".lock";
            if (!string.IsNullOrEmpty(DatabaseName) && File.Exists(DatabasePath))
                yield return DatabasePath;
            if (Type == "pktwallet" && File.Exists(PktWalletBackend.GetDatabasePath(DatabaseName)))
                yield return PktWalletBackend.GetDatabasePath(DatabaseName);
        }

        /// <summary>
        /// Creates and starts the backend of the profile's type; null when it cannot be opened.
        /// </summary>
        public async Task<IWalletBackend> Open()
        {
            IWalletBackend backend = null;
            try
            {
                switch (Type)
                {
                    case "pktexplorer":
                        backend = new ExplorerBackend(this);
                        break;
                    case "pktelectrum":
                        var electrum = new ElectrumLightBackend(this);
                        backend = electrum;
                        await electrum.Connect();
                        break;
                    case "pktnative":
                    case "pktnativeelectrum":
                    case "pktnativeauto":
                        backend = new LocalDatabaseWalletBackendBase(this);
                        break;
                    case "pktwallet":
                        var pktwallet = new PktWalletBackend();
                        backend = pktwallet;
                        // A false Start becomes an exception, so the catch below disposes the
                        // half-started backend.
                        if (!await pktwallet.Start(DatabaseName, URL))
                            throw new IOException("pktwallet could not open the wallet.");
                        break;
                    case "pktwalletrpc":
                        // Talks over HTTP to a pktwallet that is already running, so nothing is
                        // started or checked here.
                        backend = new PktWalletBackend { RPCClient = new JsonRpcHttpClient(URL, Username, Password, ValidateCertificate) };
                        break;
                }
                // Reached only when no step threw, so a failed open leaves CurrentProfile as it
                // was.
                Settings.CurrentProfile = this;
                return backend;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Could not open the wallet: " + e.Message);
                backend?.Dispose();
                return null;
            }
        }

        /// <summary>
        /// Makes the keys of a new profile; false when it cannot.
        /// </summary>
        public async Task<bool> Initialize(string passphrase)
        {
            try
            {
                switch (Type)
                {
                    case "pktexplorer":
                    case "pktelectrum":
                    case "pktnative":
                    case "pktnativeelectrum":
                    case "pktnativeauto":
                        await NativeWalletBase.InitializeKeys(this, passphrase);
                        break;
                    case "pktwallet":
                        // An empty seed asks the program for a new wallet. The words it prints
                        // replace SeedWords, but the profile is not saved here.
                        string seed = await PktWalletBackend.Create(DatabaseName, passphrase, SeedWords ?? "");
                        if (seed == null)
                            return false;
                        SeedWords = seed;
                        break;
                }
                return true;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Could not create the wallet: " + e.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// One address entry of a profile, serialized with it. This class only carries EncryptedKey and
    /// does no encryption itself.
    /// </summary>
    public class WalletProfileAddress
    {
        public string Address { get; set; }
        public string Path { get; set; }
        public string Type { get; set; }
        public byte[] EncryptedKey { get; set; }
    }
}
