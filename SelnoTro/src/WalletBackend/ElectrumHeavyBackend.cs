/*
 * Keeps a local wallet database in step with an Electrum-protocol server over TCP, with TLS
 * optional. The constructor starts `Connect`, and failures from it or from the RPC client are
 * recorded in `ConnectionFailedTask`, which `Monitor` waits on. Server notifications update the
 * chain height or an address's remote status and queue `Update` on the thread pool. Each `Update`
 * runs under `wallet.syncLock` in four steps: it checks for a fork, gathers the history of changed
 * addresses, fetches and commits the needed block headers through a `SideChain`, then imports the
 * transactions and marks blocks as scanned.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NBitcoin;
using NBitcoin.Altcoins;
using NBitcoin.DataEncoders;

namespace SelnoTro.WalletBackend
{
    /// A heavy wallet (that keeps a database) using Electrum-style backend
    internal class ElectrumHeavyBackend : INativeSyncPeer, IDisposable
    {
        TcpClient client;
        LocalDatabaseWalletBackendBase wallet;
        JsonRpcStreamClient rpc;
        uint currentBlockHeight;
        string serverURL;
        bool validateServerSSLCertificate;
        Task ConnectionTask;
        KeyValuePair<string, IDestination>[] watchingdestinations;
        /// <summary>
        /// Cancelled by `Dispose`. Each `Update` links its own token source to this one, so
        /// shutting down also stops a sync that is running.
        /// </summary>
        readonly CancellationTokenSource shutdownToken = new CancellationTokenSource();

        /// <summary>
        /// Per-address sync state. `RemoteState` holds the latest Electrum status the server
        /// reported, and `LocalState` holds the status whose history was last fetched. When the two
        /// are equal, `Update` skips the address.
        /// </summary>
        class AddressInfo
        {
            public string Script;
            public IDestination Destination;
            public string LocalState;
            public string RemoteState;
        }

        /// <summary>
        /// Keyed by the hex scripthash that the server uses in subscriptions and notifications.
        /// </summary>
        ConcurrentDictionary<string, AddressInfo> addressInfoByScript = new ConcurrentDictionary<string, AddressInfo>();

        /// <summary>
        /// Completes with the failure's exception, or with null, once the connection is lost.
        /// `IsConnected` and `Monitor` depend on it.
        /// </summary>
        TaskCompletionSource<Exception> ConnectionFailedTask = new TaskCompletionSource<Exception>();

        protected static Network PktMainNet = PacketCrypt.Instance.Mainnet;

        public ElectrumHeavyBackend(WalletProfile profile, LocalDatabaseWalletBackendBase wallet)
        {
            this.serverURL = profile.URL;
            this.validateServerSSLCertificate = profile.ValidateCertificate;
            this.wallet = wallet;
            // Destinations are set before connecting, so the first `Update` already has a list to
            // iterate.
            SetWatchingDestinations(wallet.watchingdestinations);
            ConnectionTask = Connect();
            MonitorConnect(ConnectionTask);
        }

        public void Dispose()
        {
            shutdownToken.Cancel();
            if(client != null)
            {
                client.Dispose();
            }
        }

        /// <summary>
        /// `async void` so the constructor can start the connection without awaiting it. A faulted
        /// connect surfaces only through `ConnectionFailedTask`, never as a thrown exception.
        /// </summary>
        private async void MonitorConnect(Task task)
        {
            try
            {
                await task;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                ConnectionFailedTask.TrySetResult(ex);
            }
        }

        /// <summary>
        /// An absolute URI must use the scheme `ssl` or `tcp`; any other scheme throws. A string
        /// that is not an absolute URI is taken whole as a hostname with TLS. An empty URL uses the
        /// built-in host and port.
        /// </summary>
        private async Task Connect()
        {
            int port = 0;
            string hostname;
            bool ssl;
            if (string.IsNullOrEmpty(serverURL))
            {
                hostname = "relay.wallet.example";
                port = 64767;
                ssl = true;
            }
            else
            {
                if (Uri.TryCreate(serverURL, UriKind.Absolute, out var uri))
                {
                    hostname = uri.Host;
                    port = uri.Port;
                    if (uri.Scheme == "ssl") ssl = true;
                    else if (uri.Scheme == "tcp") ssl = false;
                    else throw new ArgumentException("URI.Scheme");
                }
                else
                {
                    hostname = serverURL;
                    ssl = true;
                }
            }

            if (port <= 0) port = ssl ? 64767 : 64766;
            client = new TcpClient();
            await client.ConnectAsync(hostname, port);
            Stream stream = client.GetStream();
            if (ssl)
            {
                var secure = new SslStream(stream, false, TlsCertificateValidationCallback);
                // Allows TLS 1.1 to 1.3 without checking certificate revocation. The certificate
                // decision is left to `TlsCertificateValidationCallback`.
                await secure.AuthenticateAsClientAsync(hostname, null, SslProtocols.Tls11 | SslProtocols.Tls12 | SslProtocols.Tls13, false);
                stream = secure;
            }
            rpc = new JsonRpcStreamClient(stream);
            rpc.OnFailed += ConnectionFailed;

            // Version handshake sent before any other request. The reply is awaited but not
            // inspected.
            await rpc.Call("server.version", "Pkt.world/wallet " + GetType().Assembly.GetName().Version.ToString(3), "1.4.2");

            var header = await rpc.Call("blockchain.headers.subscribe");
            currentBlockHeight = header.GetProperty("height").GetUInt32();

            // Notifications are handled only after the handshake and the initial height are in
            // place, so `RpcUpdate` never sees a zero height from startup.
            rpc.OnNotification += RpcUpdate;
        }

        private void ConnectionFailed(object sender, EventArgs e)
        {
            if (e is ErrorEventArgs error)
                ConnectionFailedTask.TrySetResult(error.GetException());
            else
                ConnectionFailedTask.TrySetResult(null);
        }

        /// <summary>
        /// Completes normally once the connection fails. The awaited task yields the exception as a
        /// value and does not rethrow it. Cancelling the token disposes the backend, which closes
        /// the socket.
        /// </summary>
        public async Task Monitor(CancellationToken cancellationToken)
        {
            var closereg = cancellationToken.Register(Dispose);
            try
            {
                await ConnectionTask;
                await Task.Run(Update);
                await ConnectionFailedTask.Task;
            }
            finally
            {
                closereg.Dispose();
            }
        }

        bool TlsCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Accepts a certificate without policy errors. A certificate with errors is accepted
            // only when validation is turned off in the profile.
            if (sslPolicyErrors == SslPolicyErrors.None) return true;
            if (!validateServerSSLCertificate) return true;
            return false;
        }

        private void RpcUpdate(object sender, Tuple<string, JsonElement> e)
        {
            var method = e.Item1;
            var param = e.Item2;
            if (method == "blockchain.headers.subscribe")
            {
                // Each notification schedules a separate `Update`. These calls queue behind
                // `wallet.syncLock` rather than running at the same time.
                currentBlockHeight = param[0].GetProperty("height").GetUInt32();
                Task.Run(Update);
            }
            else if (method == "blockchain.scripthash.subscribe")
            {
                // Notifications for scripthashes not yet subscribed through `Update` are ignored.
                if (addressInfoByScript.TryGetValue(param[0].GetString(), out var addrinfo))
                {
                    addrinfo.RemoteState = param[1].GetString();
                    Task.Run(Update);
                }
            }
        }

        /// <summary>
        /// Walks back from the local tip, comparing each stored checkpoint hash with the server's
        /// header at that height. The walk stops at the first match, at a missing checkpoint, or on
        /// cancellation. Each mismatch rolls the database back with `ForkAt`.
        /// </summary>
        private void CheckChainFork()
        {
            int height = wallet.database.GetTipHeight();
            IsBackendSyncing = true;
            int setCheckpointBackOff = 0;
            int setCheckpointBackOffStep = 1;
            while (height > 0)
            {
                if (wallet.cancelSyncToken.IsCancellationRequested)
                    break;
                var checkpoint = wallet.database.GetBlockCheckpoint(height, false);
                if (checkpoint == null)
                {
                    height = 0;
                    break;
                }
                // Blocks synchronously on the RPC call, because this runs inside `Update`'s lock.
                var headerjson = rpc.Call("blockchain.block.header", checkpoint.Height, checkpoint.Height).Result;
                var serverheader = new BlockHeader(Encoders.Hex.DecodeData(headerjson.GetProperty("header").GetString()), PktMainNet);
                serverheader.PrecomputeHash(false, false);
                if (serverheader.GetHash() == checkpoint.Hash)
                    break;
                wallet.database.ForkAt(checkpoint.Height);
                // The post-increment means the step doubles on every twelfth mismatch. The first
                // 11 steps back by 1 height, the twelfth by 2, the next twelve by 2 until the step
                // becomes 4, and so on.
                if (setCheckpointBackOff++ > 10)
                {
                    setCheckpointBackOffStep = setCheckpointBackOffStep * 2;
                    setCheckpointBackOff = 0;
                }
                height = Math.Max(0, checkpoint.Height - setCheckpointBackOffStep);
            }
            IsBackendSyncing = false;
        }


        /// <summary>
        /// Returns the hash at `height`, using the first source that has it: the database, then
        /// uncommitted side-chain headers, then headers downloaded from the checkpoint at or below
        /// `height` up to the next checkpoint. The downloaded range is verified against that end
        /// checkpoint's hash.
        /// </summary>
        private uint256 EnsureBlockExists(SideChain chain, int height, CancellationToken cancellationToken)
        {
            var localhash = wallet.database.GetBlockHash(height);
            if (localhash != null)
                return localhash;

            if (height > chain.ForkHeight && height <= chain.Height)
            {
                chain.CommitOne(height);
                return chain.GetHash(height);
            }

            IsBackendSyncing = true;
            var checkpoint = wallet.GetBlockCheckpoint(height, false);
            // With no later checkpoint, headers are downloaded only up to `height` itself, and no
            // hash check follows.
            var endCheckpoint = wallet.GetBlockCheckpoint(height, true) ?? new BlockPointer(height, null);
            // Restarts the side chain from the checkpoint when it is below it, or when it forked
            // at or after the end checkpoint and so cannot reach the end.
            if (chain.Height < checkpoint.Height || chain.ForkHeight >= endCheckpoint.Height)
                chain.SetCheckpoint(checkpoint);
            while (chain.Height < endCheckpoint.Height)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var oldheight = chain.Height;
                GetBlockHeaders(chain, cancellationToken);
                // Stops when the server returns no new headers, so the loop cannot spin forever.
                if (oldheight == chain.Height)
                    break;
                // Commits the tip once the side chain is at least 1000 blocks beyond the database
                // tip and still below the target. This keeps the uncommitted range bounded on long
                // downloads.
                if (chain.Height < height && chain.Height >= wallet.database.GetTipHeight() + 1000)
                    chain.CommitOne(chain.Height);
            }

            if (endCheckpoint.Hash != null && chain.GetHash(endCheckpoint.Height) != endCheckpoint.Hash)
            {
                // Discards the whole side chain, so the next attempt starts from a checkpoint
                // again.
                chain.ForkAt(0);
                throw new InvalidDataException("Checkpoint mismatch");
            }

            chain.CommitOne(height);
            IsBackendSyncing = false;
            return chain.GetHash(height);
        }

        /// <summary>
        /// Marks every stored block from `markheight` up to `height - 1` as scanned, leaving
        /// `markheight` equal to `height`. For example, `markheight` 100 and `height` 103 marks
        /// 100, 101 and 102. Blocks whose height holds a watched transaction are marked `Relevant`.
        /// Heights with no stored hash are only skipped.
        /// </summary>
        private void MarkBlocksScanned(int height, ref int markheight, HashSet<int> relevantblocks)
        {
            while (height >= markheight + 1)
            {
                var hash = wallet.database.GetBlockHash(markheight);
                if (hash != null)
                {
                    wallet.database.SetBlockStatus(hash, relevantblocks.Contains(markheight) ? BlockStatus.Relevant : BlockStatus.Normal, BlockStatus.Scanned);
                }
                markheight++;
            }
        }

        #region INativeSyncPeer

        public bool IsBackendSyncing { get; private set; }

        /// <summary>
        /// True once `Connect` has finished and no connection failure has been recorded.
        /// </summary>
        public bool IsConnected => ConnectionTask.IsCompleted && !(ConnectionFailedTask.Task.IsCompleted || ConnectionFailedTask.Task.IsFaulted);

        public void SetWatchingDestinations(KeyValuePair<string, IDestination>[] destinations)
        {
            this.watchingdestinations = destinations;
        }

        public void Update()
        {
            lock (wallet.syncLock)
            {
                // Published on the wallet so that other code, including `CheckChainFork`, can stop
                // this sync.
                var cancelsync = CancellationTokenSource.CreateLinkedTokenSource(shutdownToken.Token);
                wallet.cancelSyncToken = cancelsync;
                try
                {
                    CheckChainFork();

                    int blockheight = (int)currentBlockHeight;
                    IsBackendSyncing = true;
                    Dictionary<uint256, int /*height*/> transactions = new Dictionary<uint256, int>();
                    foreach(var item in watchingdestinations)
                    {
                        if (cancelsync.IsCancellationRequested)
                            break;
                        var script = item.Value.ScriptPubKey;
                        // Electrum scripthash: the SHA-256 of the output script (`WitHash`), with
                        // the bytes reversed and written as hex.
                        var scriptstr = Encoders.Hex.EncodeData(((IEnumerable<byte>)script.WitHash.ToBytes()).Reverse().ToArray());
                        if (!addressInfoByScript.TryGetValue(scriptstr, out var addrinfo))
                        {
                            // The first sight of an address subscribes to it. `LocalState` is
                            // still null here, so its history is always fetched once.
                            var remotestate = rpc.Call("blockchain.scripthash.subscribe", scriptstr).Result;
                            addrinfo = new AddressInfo()
                            {
                                Destination = item.Value,
                                Script = scriptstr,
                                RemoteState = remotestate.GetString()
                            };
                            addressInfoByScript[scriptstr] = addrinfo;
                        }
                        else if (addrinfo.RemoteState == addrinfo.LocalState)
                        {
                            // No need to update 
                            continue;
                        }

                        // Records the status as processed before fetching history. A status change
                        // that arrives during the fetch therefore differs again and triggers
                        // another pass.
                        addrinfo.LocalState = addrinfo.RemoteState;
                        var history = rpc.Call("blockchain.scripthash.get_history", scriptstr).Result;

                        foreach (var tx in history.EnumerateArray())
                        {
                            if (cancelsync.IsCancellationRequested)
                                break;
                            var hash = uint256.Parse(tx.GetProperty("tx_hash").GetString());
                            int height = tx.GetProperty("height").GetInt32();
                            // Electrum reports unconfirmed transactions at height 0, and sometimes
                            // negative. Mapping 0 to -1 keeps them out of the block-height paths,
                            // which only handle values above 0.
                            if (height == 0) height = -1; // Unconfirmed
                            // A transaction seen under several addresses keeps the height from the
                            // last history read.
                            transactions[hash] = height;
                        }
                    }

                    var sortedTransactions = transactions.ToList();
                    // Sorting by ascending height puts unconfirmed entries (-1) first, and lets
                    // blocks be marked scanned in order during the import loop.
                    sortedTransactions.Sort((a, b) => a.Value.CompareTo(b.Value));

                    // Retrieve block headers
                    SideChain chain = new SideChain(PktMainNet, wallet.database);
                    foreach (var tx in sortedTransactions)
                    {
                        if (cancelsync.IsCancellationRequested)
                            break;
                        if (tx.Value > 0)
                        {
                            EnsureBlockExists(chain, tx.Value, cancelsync.Token);
                        }
                    }
                    // Also ensures the server's current tip, so the final `MarkBlocksScanned` has
                    // hashes up to that height.
                    EnsureBlockExists(chain, blockheight, cancelsync.Token);
                    IsBackendSyncing = false;

                    HashSet<int> relevantblocks = new HashSet<int>(transactions.Values);

                    int scanheight = wallet.database.GetScanHeight();
                    foreach (var tx in sortedTransactions)
                    {
                        if (cancelsync.IsCancellationRequested)
                            break;
                        var newheight = tx.Value;

                        // Marks all blocks before this transaction's block as scanned before
                        // importing it. For an unconfirmed transaction the target is negative, so
                        // nothing is marked.
                        MarkBlocksScanned(newheight - 1, ref scanheight, relevantblocks);

                        // Re-imports when the stored height changed, for example after
                        // confirmation or a reorg, or when its block has not been marked scanned.
                        if (wallet.database.GetTransactionHeight(tx.Key) != newheight || !wallet.database.IsBlockScanned(tx.Value))
                        {
                            var blockhash = newheight > 0 ? wallet.database.GetBlockHash(newheight) : null;
                            var txjson = rpc.Call("blockchain.transaction.get", tx.Key.ToString()).Result;
                            var transaction = NBitcoin.Transaction.Load(Encoders.Hex.DecodeData(txjson.GetString()), PktMainNet);

                            // Each import runs in its own database transaction, rolled back if
                            // `ImportTransaction` throws.
                            wallet.database.BeginTransaction();
                            try
                            {
                                wallet.ImportTransaction(transaction, blockhash);
                                wallet.database.EndTransaction(true);
                            }
                            catch
                            {
                                wallet.database.EndTransaction(false);
                                throw;
                            }
                        }
                    }

                    if (cancelsync.IsCancellationRequested)
                        return;

                    // Skipped on cancellation, so blocks past the last imported transaction are
                    // not recorded as scanned.
                    MarkBlocksScanned(blockheight, ref scanheight, relevantblocks);
                }
                catch (OperationCanceledException)
                {
                    if (!cancelsync.IsCancellationRequested)
                        throw;
                }
                catch (AggregateException aec) when (aec.InnerException is OperationCanceledException)
                {
                    if (!cancelsync.IsCancellationRequested)
                        throw;
                }
                finally
                {
                    cancelsync = null;
                }
            }
        }
        #endregion

        /// <summary>
        /// Clearing every `LocalState` makes the next pass refetch every known address's history.
        /// Re-entering `syncLock` inside `Update` works because `lock` is reentrant on the same
        /// thread.
        /// </summary>
        public void BeginResync()
        {
            lock(wallet.syncLock)
            {
                foreach(var addr in addressInfoByScript.Values)
                {
                    addr.LocalState = null;
                }

                Update();
            }
        }

        protected void GetBlockHeaders(SideChain chain, CancellationToken cancellationToken)
        {
            // Asks for up to 1000 headers from the side chain's height through the server tip. For
            // example, a tip of 5000 and a side chain at 4500 gives a count of 501.
            int count = Math.Min(1000, (int)currentBlockHeight - chain.Height + 1);

            var response = rpc.Call("blockchain.block.headers", chain.Height, count, currentBlockHeight).Result;
            var headers = Encoders.Hex.DecodeData(response.GetProperty("hex").GetString());
            // Headers are 80 bytes each, and a trailing partial chunk is ignored.
            for (int pos = 0; pos + 80 <= headers.Length; pos += 80)
            {
                var headerbytes = new byte[80];
                Array.Copy(headers, pos, headerbytes, 0, 80);
                chain.SetTip(new BlockHeader(headerbytes, PktMainNet));
            }
        }

        public async Task BroadcastTransaction(NBitcoin.Transaction tx)
        {
            await rpc.Call("blockchain.transaction.broadcast", tx.ToHex());
        }
    }
}
