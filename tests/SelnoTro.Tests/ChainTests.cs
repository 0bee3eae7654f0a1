using System;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using ChainStandIn;
using NBitcoin;
using NBitcoin.Altcoins;
using SelnoTro;
using Xunit;

namespace SelnoTro.Tests
{
    /// <summary>
    /// The explorer and Electrum-light wallets, the seed import, the update check and the airdrop
    /// link against the chain stand-in (the shared ChainFixture, whose front is the proxy).
    /// </summary>
    [Collection("chain")]
    public class ChainTests
    {
        static readonly Network Net = PacketCrypt.Instance.Mainnet;
        readonly ChainServer server;

        public ChainTests(ChainFixture chain)
        {
            server = chain.Server;
        }

        /// <summary>
        /// Repeats a two-character hex string 16 times, 32 hex digits in all, so Seed("c1") is "c1"
        /// sixteen times. Each test takes its own value, c1 to c6, so its addresses differ from
        /// those of the other tests on the shared chain.
        /// </summary>
        static string Seed(string b) => string.Concat(Enumerable.Repeat(b, 16));

        /// <summary>
        /// Initializes the profile with an empty password, which must succeed, saves it under a
        /// fresh 32-digit name and opens it. validateCertificate is passed to the profile as given,
        /// and the TLS test expects the open to give null while the check is on.
        /// </summary>
        static async Task<IWalletBackend> Open(string type, string seed, string url = null, bool validateCertificate = true)
        {
            var profile = new WalletProfile { Name = type, Type = type, SeedWords = seed, URL = url, ValidateCertificate = validateCertificate };
            Assert.True(await profile.Initialize(""));
            profile.Save(Guid.NewGuid().ToString("N"));
            return await profile.Open();
        }

        [Fact]
        public async Task ExplorerWalletSendsFollowingThePagingAndSeesItSentThenReceived()
        {
            using var wallet = await Open("pktexplorer", Seed("c1"));
            string a0 = await wallet.GetNewAddress(false);
            // Three 1 PKT coins to a0 and two blocks, so the wallet must see three confirmed
            // received outputs at the server's height.
            for (int i = 0; i < 3; i++)
                server.Pay(a0, 1m);
            server.Mine(2);
            Assert.Equal(server.Height, (int)(await wallet.GetNetworkInfo()).CurrentHeight);
            var balance = (await wallet.GetAddressBalances(0, true)).Single();
            Assert.Equal((3m, 3m, 3), (balance.Total, balance.Spendable, balance.OutputCount));
            Assert.All(await wallet.GetTransactions(0, 50), t => Assert.True(t.Received && t.Confirmed));

            string a1 = await wallet.GetNewAddress(false);
            await wallet.Unlock("", 60);
            // At two coins per page the three coins of a0 span two pages, and the finally block
            // puts the shared server back to 50 even if the send throws.
            server.PageSize = 2;
            string txid;
            try
            {
                // 2.5 PKT needs the third coin, on the second page.
                txid = await wallet.SendFrom(a1, 2.5m, null);
            }
            finally
            {
                server.PageSize = 50;
            }
            var sent = (await wallet.GetTransactions(0, 50)).Where(t => t.TransactionID == txid).ToList();
            // The send shows as two entries under one txid: all three coins, 3 PKT, leaving a0 and
            // 2.5 PKT arriving at a1, both unconfirmed until mined.
            Assert.Contains(sent, t => t.Sent && t.Address == a0 && t.Amount == -3m && !t.Confirmed);
            Assert.Contains(sent, t => t.Received && t.Address == a1 && t.Amount == 2.5m && !t.Confirmed);

            server.Mine(2);
            // The resync comes before the history is read, which must then show the send confirmed
            // at a1 with 2.5 PKT spendable.
            await wallet.BeginResync(false, null);
            Assert.Contains(await wallet.GetTransactions(0, 50), t => t.TransactionID == txid && t.Received && t.Address == a1 && t.Confirmed);
            Assert.Equal(2.5m, (await wallet.GetAddressBalances(0, true)).Single(b => b.Address == a1).Spendable);
            // The send's transaction holds coins of both addresses: its coins are offered once.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => wallet.SendFrom(a0, 100m, null));
            // 100 PKT is more than the wallet holds, so the send fails, and its message ends with
            // the count of unspent outputs, 2 here.
            Assert.EndsWith("in 2 unspent outputs", error.Message);
        }

        [Fact]
        public async Task ElectrumWalletSendsSeesItSentThenReceivedAndResyncs()
        {
            using var wallet = await Open("pktelectrum", Seed("c2"), "tcp://127.0.0.1:" + server.ElectrumPort);
            string a0 = await wallet.GetNewAddress(false);
            server.Pay(a0, 2m);
            server.Mine();
            await ChainFixture.Until(async () => (await wallet.GetTransactions(0, 50)).Any(t => t.Address == a0 && t.Amount == 2m && t.Confirmed), 100);
            Assert.Equal(2m, (await wallet.GetAddressBalances(0, true)).Single(b => b.Address == a0).Spendable);

            string a1 = await wallet.GetNewAddress(false);
            // The send waits until the backend reports that it is no longer syncing.
            await ChainFixture.Until(async () => !(await wallet.GetNetworkInfo()).BackendIsSyncing, 100);
            await wallet.Unlock("", 60);
            string txid = await wallet.SendFrom(a1, 1.5m, null);
            var sent = await wallet.GetTransactions(0, 50);
            // Every entry listed right after the send must belong to it and be unconfirmed, and
            // one of them is the 1.5 PKT to a1.
            Assert.All(sent, t => Assert.True(t.TransactionID == txid && !t.Confirmed));
            Assert.Contains(sent, t => t.Address == a1 && t.Amount == 1.5m);

            server.Mine();
            await ChainFixture.Until(async () => (await wallet.GetTransactions(0, 50)).All(t => t.Confirmed), 100);
            // A resync and a new address restart syncing, and the test waits for it to end before
            // it expects the server's height.
            await wallet.BeginResync(false, null);
            await wallet.GetNewAddress(false);
            await ChainFixture.Until(async () => !(await wallet.GetNetworkInfo()).BackendIsSyncing, 100);
            Assert.Equal(server.Height, (int)(await wallet.GetNetworkInfo()).CurrentHeight);
        }

        [Theory]
        [InlineData("c3")]
        [InlineData("wild father tree among universe such mobile favorite target dynamic credit identify")]
        public async Task SeedImportFindsTheFundedAddressesWithTheirBalances(string seed)
        {
            // A two-character argument becomes a 32-digit hex seed, and the twelve words are used
            // as they stand.
            seed = seed.Length == 2 ? Seed(seed) : seed;
            var funded = new System.Collections.Generic.List<Tuple<string, bool, decimal>>();
            using (var wallet = await Open("pktexplorer", seed))
            {
                foreach (var legacy in new[] { false, true })
                {
                    // An Electrum seed has one account type; the segwit one pays its second address.
                    string address = await wallet.GetNewAddress(legacy);
                    // An empty address means the seed has no account of that type, so nothing is
                    // paid there.
                    if (address.Length == 0)
                        continue;
                    // For segwit a second GetNewAddress is paid, so the importer must find more
                    // than the first address, while legacy pays its first. funded keeps the order
                    // segwit, then legacy, and the importer's result must come in that order.
                    address = legacy ? address : await wallet.GetNewAddress(false);
                    funded.Add(Tuple.Create(address, legacy, legacy ? 1m : 2m));
                    server.Pay(address, legacy ? 1m : 2m);
                }
            }
            server.Mine();

            // The importer runs after the wallet is disposed and after one block has confirmed the
            // payments.
            var found = await WalletAddressImporter.GetActiveAddressesFromSeed(seed, "");
            // The first, third and fourth items of each result (address, legacy flag, amount) must
            // equal funded, in order.
            Assert.Equal(funded, found.Select(f => Tuple.Create(f.Item1, f.Item3, f.Item4)));
            // The second item must parse as a private key of the network whose public key gives
            // back the address in the matching script type.
            Assert.All(found, f => Assert.Equal(f.Item1, Key.Parse(f.Item2, Net).PubKey.GetAddress(f.Item3 ? ScriptPubKeyType.Legacy : ScriptPubKeyType.Segwit, Net).ToString()));
        }

        [Fact]
        public async Task SeedImportFindsNoneForAnUnusedSeedAndFailsForAnInvalidOne()
        {
            // A seed with no funded address gives an empty list, and words that are not a seed
            // throw ArgumentException.
            Assert.Empty(await WalletAddressImporter.GetActiveAddressesFromSeed(Seed("c4"), ""));
            await Assert.ThrowsAsync<ArgumentException>(() => WalletAddressImporter.GetActiveAddressesFromSeed("these are not seed words", ""));
        }

        [Fact]
        public async Task ExplorerSpendsCoinbaseOutputsAfterAHundredConfirmations()
        {
            using var wallet = await Open("pktexplorer", Seed("c5"));
            string a0 = await wallet.GetNewAddress(false);
            await wallet.Unlock("", 60);
            // A hundred blocks pay their coinbase to a0. The first of them lies 99 blocks below
            // the tip, and the wallet offers none of them.
            server.Mine(100, a0);
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => wallet.SendFrom(a0, 1m, null));
            Assert.EndsWith("in 0 unspent outputs", error.Message);
            // One more block puts the first coinbase 100 blocks below the tip, and the same send
            // then succeeds.
            server.Mine();
            Assert.NotNull(await wallet.SendFrom(a0, 1m, null));
        }

        /// <summary>
        /// ssl:// and a bare host (port 64767) speak TLS, which the stand-in's certificate passes
        /// only without the check; tcp:// speaks plain TCP.
        /// </summary>
        [Theory]
        [InlineData("127.0.0.1", true)]
        [InlineData("ssl://127.0.0.1:64767", true)]
        [InlineData("tcp://127.0.0.1:64767", false)]
        public async Task ElectrumUrlFormsPickTlsAndPort(string url, bool tls)
        {
            // A second server, disposed at the end, on the fixed port 64767 that the URL forms
            // name; its other ports are 0.
            using var other = new ChainServer { P2PPort = 0, ElectrumPort = 64767, HttpPort = 0, MineInterval = 0, Blocks = 4 };
            other.Start();
            if (tls)
                Assert.Null(await Open("pktelectrum", Seed("c6"), url));
            // The check is turned off for the TLS forms only.
            using var wallet = await Open("pktelectrum", Seed("c6"), url, !tls);
            // The height is compared with the second server's, not the fixture's.
            Assert.Equal(other.Height, (int)(await wallet.GetNetworkInfo()).CurrentHeight);
        }

        [Fact]
        public async Task UpdateCheckIsAnsweredThroughTheProxy()
        {
            // The version is set on the shared server and cleared in finally, so other tests see
            // no update.
            server.UpdateVersion = "99.1.0";
            try
            {
                foreach (bool critical in new[] { false, true })
                {
                    server.UpdateCritical = critical;
#pragma warning disable SYSLIB0014
                    var request = WebRequest.CreateHttp("https://www.pkt.world/wallet/update.json?v=1.0.0.0&f=etoforms&p=gtk&o=Unix");
#pragma warning restore SYSLIB0014
                    using var response = await request.GetResponseAsync();
                    var data = (await JsonDocument.ParseAsync(response.GetResponseStream())).RootElement;
                    Assert.True(data.GetProperty("update").GetBoolean());
                    Assert.Equal("99.1.0", data.GetProperty("version").GetString());
                    // notify follows UpdateCritical, first false, then true.
                    Assert.Equal(critical, data.GetProperty("notify").GetBoolean());
                }
            }
            finally
            {
                server.UpdateVersion = null;
                server.UpdateCritical = false;
            }
        }

        [Fact]
        public async Task AirdropLinkIsComputedThroughTheFront()
        {
            var key = new Key();
            // The destination is 0x and 40 hex digits, a 20-byte address, and the key goes in with
            // the p2wpkh: prefix that GetPrivateKey also gives.
            string link = await AirdropSigner.GetAirdropLink("p2wpkh:" + key.GetWif(Net), "0x" + new string('5', 40));
            Assert.StartsWith("https://pkt.cash/app_dot_pkt/pkt-migration?code=", link);
            // The code is everything after the first =, unescaped and base64-decoded. 192 bytes is
            // a multiple of 3, so its base64 has no padding.
            var code = Convert.FromBase64String(Uri.UnescapeDataString(link.Substring(link.IndexOf('=') + 1)));
            Assert.Equal(192, code.Length);
            // Decompress gives the 65-byte uncompressed key, and dropping its leading format byte
            // leaves the 64 bytes of X and Y that must open the code. The last 128 bytes are not
            // checked.
            Assert.Equal(key.PubKey.Decompress().ToBytes().Skip(1), code.Take(64));
        }
    }
}
