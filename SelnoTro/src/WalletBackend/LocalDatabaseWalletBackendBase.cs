using NBitcoin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SelnoTro.WalletBackend
{
    /// <summary>
    /// A wallet that keeps what the chain holds for its addresses in its own SQLite database,
    /// filled by the sync peer of the profile's type: pktnative (P2P node), pktnativeelectrum
    /// (Electrum server) or pktnativeauto (chaindata over HTTP).
    /// </summary>
    class LocalDatabaseWalletBackendBase : NativeWalletBase, IWalletBackend
    {
        internal SQLiteWalletDatabase database;
        internal KeyValuePair<string, IDestination>[] watchingdestinations;
        internal readonly object syncLock = new object();
        internal CancellationTokenSource cancelSyncToken;

        readonly INativeSyncPeer peer;
        readonly Task monitorTask;
        readonly CancellationTokenSource shutdownToken = new CancellationTokenSource();
        Dictionary<Script, string> watchingscripts;
        long balanceVersion;

        public LocalDatabaseWalletBackendBase(WalletProfile profile) : base(profile)
        {
            database = new SQLiteWalletDatabase(PktMainNet, profile.DatabasePath);
            UpdateWatchingDestinations();
            switch (profile.Type)
            {
                case "pktnative":
                    peer = new NativeWalletBackend(profile, this);
                    break;
                case "pktnativeelectrum":
                    peer = new ElectrumHeavyBackend(profile, this);
                    break;
                default:
                    peer = new NativeWalletHttpBackend(profile, this);
                    break;
            }
            // Runs off the caller's synchronization context: the peers block while they sync.
            monitorTask = Task.Run(() => peer.Monitor(shutdownToken.Token));
        }

        public override void Dispose()
        {
            shutdownToken.Cancel();
            try
            {
                monitorTask.Wait(TimeSpan.FromSeconds(10));
            }
            catch (AggregateException ex)
            {
                Console.Error.WriteLine("Sync ended: {0}", ex.InnerException.Message);
            }
            peer.Dispose();
            lock (syncLock)
                database.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Hands the wallet's addresses to the database and to the peer.
        /// </summary>
        void UpdateWatchingDestinations()
        {
            foreach (var address in addresses)
                database.AddAddress(address);
            watchingdestinations = addresses
                .Select(x => new KeyValuePair<string, IDestination>(x, BitcoinAddress.Create(x, PktMainNet)))
                .ToArray();
            watchingscripts = watchingdestinations.ToDictionary(x => x.Value.ScriptPubKey, x => x.Key);
            peer?.SetWatchingDestinations(watchingdestinations);
            balanceVersion++;
        }

        public override async Task<string> GetNewAddress(bool legacy)
        {
            var address = await base.GetNewAddress(legacy);
            UpdateWatchingDestinations();
            return address;
        }

        /// <summary>
        /// The key's coins may lie in any block, so the wallet is synced again from genesis.
        /// </summary>
        public override async Task ImportPrivateKey(string wif, bool legacy)
        {
            await base.ImportPrivateKey(wif, legacy);
            UpdateWatchingDestinations();
            _ = BeginResync(true, 0).ContinueWith(t => Console.Error.WriteLine(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Records the block's wallet transactions and marks it scanned, in one database
        /// transaction.
        /// </summary>
        internal void ImportBlock(Block block)
        {
            var blockhash = block.GetHash();
            InDatabaseTransaction(() =>
            {
                bool relevant = false;
                foreach (var tx in block.Transactions)
                    relevant |= ImportTransaction(tx, blockhash);
                database.SetBlockStatus(blockhash, relevant ? BlockStatus.Relevant : BlockStatus.Normal, BlockStatus.Scanned);
            });
            balanceVersion++;
        }

        /// <summary>
        /// Records the coins the transaction pays to the wallet, the wallet's coins it spends,
        /// the resulting mutations and its votes; blockhash is null for the mempool. Runs inside
        /// the caller's database transaction. True when the transaction touches the wallet.
        /// </summary>
        internal bool ImportTransaction(NBitcoin.Transaction tx, uint256 blockhash)
        {
            var txhash = tx.GetHash();
            var spenders = new List<int>();
            if (!tx.IsCoinBase)
            {
                foreach (var input in tx.Inputs)
                {
                    if (database.SpendCoin(input.PrevOut.Hash, input.PrevOut.N, txhash, blockhash, out int address_id))
                        spenders.Add(address_id);
                }
            }
            var received = tx.Outputs.AsIndexedOutputs().Where(x => watchingscripts.ContainsKey(x.TxOut.ScriptPubKey)).ToArray();
            if (spenders.Count == 0 && received.Length == 0)
                return false;

            database.AddTransaction(blockhash, txhash, tx.IsCoinBase);
            foreach (var output in received)
            {
                var address = watchingscripts[output.TxOut.ScriptPubKey];
                database.AddAddress(address);
                database.AddCoin(txhash, output.N, address, output.TxOut.Value.Satoshi);
            }

            // A vote (NativeWalletBase.SetVote) is an OP_RETURN pushing [is-candidate][vote-for
            // scriptPubKey], cast by the addresses whose coins the transaction spends.
            foreach (var output in tx.Outputs)
            {
                var ops = output.ScriptPubKey.ToOps().ToArray();
                if (ops.Length == 2 && ops[0].Code == OpcodeType.OP_RETURN && ops[1].PushData != null && ops[1].PushData.Length > 0)
                {
                    foreach (var voter in spenders.Distinct())
                        database.AddVote(voter, txhash, ops[1].PushData[0] != 0, ops[1].PushData.Skip(1).ToArray());
                }
            }

            database.AddMutations(txhash);
            balanceVersion++;
            return true;
        }

        void InDatabaseTransaction(Action action)
        {
            database.BeginTransaction();
            try
            {
                action();
                database.EndTransaction(true);
            }
            catch
            {
                database.EndTransaction(false);
                throw;
            }
        }

        protected override Task GetSpendableCoins(BitcoinAddress[] addresses, Func<Coin, bool> addCoin)
        {
            foreach (Tuple<uint256, uint, long, string> coin in database.GetSpendableCoins(addresses.Select(x => x.ToString()).ToArray()))
            {
                if (addCoin(new Coin(coin.Item1, coin.Item2, Money.Satoshis(coin.Item3), BitcoinAddress.Create(coin.Item4, PktMainNet).ScriptPubKey)))
                    break;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sends through the peer, then records the transaction as a mempool transaction (between
        /// the peer's syncs, whose database transactions it would collide with).
        /// </summary>
        protected override async Task BroadcastTransaction(NBitcoin.Transaction tx)
        {
            await peer.BroadcastTransaction(tx);
            await Task.Run(() =>
            {
                lock (syncLock)
                    InDatabaseTransaction(() => ImportTransaction(tx, null));
            });
        }

        /// <summary>
        /// Stops the running sync, forgets the blocks from startBlockHeight on (dropDb, or a given
        /// height: the peers store only some headers and scan from the highest one left) or marks
        /// them to be scanned again, and has the peer sync; the task ends with that sync.
        /// </summary>
        public Task BeginResync(bool dropDb, int? startBlockHeight)
        {
            cancelSyncToken?.Cancel();
            return Task.Run(() =>
            {
                lock (syncLock)
                    database.Reset(dropDb || startBlockHeight != null, startBlockHeight ?? 0);
                balanceVersion++;
                peer.BeginResync();
            });
        }

        public Task<AddressBalance[]> GetAddressBalances(int minconf, bool showzerobalance)
        {
            return Task.FromResult(database.GetAddressBalances(minconf, showzerobalance));
        }

        public Task<AddressVote[]> GetAddressVotes()
        {
            return Task.FromResult(database.GetAddressVotes());
        }

        public Task<IEnumerable<Transaction>> GetTransactions(int from, int count)
        {
            return Task.FromResult<IEnumerable<Transaction>>(database.GetTransactions(from, count));
        }

        public Task<WalletNetworkInfo> GetNetworkInfo()
        {
            uint tip = (uint)database.GetTipHeight();
            uint scanned = (uint)database.GetScanHeight();
            return Task.FromResult(new WalletNetworkInfo
            {
                // The peer's Monitor runs until the wallet is disposed; ended before, it failed.
                BackendHasFailed = monitorTask.IsCompleted,
                BackendIsReady = peer.IsConnected,
                BackendIsSyncing = peer.IsBackendSyncing,
                BackendHeight = tip,
                CurrentHeight = scanned,
                SyncCurrentBlock = scanned,
                // The scan height moves the confirmations; the counter every other change.
                BalanceVersion = ((long)scanned << 32) + balanceVersion
            });
        }

        public async Task<string> GetDebugInfo()
        {
            var info = await GetNetworkInfo();
            return string.Format("{0}: tip {1}, scanned to {2}, connected {3}, syncing {4}, {5} addresses",
                Profile.Type, info.BackendHeight, info.CurrentHeight, info.BackendIsReady, info.BackendIsSyncing, addresses.Count);
        }

        public override Task CompactDatabase()
        {
            return Task.Run(() =>
            {
                lock (syncLock)
                    database.Rebuild();
            });
        }
    }
}
