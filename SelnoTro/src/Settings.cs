/*
 * Keeps the app-wide settings as one JSON object, loaded lazily the first time Default is read and
 * written back whole by Save. Profiles are not part of that object: GetProfiles reads them from
 * separate files through WalletProfile.Load. Label edits and other property changes stay in memory
 * until Save runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelnoTro
{
    /// <summary>
    /// The wallet's settings, kept as JSON in settings.json of the settings folder; the profiles
    /// are files of their own in its profiles folder.
    /// </summary>
    public class Settings
    {
        static Settings defaultSettings;

        /// <summary>
        /// Loaded once and cached, so later reads return the same object even if the file changes
        /// on disk.
        /// </summary>
        public static Settings Default => defaultSettings ??= Load();

        /// <summary>
        /// The profile held by the open wallet.
        /// </summary>
        public static WalletProfile CurrentProfile { get; set; }

        internal static string FolderPath => Path.Combine(GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelnoTro");

        internal static string ProfilesPath => Path.Combine(FolderPath, "profiles");

        static string SettingsFile => Path.Combine(FolderPath, "settings.json");

        public bool MiningAutoStart { get; set; }

        public string MiningWalletAddress { get; set; }

        /// <summary>
        /// The initializer runs before deserialization, so a file without this property keeps the
        /// processor count.
        /// </summary>
        public int MiningThreads { get; set; } = Environment.ProcessorCount;

        public int MinerMode { get; set; }

        public Dictionary<string, string> AddressLabels { get; set; } = new Dictionary<string, string>();

        public static string GetFolderPath(Environment.SpecialFolder folder)
        {
            return Environment.GetFolderPath(folder, Environment.SpecialFolderOption.Create);
        }

        static Settings Load()
        {
            if (!File.Exists(SettingsFile))
                return new Settings();
            // A missing file, or one holding JSON null, gives defaults. Malformed JSON throws
            // JsonException from Deserialize.
            return JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsFile)) ?? new Settings();
        }

        public void Save()
        {
            Directory.CreateDirectory(FolderPath);
            File.WriteAllText(SettingsFile, JsonSerializer.Serialize(this));
        }

        public WalletProfile[] GetProfiles()
        {
            if (!Directory.Exists(ProfilesPath))
                return new WalletProfile[0];
            // Files are sorted by path. A profile whose file fails to read or parse is left out
            // instead of failing the whole list.
            return Directory.GetFiles(ProfilesPath, "*.json").OrderBy(x => x)
                .Select(WalletProfile.Load).Where(x => x != null).ToArray();
        }

        public string GetWalletAddressLabel(string address)
        {
            // A null address, an unknown address and an empty label all give null, so callers test
            // one case.
            if (address == null || !AddressLabels.TryGetValue(address, out string label) || string.IsNullOrEmpty(label))
                return null;
            return label;
        }

        public void SetWalletAddressLabel(string address, string label)
        {
            AddressLabels[address] = label;
        }
    }
}
