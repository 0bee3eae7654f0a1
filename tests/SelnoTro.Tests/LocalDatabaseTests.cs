using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using ChainStandIn;
using NBitcoin;
using NBitcoin.Altcoins;
using NBitcoin.DataEncoders;
using SelnoTro;
using SelnoTro.UISupport;
using SelnoTro.WalletBackend;
using Xunit;

namespace SelnoTro.Tests
{
    /// <summary>
    /// The rules of the local database that the pktnative* wallets rest on, fed with blocks made
    /// here; the wallet's peer points at a closed port so nothing else writes.
    /// </summary>
    public class LocalDatabaseRuleTests : IDisposable
    {
        static readonly Network Net = PacketCrypt.Instance.Mainnet;
        /// <summary>
        /// The opened profile is cast to the backend base so the tests can reach its database and
        /// import methods directly.
        /// </summary>
        readonly LocalDatabaseWalletBackendBase wallet;
        /// <summary>
        /// Blocks made by Mine, genesis excluded, so the block at index i sits at height i + 1.
        /// </summary>
        readonly List<Block> chain = new List<Block>();
        readonly string address;
        readonly Script mine;

        public LocalDatabaseRuleTests()
        {
            // xUnit makes a new instance for each test, so each test gets a new database name and
            // a fresh wallet; the 32 hex digits are the seed.
            var profile = new WalletProfile { Type = "pktnative", URL = "127.0.0.1:1", DatabaseName = Guid.NewGuid().ToString("N"), SeedWords = "00112233445566778899aabbccddeeff" };
            // Keys are made before Open, and the constructor cannot await, so it blocks on Wait
            // and Result.
            NativeWalletBase.InitializeKeys(profile, "").Wait();
            wallet = (LocalDatabaseWalletBackendBase)profile.Open().Result;
            address = wallet.GetNewAddress(false).Result;
            mine = BitcoinAddress.Create(address, Net).ScriptPubKey;
        }

        public void Dispose()
        {
            wallet.Dispose();
        }

        // Mines the next block with a coinbase of the given value to the wallet (0: elsewhere)
        // and the transactions, stores its header and imports it as the peers do.
        Block Mine(long coinbase, params NBitcoin.Transaction[] txs)
        {
            var block = Net.Consensus.ConsensusFactory.CreateBlock();
            // Links to the last block made here, or to genesis for the first.
            block.Header.HashPrevBlock = chain.Count == 0 ? Net.GenesisHash : chain.Last().GetHash();
            // Times run a minute apart after genesis, so the block at height h is h minutes later.
            block.Header.BlockTime = Net.GetGenesis().Header.BlockTime.AddMinutes(chain.Count + 1);
            var cb = Net.CreateTransaction();
            // The coinbase input pushes the height and 8 random bytes, so blocks built on the same
            // parent at the same height, as in the reorganisation test, still differ.
            cb.Inputs.Add(new TxIn(new Script(Op.GetPushOp(chain.Count + 1), Op.GetPushOp(RandomUtils.GetBytes(8)))));
            // A value of 0 pays 1 satoshi to a new key, so the block credits the wallet nothing.
            cb.Outputs.Add(new TxOut(Money.Satoshis(coinbase == 0 ? 1 : coinbase), coinbase == 0 ? new Key().GetScriptPubKey(ScriptPubKeyType.Segwit) : mine));
            block.Transactions.Add(cb);
            block.Transactions.AddRange(txs);
            block.UpdateMerkleRoot();
            chain.Add(block);
            // The header is stored at the new count, 1 for the first block, before the block is
            // imported.
            wallet.database.SetBlockHeader(chain.Count, block.GetHash(), block.Header);
            wallet.ImportBlock(block);
            return block;
        }

        /// <summary>
        /// Builds an unsigned one-in, one-out transaction. The tests spend uint256.One:0, an
        /// outpoint no block made, and expect the wallet to credit the output all the same.
        /// </summary>
        NBitcoin.Transaction Pay(OutPoint from, long value, Script to)
        {
            var tx = Net.CreateTransaction();
            tx.Inputs.Add(new TxIn(from));
            tx.Outputs.Add(new TxOut(Money.Satoshis(value), to));
            return tx;
        }

        /// <summary>
        /// A transaction in no block, imported inside a database transaction.
        /// </summary>
        void ImportMempool(NBitcoin.Transaction tx)
        {
            wallet.database.BeginTransaction();
            wallet.ImportTransaction(tx, null);
            wallet.database.EndTransaction(true);
        }

        /// <summary>
        /// With true every address is listed, and the wallet has made only one, so Single holds.
        /// </summary>
        AddressBalance Balance(int minconf) => wallet.GetAddressBalances(minconf, true).Result.Single();

        /// <summary>
        /// Values in satoshis of the database's spendable coins for an empty address list, taken
        /// from the third tuple item and sorted ascending.
        /// </summary>
        long[] Spendable() => wallet.database.GetSpendableCoins(new string[0]).Cast<Tuple<uint256, uint, long, string>>().Select(x => x.Item3).OrderBy(x => x).ToArray();

        [Fact]
        public void CoinbaseWaitsOneHundredBlocksOtherCoinsTheConfirmations()
        {
            // 2^30 satoshis is 1 PKT and 2^29 is 0.5 PKT, which gives the 1.5 total below. The
            // coinbase sits at height 1 and the payment at height 2.
            var coinbase = Mine(1 << 30);
            var paid = Mine(0, Pay(new OutPoint(uint256.One, 0), 1 << 29, mine));
            Assert.Equal(1.5m, Balance(1).Total);
            // At tip 2 the payment has no block on top, so a one-confirmation balance finds
            // nothing spendable.
            Assert.Equal(0m, Balance(1).Spendable);
            // hiding addresses without coins keeps this one, with its unspendable coins
            Assert.Equal(1.5m, wallet.GetAddressBalances(1, false).Result.Single().Total);
            // The database's spendable list already holds the payment's coin but not the immature
            // coinbase.
            Assert.Equal(new long[] { 1 << 29 }, Spendable());
            // At tip 3 the payment has one block on top, so it is spendable at minconf 1 but not
            // at 2.
            Mine(0);
            Assert.Equal(0.5m, Balance(1).Spendable);
            Assert.Equal(0m, Balance(2).Spendable);
            // At tip 101 the coinbase at height 1 has 100 blocks on top and becomes spendable too.
            while (chain.Count < 101)
                Mine(0);
            Assert.Equal(1.5m, Balance(1).Spendable);
            Assert.Equal(new long[] { 1 << 29, 1 << 30 }, Spendable());
            var history = wallet.GetTransactions(0, 10).Result;
            // History reports the coinbase as Generated 1 PKT and the payment as Received 0.5 PKT,
            // each found by its transaction id.
            Assert.Contains(history, x => x.Generated && x.Amount == 1m && x.TransactionID == coinbase.Transactions[0].GetHash().ToString());
            Assert.Contains(history, x => x.Received && x.Amount == 0.5m && x.TransactionID == paid.Transactions[1].GetHash().ToString());
        }

        [Fact]
        public void SpentCoinIsGoneAndConflictingMempoolSpendDropped()
        {
            var paid = Mine(0, Pay(new OutPoint(uint256.One, 0), 1 << 30, mine));
            var coin = new OutPoint(paid.Transactions[1], 0);
            // The coin, 1 PKT at height 1, gets a block on top.
            Mine(0);

            // our mempool send with change back, then a block spending the same coin elsewhere
            var mempool = Pay(coin, 1 << 20, new Key().GetScriptPubKey(ScriptPubKeyType.Segwit));
            // Change of 2^30 − 2^21 = 1071644672 satoshis comes back, so with 2^20 sent away the
            // fee is 2^20 = 1048576.
            mempool.Outputs.Add(new TxOut(Money.Satoshis((1 << 30) - (1 << 21)), mine));
            ImportMempool(mempool);
            // The mempool spend removes the coin, and its change is not listed as spendable.
            Assert.Empty(Spendable());
            Assert.Contains(wallet.GetTransactions(0, 10).Result, x => x.Sent && x.TransactionID == mempool.GetHash().ToString());

            // A second spend of the same coin, mined in block 3.
            var conflict = Pay(coin, (1 << 30) - 1000, new Key().GetScriptPubKey(ScriptPubKeyType.Segwit));
            Mine(0, conflict);
            // Total 0: the coin is gone and the mempool change with it. The mempool send leaves
            // the history, and the mined conflict shows as Sent −1 PKT, the whole coin.
            Assert.Equal(0m, Balance(1).Total);
            Assert.Empty(Spendable());
            var history = wallet.GetTransactions(0, 10).Result;
            Assert.DoesNotContain(history, x => x.TransactionID == mempool.GetHash().ToString());
            Assert.Contains(history, x => x.Sent && x.Amount == -1m && x.TransactionID == conflict.GetHash().ToString());
        }

        [Fact]
        public void ReorganisedBlockIsForkedAway()
        {
            var paid = Mine(0, Pay(new OutPoint(uint256.One, 0), 1 << 30, mine));
            // Height 2 sends 0.5 PKT of the coin elsewhere with no change, so after block 3 the
            // wallet holds nothing.
            var spend = Mine(0, Pay(new OutPoint(paid.Transactions[1], 0), 1 << 29, new Key().GetScriptPubKey(ScriptPubKeyType.Segwit)));
            Mine(0);
            Assert.Equal(0m, Balance(1).Total);

            // another block at the spend's height replaces it and the one after
            chain.RemoveRange(1, 2);
            // RemoveRange(1, 2) keeps only block 1, so this block is built on it at height 2.
            Mine(0);
            // The tip drops from 3 to 2, the coin is unspent again with one block on top, and the
            // spend is gone from the history.
            Assert.Equal(2, wallet.database.GetTipHeight());
            Assert.Equal(1m, Balance(1).Spendable);
            Assert.DoesNotContain(wallet.GetTransactions(0, 10).Result, x => x.TransactionID == spend.Transactions[1].GetHash().ToString());
        }

        [Fact]
        public void SideChainHeaderOnAnOlderParentReplacesTheHeadersFromItsHeight()
        {
            var side = new SideChain(Net, wallet.database);
            // Makes a header on the given parent with a distinct nonce, and each one must be
            // accepted as tip.
            BlockHeader Header(uint256 parent, uint nonce)
            {
                var header = Net.Consensus.ConsensusFactory.CreateBlockHeader();
                header.HashPrevBlock = parent;
                header.Nonce = nonce;
                Assert.True(side.SetTip(header));
                return header;
            }
            // Headers at heights 1, 2 and 3, then a fourth on the first lands at height 2, so the
            // side chain ends at 2 with that header's hash.
            var first = Header(Net.GenesisHash, 1);
            Header(Header(first.GetHash(), 2).GetHash(), 3);
            var other = Header(first.GetHash(), 4);
            Assert.Equal((2, other.GetHash()), (side.Height, side.GetHash(2)));
        }
    }
}

namespace SelnoTro.Tests
{
    /// <summary>
    /// One chain stand-in, in process, for the local-database wallets: seeds 1-5 (hex) have their
    /// first segwit address paid 10 PKT and a block's coinbase, their first legacy address 5 PKT;
    /// Imported's segwit address 3 PKT; then 100 blocks. The chaindata URLs reach its front
    /// through the process's default proxy.
    /// </summary>
    public class ChainFixture : IDisposable
    {
        static readonly Network Net = PacketCrypt.Instance.Mainnet;
        /// <summary>
        /// The tests read the ports back from Server after Start instead of using these zeros.
        /// </summary>
        public readonly ChainServer Server = new ChainServer { P2PPort = 0, ElectrumPort = 0, HttpPort = 0, MineInterval = 0 };
        /// <summary>
        /// A new key on each run, paid 3 PKT, which ImportedKeyBringsItsCoinsAndGivesItsKey
        /// imports.
        /// </summary>
        public readonly Key Imported = new Key();
        /// <summary>
        /// Read once at construction and put back in Dispose.
        /// </summary>
        readonly IWebProxy savedProxy = WebRequest.DefaultWebProxy;

        /// <summary>
        /// Seed(5) is "05" sixteen times: 32 hex digits, which Address decodes as 16 bytes.
        /// </summary>
        public static string Seed(int n) => string.Concat(Enumerable.Repeat(n.ToString("x2"), 16));

        // Polls the condition every tenth of a second, at most the given tenths.
        public static async Task Until(Func<Task<bool>> condition, int tenths = 300)
        {
            // After the loop the condition runs once more and must hold, so a timeout fails with
            // "timed out". The default of 300 waits about 30 s.
            for (int i = 0; i < tenths && !await condition(); i++)
                await Task.Delay(100);
            Assert.True(await condition(), "timed out");
        }

        public static string Address(int seed, bool legacy)
        {
            // The BIP 44 path for legacy and the BIP 84 path for segwit, first receive address of
            // account 0 with coin type 0. Restore expects the wallet's first addresses to equal
            // these.
            var key = ExtKey.CreateFromSeed(Encoders.Hex.DecodeData(Seed(seed))).Derive(new KeyPath(legacy ? "m/44'/0'/0'/0/0" : "m/84'/0'/0'/0/0"));
            return key.PrivateKey.PubKey.GetAddress(legacy ? ScriptPubKeyType.Legacy : ScriptPubKeyType.Segwit, Net).ToString();
        }

        public ChainFixture()
        {
            for (int n = 1; n <= 5; n++)
            {
                // Payments are queued before Start.
                Server.Payments.Add(Tuple.Create(Address(n, false), 10m));
                Server.Payments.Add(Tuple.Create(Address(n, true), 5m));
            }
            Server.Payments.Add(Tuple.Create(Imported.PubKey.GetAddress(ScriptPubKeyType.Segwit, Net).ToString(), 3m));
            Server.Start();
            // One block per seed pays its coinbase to the segwit address, then 100 more blocks
            // follow, so even seed 5's coinbase has 100 blocks above it.
            for (int n = 1; n <= 5; n++)
                Server.Mine(1, Address(n, false));
            Server.Mine(100);
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + Server.HttpPort);
#pragma warning disable SYSLIB0014
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
            {
                using (var check = new X509Chain())
                {
                    check.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                    check.ChainPolicy.CustomTrustStore.Add(Server.CaCertificate);
                    check.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    return check.Build(new X509Certificate2(certificate));
                }
            };
        }

        public void Dispose()
        {
            // Both are restored before the server stops.
            ServicePointManager.ServerCertificateValidationCallback = null;
#pragma warning restore SYSLIB0014
            WebRequest.DefaultWebProxy = savedProxy;
            Server.Stop();
        }
    }

    /// <summary>
    /// The default proxy is process-wide, so these tests run alone.
    /// </summary>
    [CollectionDefinition("chain", DisableParallelization = true)]
    public class ChainCollection : ICollectionFixture<ChainFixture>
    {
    }

    /// <summary>
    /// The pktnative (P2P), pktnativeelectrum (Electrum) and pktnativeauto (chaindata over HTTP)
    /// wallets against the chain stand-in, as a user runs them.
    /// </summary>
    [Collection("chain")]
    public class LocalDatabaseWalletTests
    {
        readonly ChainFixture chain;

        public LocalDatabaseWalletTests(ChainFixture chain)
        {
            this.chain = chain;
        }

        async Task<IWalletBackend> Open(WalletProfile profile)
        {
            profile.URL = profile.Type == "pktnative" ? "127.0.0.1:" + chain.Server.P2PPort : profile.Type == "pktnativeelectrum" ? "tcp://127.0.0.1:" + chain.Server.ElectrumPort : null;
            var wallet = await profile.Open();
            await wallet.Unlock("", 60);
            await ChainFixture.Until(async () => (await wallet.GetNetworkInfo()).BackendIsReady);
            return wallet;
        }

        /// <summary>
        /// A profile restored from seed n, as ProfileSettingsForm makes it, opened with its first
        /// segwit and legacy addresses; the wallet then resyncs from block 2, where the addresses
        /// were first paid, as a restored wallet needs for its addresses' history.
        /// </summary>
        async Task<IWalletBackend> Restore(string type, int seed)
        {
            var profile = new WalletProfile { Name = type, Type = type, SeedWords = ChainFixture.Seed(seed), DatabaseName = Guid.NewGuid().ToString("N") };
            Assert.True(await profile.Initialize(""));
            profile.Save(null);
            var wallet = await Open(profile);
            // One new address of each type must equal the fixture's derived ones, which the
            // restore then finds funded.
            Assert.Equal(ChainFixture.Address(seed, false), await wallet.GetNewAddress(false));
            Assert.Equal(ChainFixture.Address(seed, true), await wallet.GetNewAddress(true));
            await wallet.BeginResync(false, 2);
            return wallet;
        }

        static async Task<AddressBalance> Balance(IWalletBackend wallet, string address, int minconf = 0)
        {
            // An address the wallet does not list reads as an empty balance instead of null.
            return (await wallet.GetAddressBalances(minconf, true)).SingleOrDefault(x => x.Address == address) ?? new AddressBalance();
        }

        [Theory]
        [InlineData("pktnative", 1)]
        [InlineData("pktnativeelectrum", 2)]
        [InlineData("pktnativeauto", 3)]
        public async Task RestoredWalletSyncsThenSendsToItsNewAddress(string type, int seed)
        {
            // Each type restores its own seed, 1 to 3, so its sends touch no other test's coins.
            using (var wallet = await Restore(type, seed))
            {
                string segwit = ChainFixture.Address(seed, false), legacy = ChainFixture.Address(seed, true);
                // 1010 is the 10 PKT payment plus the 1000 PKT coinbase that the history shows.
                Assert.Equal(1010m, (await Balance(wallet, segwit, 1)).Spendable);
                Assert.Equal(5m, (await Balance(wallet, legacy, 1)).Spendable);
                var history = (await wallet.GetTransactions(0, 50)).ToList();
                Assert.Contains(history, x => x.Address == segwit && x.Received && x.Amount == 10m);
                Assert.Contains(history, x => x.Address == segwit && x.Generated && x.Amount == 1000m);
                Assert.Contains(history, x => x.Address == legacy && x.Received && x.Amount == 5m);

                string to = await wallet.GetNewAddress(false);
                // Spends only from the segwit address, and the 2 PKT shows at once as unconfirmed
                // at the new address.
                string txid = await wallet.SendFrom(to, 2m, new[] { segwit });
                history = (await wallet.GetTransactions(0, 50)).ToList();
                Assert.Contains(history, x => x.Address == segwit && x.Sent && x.TransactionID == txid);
                Assert.Equal(2m, (await Balance(wallet, to)).Unconfirmed);

                chain.Server.Mine();
                // After one block it must turn spendable, and the wallet must reach the server's
                // height.
                await ChainFixture.Until(async () => (await Balance(wallet, to)).Spendable == 2m);
                Assert.Equal(chain.Server.Height, (int)(await wallet.GetNetworkInfo()).CurrentHeight);
            }
        }

        /// <summary>
        /// A UI with no prompts for CreateStandardWallet. It never cancels, answers confirmations
        /// with false and is its own progress indicator. It throws any error message as an
        /// exception, so the test fails, and gives null for profile choice and unlock.
        /// </summary>
        class Context : IUIContext, IProgressIndicator
        {
            public bool IsSystemStartup => false;
            public bool Cancelable { get; set; }
            public string Text { get; set; }
            public CancellationToken CancellationToken => CancellationToken.None;
            public Task<WalletProfile> SelectProfileToLoad() => null;
            public Task<Tuple<bool, WalletProfile>> CreateNewWallet() => null;
            public Task ShowErrorMessage(string message) => throw new InvalidOperationException(message);
            public Task<IProgressIndicator> ShowProgressIndicator(string message) => Task.FromResult<IProgressIndicator>(this);
            public Task<bool> ShowConfirmMessage(string message) => Task.FromResult(false);
            public Task<IWalletUnlock> UnlockWallet(IWalletBackend wallet) => null;
            public ValueTask DisposeAsync() => ValueTask.CompletedTask;
        }

        [Fact]
        public async Task NewStandardWalletSyncsToTheTip()
        {
            // Item2 is the new profile and Item3 the seed words, which the opened wallet must give
            // back.
            var created = await UITasks.CreateStandardWallet(new Context(), false, "", "", "", "new");
            Assert.Equal("pktnativeauto", created.Item2.Type);
            using (var wallet = await Open(created.Item2))
            {
                Assert.Equal(created.Item3, await wallet.GetWalletSeed());
                var status = new UITasks();
                // The sync status text is polled until it names the server's height.
                await ChainFixture.Until(async () => (await status.GetSyncStatus(wallet)).Item2 == "Up to date at " + chain.Server.Height);
                string address = await wallet.GetNewAddress(false);
                Assert.Equal(0m, (await Balance(wallet, address)).Total);
            }
        }

        [Fact]
        public async Task VoteIsReadBackWithItsExpiry()
        {
            using (var wallet = await Restore("pktnativeelectrum", 4))
            {
                string segwit = ChainFixture.Address(4, false), legacy = ChainFixture.Address(4, true);
                // The segwit address votes for the legacy one without standing as candidate.
                await wallet.SetVote(segwit, legacy, false);
                var vote = (await wallet.GetAddressVotes()).Single(x => x.Address == segwit);
                Assert.Equal(legacy, vote.NSVoteFor);
                Assert.False(vote.NSCandidate);
                // in the mempool a vote lasts 31449600 s from now; mined, 524160 blocks of 60 s
                Assert.InRange(vote.NSVoteExpires, DateTimeOffset.UtcNow.AddSeconds(31449500), DateTimeOffset.UtcNow.AddSeconds(31449700));

                // Two blocks, then a vote for nobody with candidacy. After sync the segwit address
                // shows no vote target and is a candidate, and the legacy address, which never
                // voted, has the default expiry.
                chain.Server.Mine(2);
                await wallet.SetVote(segwit, null, true);
                await ChainFixture.Until(async () => (await wallet.GetNetworkInfo()).CurrentHeight == chain.Server.Height);
                var votes = await wallet.GetAddressVotes();
                Assert.Null(votes.Single(x => x.Address == segwit).NSVoteFor);
                Assert.True(votes.Single(x => x.Address == segwit).NSCandidate);
                Assert.Equal(default, votes.Single(x => x.Address == legacy).NSVoteExpires);
            }
        }

        [Fact]
        public async Task ImportedKeyBringsItsCoinsAndGivesItsKey()
        {
            // The fixture does not fund seed 6, so the wallet's only coins come from the imported
            // key.
            using (var wallet = await Restore("pktnative", 6))
            {
                string wif = chain.Imported.GetWif(PacketCrypt.Instance.Mainnet).ToString();
                string address = chain.Imported.PubKey.GetAddress(ScriptPubKeyType.Segwit, PacketCrypt.Instance.Mainnet).ToString();
                await wallet.ImportPrivateKey(wif, false);
                await ChainFixture.Until(async () => (await Balance(wallet, address)).Spendable == 3m);
                // The key comes back as the p2wpkh: prefix followed by the same WIF.
                Assert.Equal("p2wpkh:" + wif, await wallet.GetPrivateKey(address));
            }
        }

        [Fact]
        public async Task ResyncsAndCompactionKeepTheWallet()
        {
            using (var wallet = await Restore("pktnativeauto", 5))
            {
                string segwit = ChainFixture.Address(5, false);
                // The history count read before the resyncs is the count each later check expects.
                int count = (await wallet.GetTransactions(0, 50)).Count();
                async Task AssertKept()
                {
                    Assert.Equal(1010m, (await Balance(wallet, segwit, 1)).Spendable);
                    Assert.Equal(count, (await wallet.GetTransactions(0, 50)).Count());
                    Assert.Equal(chain.Server.Height, (int)(await wallet.GetNetworkInfo()).CurrentHeight);
                }
                // A full resync, then resyncs from 20 and from 50 blocks below the tip, the second
                // with the first flag set, then compaction. After each step the balance, history
                // count and height must be as before.
                await wallet.BeginResync(false, null);
                await AssertKept();
                await wallet.BeginResync(false, chain.Server.Height - 20);
                await AssertKept();
                await wallet.BeginResync(true, chain.Server.Height - 50);
                await AssertKept();
                await wallet.CompactDatabase();
                await AssertKept();
            }
        }
    }
}
