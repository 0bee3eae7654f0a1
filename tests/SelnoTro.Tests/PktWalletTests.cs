/*
 * Runs the pktwallet backends, UITasks and WalletProfile against a local pktwallet program, which
 * this class also drives directly from the command line. Each test gets a fresh XDG_DATA_HOME, so
 * settings and wallets from earlier tests are absent. Dispose restores the variable, and the
 * collection runs its tests one at a time because the variable is process-wide. MakeFundedWallet
 * creates and funds a wallet through the program's --give and --mine options, and StartServer runs
 * it as an HTTP server for the RPC profile type. Context answers UITasks' prompts without a user,
 * records the errors shown and unlocks with pw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NBitcoin;
using NBitcoin.Altcoins;
using SelnoTro;
using SelnoTro.UISupport;
using SelnoTro.WalletBackend;
using Xunit;

namespace SelnoTro.Tests
{
    /// <summary>
    /// These tests give the settings folder a fresh place each, which is process-wide, so they
    /// run alone.
    /// </summary>
    [CollectionDefinition("pktwallet", DisableParallelization = true)]
    public class PktWalletCollection
    {
    }

    /// <summary>
    /// The pktwallet backends on the pktwallet stand-in that the build puts beside the tests.
    /// </summary>
    [Collection("pktwallet")]
    public class PktWalletTests : IDisposable
    {
        static readonly Network Net = PacketCrypt.Instance.Mainnet;
        /// <summary>
        /// A valid 15-word phrase that every restored wallet here uses, so seeds and derived
        /// addresses can be compared across tests.
        /// </summary>
        const string Seed = "whisper morning grain eager execute outdoor same salute fit nose bottom wage library february abstract";
        /// <summary>
        /// Read when the instance is built, before the constructor body replaces the variable, so
        /// Dispose puts back the outer value, null included.
        /// </summary>
        readonly string savedDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public PktWalletTests()
        {
            // xUnit builds a new instance for each test, so every test starts in an empty folder
            // of its own under TestHome.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(TestHome.Path, "pktwallet-" + Guid.NewGuid().ToString("N")));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", savedDataHome);
        }

        /// <summary>
        /// Context serves both as the UI context and as the progress indicator:
        /// ShowProgressIndicator returns the same object, confirmations are answered no, and no
        /// profile is ever chosen. CreateNewWallet calls OnCreateNewWallet, which a test must set
        /// before any path that asks to create a wallet.
        /// </summary>
        class Context : IUIContext, IProgressIndicator
        {
            public List<string> Errors = new List<string>();
            public Func<Task<Tuple<bool, WalletProfile>>> OnCreateNewWallet;

            public bool IsSystemStartup => false;
            public bool Cancelable { get; set; }
            public string Text { get; set; }
            public CancellationToken CancellationToken => CancellationToken.None;

            public Task<WalletProfile> SelectProfileToLoad() => Task.FromResult<WalletProfile>(null);
            public Task<Tuple<bool, WalletProfile>> CreateNewWallet() => OnCreateNewWallet();
            public Task<IProgressIndicator> ShowProgressIndicator(string message) => Task.FromResult<IProgressIndicator>(this);
            public Task<bool> ShowConfirmMessage(string message) => Task.FromResult(false);
            public ValueTask DisposeAsync() => ValueTask.CompletedTask;

            public Task ShowErrorMessage(string message)
            {
                Errors.Add(message);
                return Task.CompletedTask;
            }

            /// <summary>
            /// Unlocks with the passphrase all wallets here are created with, for 30 seconds. The
            /// returned Unlocked locks the wallet again when disposed, so a UITasks operation
            /// leaves it locked.
            /// </summary>
            public async Task<IWalletUnlock> UnlockWallet(IWalletBackend wallet)
            {
                await wallet.Unlock("pw", 30);
                return new Unlocked { Wallet = wallet };
            }
        }

        class Unlocked : IWalletUnlock
        {
            public IWalletBackend Wallet;
            public Task<bool> Renew() => Task.FromResult(true);
            public async ValueTask DisposeAsync() => await Wallet.Lock();
        }

        /// <summary>
        /// Builds a pktwallet command line whose --datadir is the folder two levels above the
        /// default database path; a wallet name becomes a leading --wallet pair. For example,
        /// ("ops", "--mine", "100") gives --datadir &lt;dir&gt; --wallet ops --mine 100. Output is
        /// redirected so StartServer can read the ready line.
        /// </summary>
        static ProcessStartInfo Pktwallet(string wallet, params string[] args)
        {
            var info = new ProcessStartInfo(PktWalletBackend.ExecutablePath) { RedirectStandardInput = true, RedirectStandardOutput = true };
            info.ArgumentList.Add("--datadir");
            info.ArgumentList.Add(Path.GetDirectoryName(Path.GetDirectoryName(PktWalletBackend.GetDatabasePath(null))));
            foreach (var arg in (wallet == null ? args : args.Prepend(wallet).Prepend("--wallet")))
                info.ArgumentList.Add(arg);
            return info;
        }

        /// <summary>
        /// Restores Seed as the wallet, takes its first segwit and legacy addresses through the
        /// backend and has the stand-in give them 10 + 2 and 5 PKT, 100 blocks deep.
        /// </summary>
        static async Task<string[]> MakeFundedWallet(string name)
        {
            // Create returns the seed it used, which must be the restored Seed.
            Assert.Equal(Seed, await PktWalletBackend.Create(name, "pw", Seed));
            var addresses = new string[2];
            // The backend is disposed before the funding process runs, because a second program
            // cannot open a wallet in use.
            using (var backend = new PktWalletBackend())
            {
                Assert.True(await backend.Start(name, null));
                addresses[0] = await backend.GetNewAddress(false);
                addresses[1] = await backend.GetNewAddress(true);
            }
            // The two gives to the segwit address make two outputs worth 12 in all, which the
            // balance and fold checks count on; the legacy address gets a single output of 5.
            using (var give = Process.Start(Pktwallet(name, "--give", addresses[0] + "=10", "--give", addresses[0] + "=2", "--give", addresses[1] + "=5", "--mine", "100")))
            {
                give.WaitForExit();
                Assert.Equal(0, give.ExitCode);
            }
            return addresses;
        }

        /// <summary>
        /// Starts the stand-in in HTTP mode on a free loopback port and points the profile at it.
        /// </summary>
        static Process StartServer(string wallet, WalletProfile profile)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 makes the system pick a free port; the listener is stopped so pktwallet can
            // bind that same port.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var server = Process.Start(Pktwallet(wallet, "--listen", "127.0.0.1:" + port, "--user", "u", "--pass", "p"));
            // Reading the first output line blocks until the server says it is listening, so the
            // profile is not used before the port is open.
            Assert.StartsWith("pktwallet listening", server.StandardOutput.ReadLine());
            profile.URL = "http://127.0.0.1:" + port + "/";
            profile.Username = "u";
            profile.Password = "p";
            return server;
        }

        [Fact]
        public async Task TryOpenWalletStartsTheDefaultPktwalletOrGoesOnToCreatingOne()
        {
            // Counts how often TryOpenWallet falls through to creating a wallet; the second open
            // must not ask again.
            int asked = 0;
            var context = new Context();
            context.OnCreateNewWallet = async () =>
            {
                // Creating without a profile leaves the default wallet, as on a first start on Windows
                asked++;
                Assert.Equal(15, (await PktWalletBackend.Create(null, "pw", "")).Split(' ').Length);
                return Tuple.Create(true, (WalletProfile)null);
            };

            var opened = await UITasks.TryOpenWallet(context);
            Assert.Equal(1, asked);
            Assert.Null(opened.Item1);
            using (opened.Item2)
            {
                // The new wallet got its first address; a second program cannot open the wallet in use
                Assert.StartsWith("pkt1", Assert.Single(await opened.Item2.GetAddressBalances(0, true)).Address);
                // While the first backend holds the default wallet, another Start returns false
                // rather than throwing.
                Assert.False(await new PktWalletBackend().Start(null, null));
            }

            // The second open finds the default wallet and opens it without asking, with its
            // single address.
            opened = await UITasks.TryOpenWallet(context);
            using (opened.Item2)
                Assert.Single(await opened.Item2.GetAddressBalances(0, true));
            Assert.Equal(1, asked);
            // Create without a name now returns null, because the default wallet already exists.
            Assert.Null(await PktWalletBackend.Create(null, "pw", ""));
            Assert.Empty(context.Errors);
        }

        [Fact]
        public async Task CreateStandardWalletRestoresA15WordSeedThroughPktwallet()
        {
            var context = new Context();
            // The seed with its last word changed is refused, and the refusal reaches the user as
            // exactly one error message.
            var failed = await UITasks.CreateStandardWallet(context, true, Seed.Replace("abstract", "abandon"), "pw", "", "Bad");
            Assert.False(failed.Item1);
            Assert.StartsWith("The wallet could not be created", Assert.Single(context.Errors));

            var created = await UITasks.CreateStandardWallet(context, true, Seed, "pw", "", "Restored");
            Assert.True(created.Item1);
            Assert.Equal(Seed, created.Item3);
            // Only the successful attempt left a profile; Assert.Single fails if the refused one
            // saved one too.
            var profile = Assert.Single(Settings.Default.GetProfiles());
            Assert.Equal(("Restored", "pktwallet", Seed), (profile.Name, profile.Type, profile.SeedWords));
            // Removing the profile also removes its wallet database, which is in the profile's
            // delete list.
            Assert.Contains(PktWalletBackend.GetDatabasePath(profile.DatabaseName), profile.GetFilesToDelete());

            // The only profile opens at once, on the addresses of that seed
            var native = new WalletProfile { SeedWords = Seed };
            await NativeWalletBase.InitializeKeys(native, "");
            // With exactly one profile, TryOpenWallet opens it without asking. Its first segwit
            // address must equal the address NativeWalletBase derives at 0/0 under its account key
            // for the same seed.
            var opened = await UITasks.TryOpenWallet(context);
            using (opened.Item2)
            {
                Assert.Equal(ExtPubKey.Parse(native.PublicKey, Net).Derive(new KeyPath("0/0")).PubKey.GetAddress(ScriptPubKeyType.Segwit, Net).ToString(),
                    await opened.Item2.GetNewAddress(false));
            }

            // A profile made in the profile settings creates its wallet once
            var fromSettings = new WalletProfile { Type = "pktwallet", DatabaseName = "second", SeedWords = "" };
            // An empty SeedWords makes Initialize create a wallet with a new seed and write its 15
            // words back to the profile.
            Assert.True(await fromSettings.Initialize("pw"));
            Assert.Equal(15, fromSettings.SeedWords.Split(' ').Length);
            // A second profile on the same database name finds the wallet already there, and
            // Initialize returns false.
            Assert.False(await new WalletProfile { Type = "pktwallet", DatabaseName = "second" }.Initialize("pw"));
        }

        [Theory]
        [InlineData("pktwallet")]
        [InlineData("pktwalletrpc")]
        public async Task WalletOperationsThroughAProfile(string type)
        {
            // Both profile types run on the same funded wallet, "ops": directly for pktwallet, and
            // through the HTTP server for pktwalletrpc.
            var addresses = await MakeFundedWallet("ops");
            var profile = new WalletProfile { Type = type, DatabaseName = "ops" };
            Process server = type == "pktwalletrpc" ? StartServer("ops", profile) : null;
            try
            {
                using (var wallet = await profile.Open())
                {
                    var balances = await wallet.GetAddressBalances(1, true);
                    // The segwit address comes first, with 12 over its 2 outputs, then the legacy
                    // address with 5 over 1.
                    Assert.Equal(new[] { (addresses[0], 12m, 2), (addresses[1], 5m, 1) }, balances.Select(x => (x.Address, x.Spendable, x.OutputCount)));
                    Assert.Equal(1101, JsonDocument.Parse(await wallet.GetDebugInfo()).RootElement.GetProperty("CurrentHeight").GetInt32());
                    Assert.Equal(Seed, await wallet.GetWalletSeed());
                    Assert.StartsWith("pkt1", await wallet.GetNewAddress(false));
                    Assert.True(BitcoinAddress.Create(await wallet.GetNewAddress(true), Net).ScriptPubKey.IsScriptType(ScriptType.P2PKH));

                    // Keys, sends and votes are refused while locked, and so is a wrong passphrase
                    await Assert.ThrowsAnyAsync<InvalidOperationException>(() => wallet.GetPrivateKey(addresses[0]));
                    // Either backend may throw InvalidOperationException or a subtype, so
                    // ThrowsAnyAsync is used for both refusals.
                    await Assert.ThrowsAnyAsync<InvalidOperationException>(() => wallet.Unlock("wrong", 30));
                    await wallet.Unlock("pw", 30);
                    Assert.StartsWith("p2wpkh:", await wallet.GetPrivateKey(addresses[0]));
                    Assert.StartsWith("p2pkh:", await wallet.GetPrivateKey(addresses[1]));

                    var key = new Key();
                    string imported = key.PubKey.GetAddress(ScriptPubKeyType.Segwit, Net).ToString();
                    await wallet.ImportPrivateKey(key.GetWif(Net).ToString(), false);
                    // Sends 3 PKT to the imported key's address, spending only from addresses[0].
                    string txid = await wallet.SendFrom(imported, 3, new[] { addresses[0] });
                    // The vote is cast from addresses[1].
                    await wallet.SetVote(addresses[1], imported, true);
                    // Locking here makes the timed unlock below start from a locked wallet.
                    await wallet.Lock();

                    // An unlock lasts as long as asked
                    await wallet.Unlock("pw", 1);
                    // Unlock time is in seconds: 1.5 s after a 1-second unlock, the key is refused
                    // again.
                    await Task.Delay(1500);
                    await Assert.ThrowsAnyAsync<InvalidOperationException>(() => wallet.GetPrivateKey(addresses[0]));

                    // The send is pending: 3 PKT at the imported address, the change less the fee at the sender
                    balances = await wallet.GetAddressBalances(1, false);
                    // Worked fees: addresses[0] holds 12 − 3 − 0.0001 = 8.9999. addresses[1],
                    // whose only transaction here is the vote, holds 5 − 0.0001 = 4.9999. The
                    // imported address holds 3. Spendable is 0 everywhere while nothing is
                    // confirmed.
                    Assert.Equal(new[] { (addresses[0], 8.9999m, 0m), (addresses[1], 4.9999m, 0m), (imported, 3m, 0m) }, balances.Select(x => (x.Address, x.Total, x.Spendable)));
                    var vote = (await wallet.GetAddressVotes()).Single(x => x.Address == addresses[1]);
                    Assert.Equal((imported, true), (vote.NSVoteFor, vote.NSCandidate));
                    var transactions = (await wallet.GetTransactions(0, 50)).ToList();
                    Assert.Contains(transactions, x => x.TransactionID == txid && x.Sent && x.Amount == -3 && !x.Confirmed);
                    // The confirmed 5 is the funding give to the legacy address, and it carries a
                    // real block time.
                    Assert.Contains(transactions, x => x.Address == addresses[1] && x.Received && x.Amount == 5 && x.Confirmed && x.BlockTime.Year >= 2025);

                    // The second resync stops the first and starts at its own height
                    await wallet.BeginResync(false, null);
                    await wallet.BeginResync(true, 500);
                    var info = await wallet.GetNetworkInfo();
                    Assert.Equal((true, 500u, 1101u), (info.MaintenanceInProgress, info.MaintenanceLastVisitedBlock, info.BackendHeight));
                }

                if (server != null)
                {
                    // A wrong password still opens the profile, but the first call over HTTP fails
                    // with WebException.
                    profile.Password = "wrong";
                    using (var wallet = await profile.Open())
                        await Assert.ThrowsAsync<WebException>(() => wallet.GetWalletSeed());
                }
            }
            finally
            {
                // The server runs until it is killed, so finally stops it even when an assertion
                // fails, and waits for exit before disposing it.
                server?.Kill();
                server?.WaitForExit();
                server?.Dispose();
            }
        }

        /// <summary>
        /// A backend whose Call always returns a fixed reply holding only the two heights, to see
        /// how GetNetworkInfo treats the missing wallet fields.
        /// </summary>
        class InfoReply : PktWalletBackendBase
        {
            public override Task<JsonElement> Call(string method, params object[] @params) =>
                Task.FromResult(JsonDocument.Parse("{\"CurrentHeight\":7,\"BackendHeight\":7}").RootElement);
        }

        [Fact]
        public async Task NetworkInfoWithoutWalletStatsReadsThemAsZero()
        {
            var info = await new InfoReply().GetNetworkInfo();
            // The missing birthday and maintenance fields read as 0 and false, while CurrentHeight
            // comes from the reply.
            Assert.Equal((7u, 0u, 0u, false), (info.CurrentHeight, info.BirthdayBlock, info.MaintenanceLastVisitedBlock, info.MaintenanceInProgress));
        }

        [Fact]
        public async Task UITasksOverTheDefaultPktwallet()
        {
            var addresses = await MakeFundedWallet(null);
            var context = new Context();
            var opened = await UITasks.TryOpenWallet(context);
            using (var wallet = opened.Item2)
            {
                // Records the open default wallet as the single profile, together with its seed.
                await UITasks.CreateDefaultProfile(wallet);
                var profile = Assert.Single(Settings.Default.GetProfiles());
                Assert.Equal(("Default wallet", "pktwallet", Seed), (profile.Name, profile.Type, profile.SeedWords));

                // A resync's first report is at block 0, which reads as none yet
                var tasks = new UITasks();
                Assert.Equal("Up to date at 1101", (await tasks.GetSyncStatus(wallet)).Item2);
                await wallet.BeginResync(true, 0);
                await tasks.GetSyncStatus(wallet);
                // 250 of 1101 is 22.7%, shown truncated as 22%.
                Assert.Equal("Resynchronizing 250/1101 (22%)", (await tasks.GetSyncStatus(wallet)).Item2);

                // A seed phrase given as a private key is refused with an error that names it.
                Assert.False(await UITasks.ImportPrivateKey(context, wallet, Seed));
                Assert.Contains("seed phrase", context.Errors.Last());
                Assert.False(await UITasks.ImportPrivateKey(context, wallet, "p2pkh:notakey"));
                Assert.StartsWith("Your private key was not accepted", context.Errors.Last());
                var key = new Key();
                // Spaces around the key are trimmed, and the p2pkh prefix makes the key appear as
                // a legacy address.
                Assert.True(await UITasks.ImportPrivateKey(context, wallet, " p2pkh:" + key.GetWif(Net) + " "));
                Assert.Contains(await wallet.GetAddressBalances(0, true), x => x.Address == key.PubKey.GetAddress(ScriptPubKeyType.Legacy, Net).ToString());
                // The import unlocked through Context.UnlockWallet, and disposing Unlocked locked
                // the wallet again, so key access is refused now.
                await Assert.ThrowsAnyAsync<InvalidOperationException>(() => wallet.GetPrivateKey(addresses[0]));

                // Folding makes one output of the two of the address asked for, less the fee
                await UITasks.FoldCoins(context, wallet, new[] { addresses[0] });
                var balances = await wallet.GetAddressBalances(0, true);
                // The 10 and the 2 fold into one output of 12 − 0.0001 = 11.9999, and the legacy
                // address keeps its single 5.
                Assert.Equal(new[] { (1, 11.9999m), (1, 5m) }, balances.Take(2).Select(x => (x.OutputCount, x.Total)));
                // Only the two import errors were recorded, so the fold reported none.
                Assert.Equal(2, context.Errors.Count);
            }
        }
    }
}
