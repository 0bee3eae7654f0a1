/*
 * Tests the Miner menu against one ChainServer that UiMinerFixture starts once for the class and
 * stops on dispose. Each test writes its own home with wallet profiles, plus a settings file when
 * auto-start is wanted, and starts a UiSession on it. It waits for the sync to reach the chain's
 * height and then works the miner settings dialog and the Start and Stop items. Results are read
 * from the printed status lines, from settings.json and the lock file, and for the
 * separate-process mode from /proc entries whose parent is the program.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ChainStandIn;
using NBitcoin;
using NBitcoin.Altcoins;
using SelnoTro.WalletBackend;
using Xunit;

namespace SelnoTro.Tests
{
    public class UiMinerFixture : IDisposable
    {
        /// <summary>
        /// The CA file lives in the run's temporary home; UiSession hands it to the program as
        /// SSL_CERT_FILE when given this chain.
        /// </summary>
        public readonly ChainServer Chain = new ChainServer { P2PPort = 0, ElectrumPort = 0, HttpPort = 0, MineInterval = 0, CaFile = Path.Combine(TestHome.Path, "ui-miner-ca.pem") };

        public UiMinerFixture()
        {
            Chain.Start();
        }

        public void Dispose()
        {
            Chain.Stop();
        }
    }

    /// <summary>
    /// The Miner menu of the Mac start, mining on the pool of the chain stand-in with the
    /// packetcrypt stand-ins beside the start.
    /// </summary>
    [Collection("ui")]
    public class UiMinerTests : IClassFixture<UiMinerFixture>
    {
        /// <summary>
        /// The fixture's chain, shared by every test here; tests read Height and PoolAccepted but
        /// never start or stop it.
        /// </summary>
        readonly ChainServer chain;

        public UiMinerTests(UiMinerFixture fixture)
        {
            chain = fixture.Chain;
        }

        /// <summary>
        /// A home with pktnativeauto profiles of new hex seeds as the program saves them, and
        /// mining settings if given (auto-start, paid to the first profile's first address).
        /// </summary>
        static string Home(bool autoStart, params string[] names)
        {
            // A fresh folder per call keeps tests from sharing profiles, settings or the miner
            // lock file.
            string home = Path.Combine(TestHome.Path, "ui-miner-" + Guid.NewGuid().ToString("N"));
            string folder = Path.Combine(home, ".local", "share", "SelnoTro");
            Directory.CreateDirectory(Path.Combine(folder, "profiles"));
            foreach (string name in names)
            {
                // A random 32-byte seed, stored as hex in SeedWords, gives each profile a wallet
                // of its own.
                byte[] seed = RandomNumberGenerator.GetBytes(32);
                var profile = new WalletProfile { Name = name, Type = "pktnativeauto", SeedWords = Convert.ToHexString(seed), DatabaseName = Guid.NewGuid().ToString("N") };
                // InitializeKeys runs on the profile and is waited on before the profile is
                // written.
                NativeWalletBase.InitializeKeys(profile, "").Wait();
                // The file is named after DatabaseName, not after the profile name.
                File.WriteAllText(Path.Combine(folder, "profiles", profile.DatabaseName + ".json"), JsonSerializer.Serialize(profile));
                // Only the first name gets a settings file, so auto-start pays that profile.
                if (autoStart && name == names[0])
                {
                    // Derives the first receive address on the BIP84 path m/84'/0'/0'/0/0 as
                    // native segwit on the PacketCrypt mainnet, from the same seed the profile
                    // holds.
                    var address = ExtKey.CreateFromSeed(seed).Derive(new KeyPath("m/84'/0'/0'/0/0")).GetPublicKey().GetAddress(ScriptPubKeyType.Segwit, PacketCrypt.Instance.Mainnet);
                    File.WriteAllText(Path.Combine(folder, "settings.json"), JsonSerializer.Serialize(new Settings { MiningAutoStart = true, MiningWalletAddress = address.ToString() }));
                }
            }
            return home;
        }

        /// <summary>
        /// Waits for the opened wallet, generates addresses and returns them in the grid's order.
        /// </summary>
        string[] Open(UiSession ui, int addresses)
        {
            // The sync label must show the chain's current height before any address is generated.
            ui.WaitFor("[tslSyncStatus] Label \"Up to date at " + chain.Height + "\"", 120, "show");
            for (int i = 0; i < addresses; i++)
                ui.Send("menu Addresses/Generate new address");
            ui.WaitFor("[lvwAddresses] GridView (" + addresses + " rows)", 60, "show");
            // The dump lines before [tabTransactions] hold the address rows; the first cell of
            // each 'row N: X |' is taken, so a[0] is the top row.
            return Regex.Matches(ui.WaitFor("[tabTransactions]"), @"row \d+: (\S+) \|").Select(m => m.Groups[1].Value).ToArray();
        }

        /// <summary>
        /// Run from a folder without walletannminer.exe, the settings offer the in-process modes
        /// only.
        /// </summary>
        [Fact]
        public void SettingsListAddressesByLabelModesAndThreadsAndApplyStoresThem()
        {
            // The home is also the working directory, so no walletannminer.exe lies beside the
            // program and the Separate process mode is absent.
            string home = Home(false, "One");
            using var ui = new UiSession(chain: chain, home: home, workingDirectory: home);
            var a = Open(ui, 2);
            // Labels the top address 'Pool', so the address list shows it by its label while the
            // second shows its own address as text.
            ui.Do("== Window: Set label address ==", "select lvwAddresses 0", "menu lvwAddresses/Set label");
            ui.Do("== Closed: Set label address ==", "set txtInput Pool", "click btnConfirm");
            ui.Do("== Window: Miner settings ==", "menu Miner/Settings");
            string dialog = ui.WaitFor("== End ==");
            Assert.Contains("\"Pool\" key=" + a[0], dialog);
            Assert.Contains("\"" + a[1] + "\" key=" + a[1], dialog);
            Assert.Contains("item 1: \"Enable JIT (best performance)\" key=1", dialog);
            Assert.DoesNotContain("Separate process", dialog);

            // A thread count of 999 is over the limit: the stepper shows twice the processor
            // count, for example 8 on 4 cores. Mode 1 is the JIT item.
            ui.Send("set cmbWalletAddress " + a[0], "set cmbMinerMode 1", "set nudThreads 999", "set chkAutoStart true", "show");
            Assert.Contains("[nudThreads] NumericStepper " + Environment.ProcessorCount * 2, ui.WaitFor("== End =="));
            ui.Do("== Closed: Miner settings ==", "click Apply");
            // Apply writes settings.json in the home; the tuple compares the four stored fields at
            // once.
            var stored = JsonSerializer.Deserialize<Settings>(File.ReadAllText(Path.Combine(home, ".local", "share", "SelnoTro", "settings.json")));
            Assert.Equal((a[0], 1, Environment.ProcessorCount * 2, true), (stored.MiningWalletAddress, stored.MinerMode, stored.MiningThreads, stored.MiningAutoStart));
        }

        [Fact]
        public void StartWithoutAddressOpensSettingsThenMinesUploadsRestartsOnChangeAndStops()
        {
            using var ui = new UiSession(chain: chain, home: Home(false, "One"));
            var a = Open(ui, 2);
            // With no payout address set, Start opens the settings dialog instead of mining.
            ui.Do("== Window: Miner settings ==", "menu Miner/Start");
            ui.Do("== Closed: Miner settings ==", "set cmbWalletAddress " + a[0], "click Apply");
            ui.WaitFor("Start mining at");
            ui.WaitFor("Announcement batch accepted", 60);
            // upload stats come every 10th tick (20 s); the first may come before the upload
            string status;
            // Polls for up to 120 s for a status line with a non-zero upload rate, since a 0 kB/s
            // line can come before the first upload is counted.
            var until = DateTime.UtcNow.AddSeconds(120);
            // Each WaitFor sends 'show' every second; the last line of its result is the mining
            // label, ending at the match.
            do
                status = ui.WaitFor(" kB/s accepted\"", 120, "show").Split('\n').Last();
            while (status.Contains(" 0 kB/s") && DateTime.UtcNow < until);
            // The label must name the chain's height and a non-zero accepted upload rate.
            Assert.Matches("Mining block " + chain.Height + @" @ \d+: \d+ Ke/s, [1-9]\d* kB/s accepted", status);

            ui.Do("== Window: Miner settings ==", "menu Miner/Settings");
            // Changing the address and threads while mining restarts it, so a second 'Start mining
            // at' must follow.
            ui.Do("== Closed: Miner settings ==", "set cmbWalletAddress " + a[1], "set nudThreads 1", "click Apply");
            ui.WaitFor("Start mining at");
            // The condition is that the pool has accepted work for the second address, which shows
            // that the restart took the new address.
            ChainFixture.Until(() => Task.FromResult(chain.PoolAccepted.GetValueOrDefault(a[1]) > 0), 600).Wait();
            ui.Send("menu Miner/Stop");
            ui.WaitFor("[tslMining] Label \"Not mining\"", 30, "show");
            // After Stop the menu offers Start again.
            ui.WaitFor("menu: Miner/Start");
        }

        /// <summary>
        /// Two programs on the same home and settings: the first takes the lock file when its
        /// 10 seconds are up, the second finds it taken and does not mine.
        /// </summary>
        [Fact]
        public void AutoStartAfterItsDelayIsTakenByOneRunningWalletOnly()
        {
            // Both programs share this home and its settings.json, with auto-start on and payouts
            // to profile One.
            string home = Home(true, "One", "Two");
            using var first = new UiSession(chain: chain, home: home);
            first.Do("== Closed: Profile manager ==", "select lvwProfiles 0", "click btnLoadWallet");
            // Nothing may start before the 10-second notice; the next wait then sees the start.
            Assert.DoesNotContain("Start mining at", first.WaitFor("Starting miner in 10 seconds", 60, "show"));
            first.WaitFor("Start mining at", 60);
            // The first program leaves minerstartup.lock in the data folder once it mines.
            Assert.True(File.Exists(Path.Combine(home, ".local", "share", "SelnoTro", "minerstartup.lock")));

            using var second = new UiSession(chain: chain, home: home);
            // The second program loads the other profile and runs the same countdown.
            second.Do("== Closed: Profile manager ==", "select lvwProfiles 1", "click btnLoadWallet");
            string after = second.WaitFor("Starting miner in 10 seconds", 60, "show");
            // It reaches 'Not mining' with no start in between, because the lock is held by the
            // first program.
            after += second.WaitFor("[tslMining] Label \"Not mining\"", 60, "show");
            Assert.DoesNotContain("Start mining at", after);
            // The first program is still mining afterwards.
            Assert.Contains("[tslMining] Label \"Mining block", first.Do("== End ==", "show"));
        }

        /// <summary>
        /// Tells whether a live child of the given process id has walletannminer.exe in its command
        /// line, by scanning /proc (Linux only).
        /// </summary>
        static bool MinerProcess(int parent)
        {
            // Only folder names that start with a digit are processes.
            return Directory.GetDirectories("/proc").Where(d => char.IsDigit(Path.GetFileName(d)[0])).Any(d =>
            {
                try
                {
                    string stat = File.ReadAllText(Path.Combine(d, "stat"));
                    // The command name in stat sits in parentheses and may hold spaces, so
                    // splitting starts two characters after the last ')'. For example '42 (a b) S
                    // 17 ...' gives 'S 17 ...', whose field 1, 17, is the parent id.
                    return stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1] == parent.ToString() &&
                        File.ReadAllText(Path.Combine(d, "cmdline")).Contains("walletannminer.exe");
                }
                catch (IOException) // the process has ended
                {
                    // A process that ends between the listing and the read counts as no match.
                    return false;
                }
            });
        }

        [Fact]
        public void SeparateProcessModeMinesThroughWalletannminer()
        {
            using var ui = new UiSession(chain: chain, home: Home(false, "One"));
            var a = Open(ui, 1);
            ui.Do("== Window: Miner settings ==", "menu Miner/Settings");
            // With the default working directory, the program's own folder, the third mode is
            // offered.
            Assert.Contains("item 2: \"Separate process\" key=2", ui.WaitFor("== End =="));
            ui.Do("== Closed: Miner settings ==", "set cmbWalletAddress " + a[0], "set cmbMinerMode 2", "click Apply");
            ui.Send("menu Miner/Start");
            ui.WaitFor("Start mining at");
            // The miner must run as a direct child of the UI process.
            Assert.True(MinerProcess(ui.Id));
            // The text after the accept message must report a non-zero accepted count;
            // WaitFor("\n") adds the rest of that line.
            Assert.Matches("\"accepted\":[1-9]", ui.WaitFor("Announcement batch accepted", 60) + ui.WaitFor("\n"));
            ui.Send("menu Miner/Stop");
            // Gives the child up to 10 s (100 waits of 100 ms) to end after Stop.
            for (int i = 0; i < 100 && MinerProcess(ui.Id); i++)
                Thread.Sleep(100);
            Assert.False(MinerProcess(ui.Id));
        }
    }
}
