/*
 * Keeps a wallet's local database in step with the PKT main network through one peer connection at
 * a time. Monitor calls BeginConnect in a loop; each call resolves the configured host, tries the
 * shuffled addresses until one completes a handshake, and then runs MonitorResync on that peer
 * until it fails or shutdown is requested. MonitorResync calls Update at the start and whenever
 * the peer announces a block the database lacks. Update downloads headers, checks compact block
 * filters against the watched scripts, commits the results to a SideChain, and imports every block
 * the database lists for scanning. Update holds wallet.syncLock throughout, and Dispose takes the
 * same lock before releasing the peer.
 */
using NBitcoin;
using NBitcoin.Protocol;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NBitcoin.Protocol.Behaviors;
using System.Collections.Concurrent;
using NBitcoin.Altcoins;

namespace SelnoTro.WalletBackend
{
	/// <summary>
	/// The peer field is set only after a handshake succeeds, and BeginConnect clears it again when
	/// the monitor loop drops that peer.
	/// </summary>
	class NativeWalletBackend : INativeSyncPeer, IDisposable
	{
		protected static Network PktMainNet = PacketCrypt.Instance.Mainnet;
		/// <summary>
		/// This is the wait for each reply when reading headers or filters; running out of time
		/// counts as the peer having nothing more to send.
		/// </summary>
		static TimeSpan PollHeaderDelay = TimeSpan.FromMinutes(1);

		Node peer;
		LocalDatabaseWalletBackendBase wallet;
		/// <summary>
		/// Dispose cancels this token, and every wait and loop in this class is linked to it.
		/// </summary>
		protected readonly CancellationTokenSource shutdownToken = new CancellationTokenSource();
		/// <summary>
		/// These are the raw scriptPubKey bytes of the watched destinations, tested against each
		/// block's basic compact filter.
		/// </summary>
		byte[][] filterDestinations;
		string remote;

		public NativeWalletBackend(WalletProfile profile, LocalDatabaseWalletBackendBase wallet)
		{
			this.wallet = wallet;
			SetWatchingDestinations(wallet.watchingdestinations);
			// An empty or null URL falls back to the default seed host, which BeginConnect later
			// parses using the network's default port.
			remote = string.IsNullOrEmpty(profile.URL) ? "nodeseed.example" : profile.URL;
		}

		public void Dispose()
		{
			// Cancelling first makes a running Update stop, and taking syncLock afterwards keeps
			// the peer from being disposed while Update is still using it.
			this.shutdownToken.Cancel();
			lock (wallet.syncLock)
			{
				peer?.Dispose();
			}
		}

		/// <summary>
		/// This is an in-place Fisher–Yates shuffle. For three items it first swaps index 2 with a
		/// random index from 0 to 2, then swaps index 1 with index 0 or 1.
		/// </summary>
		private static void Shuffle<T>(IList<T> array)
		{
			Random rng = new Random();
			int n = array.Count;
			while (n > 1)
			{
				int k = rng.Next(n--);
				T temp = array[n];
				array[n] = array[k];
				array[k] = temp;
			}
		}

		public async Task Monitor(CancellationToken cancellationToken)
		{
			// Cancelling the caller's token runs Dispose on the thread pool, and the loop then
			// ends once the current BeginConnect returns.
			using (cancellationToken.Register(() => Task.Run(() => Dispose())))
			{
				while (!shutdownToken.IsCancellationRequested)
				{
					await BeginConnect();
				}
			}
		}

		private async Task BeginConnect()
		{
			NodeConnectionParameters connectionParameters = new NodeConnectionParameters();
			connectionParameters.Services |= NodeServices.NODE_WITNESS;
			connectionParameters.UserAgent = VersionPayload.GetNBitcoinUserAgent() + "selnotro:" + GetType().Assembly.GetName().Version.ToString(3) + "/";

			// Every resolved address is tried at most once per call, in shuffled order, so that
			// repeated calls do not always start with the same address.
			var tryEndpoints = await Utils.ParseEndpoint(remote, PktMainNet.DefaultPort).ResolveToIPEndpointsAsync();
			Shuffle(tryEndpoints);
			foreach (var tryEndpoint in tryEndpoints)
			{
				Console.WriteLine("Attempting to connect to {0}", tryEndpoint);
				using CancellationTokenSource cancel = CancellationTokenSource.CreateLinkedTokenSource(shutdownToken.Token);
				// The 30-second limit applies only to opening the socket; the handshake and ping
				// below are bound by the shutdown token alone.
				cancel.CancelAfter(30000);
				connectionParameters.ConnectCancellation = cancel.Token;
				Node peer = null;
				try
				{
					peer = await Node.ConnectAsync(PktMainNet, tryEndpoint, connectionParameters);
					if (peer.State != NodeState.Connected)
						throw new InvalidOperationException("Not connected");
					peer.VersionHandshake(shutdownToken.Token);
					peer.PingPong(shutdownToken.Token);
					// Only a peer that reaches HandShaked is stored; a failed one is disposed in
					// the catch block, and the next address is tried.
					if (peer.State != NodeState.HandShaked)
						throw new InvalidOperationException("Handshake failed");
					this.peer = peer;
					Console.WriteLine("Connected to {0}", peer.RemoteSocketEndpoint);
					break;
				}
				catch (Exception ex)
				{
					Console.WriteLine("Failed to connect to {0}: {1}", tryEndpoint, ex.Message);
					peer?.Dispose();
				}

				continue;
			}

			// When no address worked, the method waits 30 seconds and returns so that Monitor
			// retries; a shutdown during that wait ends it with an OperationCanceledException.
			if (this.peer == null)
			{
				await Task.Delay(TimeSpan.FromSeconds(30), shutdownToken.Token);
				return;
			}

			// This handler is added to each new peer. When the peer rejects a transaction, that
			// transaction is removed from the database's mempool.
			this.peer.MessageReceived += (sender, message) =>
			{
				if (message.Message.Payload is PacketCrypt.RejectPayload reject)
				{
					Console.Error.WriteLine("Reject {0} {1} {2} {3}", reject.Message, reject.Hash, reject.Code, reject.Reason);
					if (reject.Message == "tx")
					{
						wallet.database.DropMempoolTransaction(reject.Hash);
					}
				}
			};

			// If we were disconnected, just go, prob from waking up from sleeep
			if (this.peer.State == NodeState.Connected)
			{
				this.peer.VersionHandshake(shutdownToken.Token);
			}
			try
			{
				// Either caught exception disposes the peer and clears it, so the next
				// BeginConnect starts a new connection; any other exception leaves this method.
				await Task.Run(() => MonitorResync());
				// The peer went away without an error; it is dropped as after one.
				this.peer.Dispose();
				this.peer = null;
			}
			catch (InvalidOperationException ex)
			{
				this.peer.Dispose();
				Console.Error.WriteLine("Lost peer: {0}", ex.Message);
				this.peer = null;
			}
			catch (OperationCanceledException ex)
			{
				Console.Error.WriteLine("Lost peer: {0}", ex.Message);
				this.peer.Dispose();
				this.peer = null;
			}
		}

		void MonitorResync()
		{
			// The first Update runs before the inventory listener exists, and the second catches
			// up on blocks that arrived while the first was running.
			Update();
			using (var invListener = new FilteredIncomingPayloadListener<InvPayload>(peer))
			{
				Update();
					
				while (peer.State == NodeState.HandShaked && !shutdownToken.IsCancellationRequested)
				{
					foreach (var inv in invListener.ReceivePayload(shutdownToken.Token).Inventory)
					{
						// A height below zero means the database does not know the block; one
						// Update is run for each inventory message, however many new blocks it
						// lists.
						if (inv.Type == InventoryType.MSG_BLOCK &&
							wallet.database.GetBlockHeight(inv.Hash) < 0)
						{
							Update();
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Sends a single getheaders request and then reads replies. It returns when a reply is
		/// empty or none arrives within PollHeaderDelay, and it rethrows only when the caller's
		/// token was cancelled. It stops after the first reply that moves the tip, leaving any
		/// remaining headers to the next pass of Update.
		/// </summary>
		protected void GetBlockHeaders(SideChain chain, CancellationToken cancellationToken)
		{
			using (var listener = new FilteredIncomingPayloadListener<HeadersPayload>(peer))
			{
				var locator = GetBlockLocator(chain, chain.Height);
				peer.SendMessageAsync(new GetHeadersPayload() { BlockLocators = locator });
				while (!cancellationToken.IsCancellationRequested)
				{
					HeadersPayload message = null;
					using (var delayCancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
					{
						delayCancel.CancelAfter(PollHeaderDelay);
						try
						{
							message = listener.ReceivePayload(delayCancel.Token);
						}
						catch (OperationCanceledException)
						{
							if (cancellationToken.IsCancellationRequested)
								throw;
							return;
						}
					}
					if (message.Headers.Count == 0)
					{
						// Peer knows nothing new
						return;
					}
					else
					{
						// Import headers, stop downloading headers if we set any of them as the tip.
						bool tipChanged = false;
						foreach (var header in message.Headers)
						{
							// index the new side chains
							if (chain.SetTip(header))
							{
								tipChanged = true;
							}
						}
						if (tipChanged)
						{
							// Header is updated, break and download the blocks
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Assuming a checkpoint exists at every height, height 100 gives hashes for heights 100
		/// down to 89, then 87, 83, 75 and so on, with the step doubling each time, until height 0.
		/// When no checkpoint is found, the genesis hash is added and the loop ends.
		/// </summary>
		private static BlockLocator GetBlockLocator(SideChain chain, int height)
		{
			int step = 1;
			var blocks = new List<uint256>();
			while (true)
			{
				var checkpoint = chain.GetCheckpoint(height, false);
				if (checkpoint == null)
					checkpoint = new BlockPointer(0, PktMainNet.GenesisHash);
				blocks.Add(checkpoint.Hash);

				height = checkpoint.Height;
				if (height == 0)
					break;

				height = Math.Max(height - step, 0);
				// bitcoind takes with multiplied steps every 10, so the lock is smaller with larger scans
				if (blocks.Count > 10)
					step *= 2;
			}
			return new BlockLocator() { Blocks = blocks };
		}

		protected BlockPointer[] FilterBlockList(BlockPointer[] blocks, byte[][] filterData, CancellationToken cancellationToken)
		{
			// Without watched scripts nothing can match, so no block needs to be fetched.
			if (filterData.Length == 0)
				return new BlockPointer[0];

			var ret = new List<BlockPointer>();
			foreach (var group in blocks.Partition(500))
			{
				var matches = new Dictionary<uint256, int>();
				using (var listener = new FilteredIncomingPayloadListener<CompactFilterPayload>(peer))
				{
					// One request covers a whole group of up to 500 blocks, from the first block's
					// height to the last block's hash. Each entry starts at -1, meaning not yet
					// answered.
					peer.SendMessageAsync(new GetCompactFiltersPayload(FilterType.Basic, (uint)group.First().Height, group.Last().Hash));

					foreach (var item in group)
						matches[item.Hash] = -1;

					using (var delayCancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
					{
						delayCancel.CancelAfter(PollHeaderDelay);
						// This later call resets the timer, so each group waits at most 30
						// seconds; a timeout only ends the reading for that group.
						delayCancel.CancelAfter(TimeSpan.FromSeconds(30));

						while (!cancellationToken.IsCancellationRequested)
						{
							CompactFilterPayload filter;
							try
							{
								filter = listener.ReceivePayload(delayCancel.Token);
							}
							catch (OperationCanceledException)
							{
								break;
							}
							if (filter.FilterType == FilterType.Basic && matches.ContainsKey(filter.BlockHash))
							{
								var filterCheck = new GolombRiceFilter(filter.FilterBytes);

								// The basic filter is keyed with the first 16 bytes of the block
								// hash.
								var blockFilterKey = filter.BlockHash.ToBytes().Take(16).ToArray();

								if (filterCheck.MatchAny(filterData, blockFilterKey))
								{
									matches[filter.BlockHash] = 1;
								}
								else
								{
									matches[filter.BlockHash] = 0;
								}
								// we have all the matches we requested, we are done with this batch of requests
								if (matches.All(x => x.Value != -1))
									break;
							}
						}
					}
				}
				// Blocks whose filter never arrived stay at -1 and are kept, so a block is dropped
				// only when its filter proves there is no match.
				ret.AddRange(group.Where(x => matches[x.Hash] != 0));
			}

			return ret.ToArray();
		}

		protected IEnumerable<Block> GetBlocks(BlockPointer[] blocks, CancellationToken cancellationToken)
		{
			// Blocks are requested lazily, 500 hashes per request.
			foreach (var group in blocks.Partition(500))
				foreach (var block in peer.GetBlocks(group.Select(ptr => ptr.Hash), cancellationToken))
					yield return block;
		}

		public bool IsBackendSyncing { get; private set; }
		public bool IsConnected => peer?.IsConnected ?? false;

		public void SetWatchingDestinations(KeyValuePair<string, IDestination>[] destinations)
		{
			this.filterDestinations =
				destinations
				.Select(x => x.Value.ScriptPubKey.ToBytes())
				.ToArray();
		}

		/// <summary>
		/// NOTE locks <see cref="wallet.sync"/> to start and finish, to be synchronised with the chain state
		/// </summary>
		private void Update()
		{
			lock (wallet.syncLock)
			{
				// The linked token is stored on the wallet so that a sync can be cancelled through
				// the wallet as well as by shutdown.
				wallet.cancelSyncToken = CancellationTokenSource.CreateLinkedTokenSource(shutdownToken.Token);
				var cancellationToken = wallet.cancelSyncToken.Token;
				try
				{
					if (wallet.cancelSyncToken.IsCancellationRequested)
						return;

					var chain = new SideChain(PktMainNet, wallet.database);
					// Each pass repeats until the tip does not change.
					while (!cancellationToken.IsCancellationRequested)
					{
						var oldTip = chain.TipPointer;

						IsBackendSyncing = true;

						GetBlockHeaders(chain, cancellationToken);
						// Heights from ForkHeight+1 to Height are scanned in batches of 1000. For
						// example, with a fork height of 1000 and a height of 2500, the batches
						// are 1001–2000 and 2001–2500. A batch with no matches commits only its
						// last height, as false.
						int i = chain.ForkHeight + 1;
						while (i <= chain.Height)
						{
							// Segment the next list of blocks to scan
							var blocksToScan = new List<BlockPointer>();
							while (blocksToScan.Count < 1000 && i <= chain.Height)
								blocksToScan.Add(new BlockPointer(i, chain.GetHash(i++)));

							var matchingBlocks = FilterBlockList(blocksToScan.ToArray(), this.filterDestinations, cancellationToken);
							foreach (var match in matchingBlocks)
								chain.CommitOne(match.Height, true);
							if (matchingBlocks.Length == 0)
								chain.CommitOne(i - 1, false);
						}
						if (chain.Height != chain.ForkHeight)
							chain.CommitOne(-1, true);

						IsBackendSyncing = false;

						while (!cancellationToken.IsCancellationRequested)
						{
							// The database's scan list is read in pages of 100 until it is empty.
							// Downloaded blocks that were not requested are ignored.
							var filterMatchList = wallet.database.GetBlocksToScan(100);
							if (filterMatchList.Length == 0)
								break;
							foreach (var block in GetBlocks(filterMatchList, cancellationToken))
							{
								var blockId = block.GetHash();
								if (filterMatchList.Any(x => x.Hash == blockId))
								{
									wallet.ImportBlock(block);
									if (cancellationToken.IsCancellationRequested)
										break;
								}
							}
						}

						if (chain.TipPointer == oldTip)
						{
							break;
						}
					}
				}
				catch (OperationCanceledException) when (!wallet.cancelSyncToken.IsCancellationRequested)
				{
					throw;
				}
				catch (OperationCanceledException) when (wallet.cancelSyncToken.IsCancellationRequested) { }
				finally
				{
					wallet.cancelSyncToken = null;
				}
			}
		}

		public void BeginResync()
		{
			// This runs on the caller's thread and blocks until syncLock is free and the sync
			// completes.
			Update();
		}

		public async Task BroadcastTransaction(NBitcoin.Transaction tx)
		{
			// After sending the transaction, the method asks the peer's mempool for its hash
			// within 5 seconds. If the hash is missing it throws InvalidOperationException; if the
			// wait is cancelled it throws TimeoutException.
			await peer.SendMessageAsync(tx.CreatePayload());
			var txhash = tx.GetHash();
			using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(shutdownToken.Token);
			cancellation.CancelAfter(5000);
			try
			{
				if (!(await Task.Run(() => peer.GetMempool(cancellation.Token))).Contains(txhash))
					throw new InvalidOperationException("Transaction could not be broadcast, please wait a few minutes for confirmation and try again if the transaction does not appear");
			}
			catch (OperationCanceledException)
			{
				throw new TimeoutException("Validation of the transaction timed out, please wait a few minutes for confirmation and try again if the transaction does not appear");
			}
		}
	}
}
