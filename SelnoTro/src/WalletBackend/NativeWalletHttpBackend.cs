using Konscious.Security.Cryptography;
using NBitcoin;
using NBitcoin.Altcoins;
using NBitcoin.RPC;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SelnoTro.WalletBackend
{
	internal class NativeWalletHttpBackend : INativeSyncPeer, IDisposable
	{

		public NativeWalletHttpBackend(WalletProfile profile, LocalDatabaseWalletBackendBase wallet)
		{
			this.wallet = wallet;

			SetWatchingDestinations(wallet.watchingdestinations);
		}

		public async Task Monitor(CancellationToken cancellationToken)
		{
			using var cancelRegistration = cancellationToken.Register(Dispose);

			try
			{
				await Task.Run(MonitorResync);
			}
			catch (Exception ex)
			{
				IsConnected = false;

				new AggregateException(ex).Handle((ex2) => (ex2 is InvalidOperationException || ex2 is OperationCanceledException) && shutdownToken.IsCancellationRequested);
			}
		}

		/// <inheritdoc />
		public void Dispose()
		{
			// If we're already pending a resync it's safe to cancel it.
			shutdownToken.Cancel();
		}

		private void MonitorResync()
		{
			// Previously we would use the websockets endpoint, but this has issues, because there's no scripts
			// active which rebroadcast any backlog of transactions which have aged off, so instead we're going
			// to iterate on a 1-second basis.
			while (!shutdownToken.IsCancellationRequested)
			{
				var raw = GetUrlBinary("http://master.chaindata.example/chaindata/pkt/tip");

				if (raw.Length == 0)
				{
					// Sleep for one second, we'll try again in a second.
					Thread.Sleep(1000);
					continue;
				}

				IsConnected = true;

				var hash = new uint256(raw, false);

				var loc_hash_height = wallet.database.GetBlockHeight(hash);
				var loc_tip_height = wallet.database.GetTipHeight();
				var loc_scan_height = wallet.database.GetScanHeight();

				if (loc_hash_height != -1
					&& loc_hash_height <= loc_tip_height
					&& loc_scan_height == loc_tip_height)
				{
					Thread.Sleep(1000);
					continue;
				}

				Update();
			}
		}

		protected void GetBlockHeaders(SideChain chain, CancellationToken cancellationToken)
		{
			// This attempts to get wayback back to the last known block, assuming a fork.
			int failCount = 0;
			int backStride = 1;

			for (int bisector = chain.Height; bisector > 0; bisector = chain.GetCheckpoint(bisector, false).Height)
			{
				if (cancellationToken.IsCancellationRequested)
					break;
				var remHash = GetUrlBinaryRange($"http://master.chaindata.example/chaindata/pkt/hashes", bisector * 32, 32);
				if (remHash != null && new uint256(remHash, false) == chain.GetHash(bisector)) // The chains agree at this position.
					break;

				// Otherwise we gotta keep walking, we could binary search this but need to prove this all works first.
				chain.ForkAt(bisector);
				
				if (failCount++ > 10)
                {
					backStride *= 2;
					failCount = 0;
                }

				bisector = Math.Max(0, bisector - backStride);
			}

			if (cancellationToken.IsCancellationRequested)
				return;

			var lastTip = chain.Height;
			var knownLimit = lastTip + 1000;

			// This downloads all headers we don't have
			foreach (var headerBytes in GetUrlBinaryChunks("http://master.chaindata.example/chaindata/pkt/headers", 80, lastTip, knownLimit))
			{
				if (cancellationToken.IsCancellationRequested)
					return;
				var header = new BlockHeader(headerBytes, PktMainNet);

				// Attempt to commit
				chain.SetTip(header);
			}
		}

		protected BlockPointer[] FilterBlockList(BlockPointer[] blocks, byte[][] filterData, CancellationToken cancellationToken)
		{
			var result = new List<BlockPointer>();

			// If we have nothing to filter, just leave
			if (filterData == null || filterData.Length == 0 || blocks.Length == 0)
				return result.ToArray();

			int blockBase = blocks.First().Height;
			int blockTip = blocks.Last().Height;

			// Load blocks from the index to obtain their ranges
			for (int b = blockBase; b <= blockTip;)
			{
				int rangeBase = b;
				int rangePush = Math.Min(1000, blockTip - rangeBase + 1) + 1;

				byte[] cindex = GetUrlBinaryRange($"http://master.chaindata.example/chaindata/pkt/cfilters.idx", rangeBase * 4, rangePush * 4);

				if (cindex == null || cindex.Length != rangePush * 4)
					return blocks;

				int rangeMin = BitConverter.ToInt32(cindex, 0);
				int rangeMax = BitConverter.ToInt32(cindex, cindex.Length - 4);

				int lastOffset = rangeMin;
				byte[] cfdata = GetUrlBinaryRange($"http://master.chaindata.example/chaindata/pkt/cfilters.dat", rangeMin, rangeMax - rangeMin);

				for (;b <= blockTip; b++)
				{
					if (cancellationToken.IsCancellationRequested)
						throw new OperationCanceledException();
					
					int blockOffset = b - rangeBase;

					if (blockOffset * 4 + 4 >= cindex.Length)
						break;

					rangeMin = BitConverter.ToInt32(cindex, blockOffset * 4);
					rangeMax = BitConverter.ToInt32(cindex, blockOffset * 4 + 4);

					uint256 hash = blocks[b - blockBase].Hash;
					var bdata = new byte[rangeMax - rangeMin];
					Array.Copy(cfdata, rangeMin - lastOffset, bdata, 0, bdata.Length);

					var filter = new GolombRiceFilter(bdata);

					if (filter.MatchAny(filterData, hash.ToBytes(true).Take(16).ToArray()))
						result.Add(blocks[b - blockBase]);
				}
			}

			return result.ToArray();
		}

		protected BlockPointer[] FilterBlockListOld(BlockPointer[] blocks, byte[][] filterData, CancellationToken cancellationToken)
		{
			var result = new List<BlockPointer>();

			foreach (var blockData in GetUrlsBytesOrdered(
				blocks.Select(block => new KeyValuePair<BlockPointer, string>(block, $"http://master.chaindata.example/chaindata/pkt/cfilters/{block}"))))
			{
				if (cancellationToken.IsCancellationRequested)
					throw new OperationCanceledException();

				var filter = new GolombRiceFilter(blockData.Value);

				if (filter.MatchAny(filterData, blockData.Key.Hash.ToBytes(true).Take(16).ToArray()))
					result.Add(blockData.Key);
			}


			return result.ToArray();
		}

		protected IEnumerable<Block> GetBlocks(BlockPointer[] blocks, CancellationToken cancellationToken)
		{
			// Download all blocks in the range requested
			foreach (var block in GetUrlsBytesOrdered(
				blocks.Select(info => new KeyValuePair<uint256, string>(info.Hash, $"http://master.chaindata.example/chaindata/pkt/blocks/{info.Hash}"))
				))
			{
				if (cancellationToken.IsCancellationRequested)
					break;

				yield return Block.Load(block.Value, PktMainNet);
			}
		}

		private static async Task<KeyValuePair<T, byte[]>> GetUrlBytesAsync<T>(KeyValuePair<T, string> req)
		{
			// Sometimes this request fails on pooled connections and weird times.
			int attempt = 0;
			while (true)
			{
				try
				{
					HttpWebRequest request = (HttpWebRequest)WebRequest.Create(req.Value);
					request.Method = "GET";
					using WebResponse response = await request.GetResponseAsync().ConfigureAwait(false);
					using Stream output = response.GetResponseStream();
					using MemoryStream copy = new MemoryStream();
					await output.CopyToAsync(copy);

					return new KeyValuePair<T, byte[]>(req.Key, copy.ToArray());
				}
				catch (Exception ex)
				{
					if (!(ex is IOException || ex is WebException))
						throw;

					if (attempt >= 10)
						throw;

					if (attempt > 2)
						await Task.Delay(500);
				}

				attempt++;
			}
		}

		public static IEnumerable<KeyValuePair<T, byte[]>> GetUrlsBytesOrdered<T>(
			IEnumerable<KeyValuePair<T, string>> urls)
		{
			Queue<KeyValuePair<T, string>> requestqueue = new Queue<KeyValuePair<T, string>>(urls);
			Queue<Task<KeyValuePair<T, byte[]>>> downloadqueue = new Queue<Task<KeyValuePair<T, byte[]>>>();

			while (requestqueue.Count > 0 || downloadqueue.Count > 0)
			{
				while (downloadqueue.Count < 4 && requestqueue.Count > 0)
					downloadqueue.Enqueue(GetUrlBytesAsync<T>(requestqueue.Dequeue()));

				// As long as we have things to download, we need to sequence-deliver the next thing in the download queue.
				// This should be instant, since the left-most member should always complete first.
				yield return downloadqueue.Dequeue().Result;
			}
		}

		/// <inheritdoc />
		public Task<string> GetDebugInfo()
			=> Task.FromResult(string.Empty);

		/// <inheritdoc />
		public async Task BroadcastTransaction(NBitcoin.Transaction tx)
		{
			var txbytes = tx.ToBytes();

			var request = WebRequest.CreateHttp("https://www.chaindata.example/api/tx");
			request.Method = "PUT";

			using (var stream = await request.GetRequestStreamAsync())
				await stream.WriteAsync(txbytes, 0, txbytes.Length);

			using (var response = await request.GetResponseAsync())
			using (var stream = response.GetResponseStream())
				await JsonDocument.ParseAsync(stream);
		}

		public static byte[] GetUrlBinary(string url)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
			request.Method = "GET";

			using (WebResponse response = request.GetResponse())
			using (Stream output = response.GetResponseStream())
			using (MemoryStream copy = new MemoryStream())
			{
				output.CopyTo(copy);
				return copy.ToArray();
			}
		}

		public static byte[] GetUrlBinaryRange(string url, int offset, int length)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
			request.Method = "GET";

			// length == -1 -> do infinite download
			if (length == -1)
				request.AddRange(offset);
			else
				request.AddRange(offset, offset + length - 1);

			WebResponse response;

			try
			{
				response = request.GetResponse();
			}
            catch (WebException ex)
            {
				// Assign this exception, should've got an HTTP error.
				var httpWebResponse = ex.Response as HttpWebResponse;

				if (httpWebResponse != null && httpWebResponse.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
					// This gets returned when we requested past the range.
					// Assume nothing is out there attached to this yet.
					httpWebResponse.Dispose();
					return null;
				}

				throw;
			}

			using (response)
			using (Stream output = response.GetResponseStream())
			using (MemoryStream copy = new MemoryStream())
			{
				output.CopyTo(copy);
				return copy.ToArray();
			}
		}

		private IEnumerable<byte[]> GetUrlBinaryChunks(string url, int chunksize, int offset, int count)
		{
			// Sometimes, we don't know what the limit of a file is, so we need to do a special "infinite download" URL
			// it will read until it hits EOF.
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
			request.Method = "GET";

			// length == -1 -> do infinite download
			if (count == -1)
				request.AddRange(offset * chunksize);
			else
				request.AddRange(offset * chunksize, (offset * chunksize) + (count * chunksize) - 1);

			WebResponse response;

			try
			{
				response = request.GetResponse();
			}
			catch (WebException ex)
			{
				var httpWebResponse = ex.Response as HttpWebResponse;

				if (httpWebResponse != null && httpWebResponse.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && count == -1)
				{
					yield break;
				}

				throw;
			}

			using (response)
			using (Stream output = response.GetResponseStream())
			{
				// We don't know how much there is, but they're in chunks, each being the same size.
				// so read until we get to chunksize bytes and yield each time
				while (true)
				{

					var chunk = new byte[chunksize];
					for(int i = 0; i < chunksize; )
                    {
						int bytesRead = output.Read(chunk, i, chunksize - i);

						if (bytesRead <= 0)
							yield break;
						
						i += bytesRead;
					}

					yield return chunk;
				}
			}
		}

		/// <inheritdoc />
		public bool IsBackendSyncing { get; private set; }

		/// <inheritdoc />
		public bool IsConnected { get; private set; }

		/// <inheritdoc />
		public void SetWatchingDestinations(KeyValuePair<string, IDestination>[] destinations)
		{
			filterDestinations = destinations.Select(x => x.Value.ScriptPubKey.ToBytes()).ToArray();
		}

		public void Update()
		{

			lock (wallet.syncLock)
			{
				wallet.cancelSyncToken = CancellationTokenSource.CreateLinkedTokenSource(shutdownToken.Token);
				var cancellationToken = wallet.cancelSyncToken.Token;

				try
				{
					if (wallet.cancelSyncToken.IsCancellationRequested)
						return;

					var chain = new SideChain(PktMainNet, wallet.database);

					while (!cancellationToken.IsCancellationRequested)
					{
						var old_tip = chain.TipPointer;

						IsBackendSyncing = true;

						// Ensure we have block headers. Download as many as we need. We cannot download a block or a
						// cfilter if we do not have a validated tip.
						GetBlockHeaders(chain, cancellationToken);

						// Next, we're going to filter all blocks and search for desirable ones.
						var filterBase = chain.ForkHeight + 1;

						while (filterBase <= chain.Height)
						{
							var blockBuf = new List<BlockPointer>();

							for (; blockBuf.Count < 1000 && filterBase <= chain.Height; filterBase++)
								blockBuf.Add(new BlockPointer(filterBase, chain.GetHash(filterBase)));

							var blockList = FilterBlockList(blockBuf.ToArray(), filterDestinations, cancellationToken);

							foreach (var block in blockList)
                            {
								// We don't run the risk of an unbounded execution loop here because GetBlocksToScan will start one sooner, so this only
								// ever commits the lowest impacted block, and even then only a few blocks.
								chain.CommitOne(block.Height);
                            }

							// None found, commit last block
							if (blockList.Length == 0)
								chain.CommitOne(filterBase - 1);
						}

						if (chain.Height != chain.ForkHeight)
							chain.CommitOne();

						IsBackendSyncing = false;

						// Download these requested blocks and feed them into the wallet and commit it
						while (!cancellationToken.IsCancellationRequested)
						{
							var filterBlocks = wallet.database.GetBlocksToScan(100);

							if (filterBlocks.Length == 0)
								break;

							foreach (var block in GetBlocks(filterBlocks, cancellationToken))
							{
								var blockHash = block.GetHash();

								if (filterBlocks.Any(x => x.Hash == blockHash))
								{
									wallet.ImportBlock(block);

									if (cancellationToken.IsCancellationRequested)
										break;
								}
							}
						}

						// Are we unchanged? We need to check this in case we had to handle a reorg somewhere, and we were pushed
						// back in time at some point along the way. We want to continue updating until everything is considered
						// stable.
						if (chain.TipPointer == old_tip)
							break;
					}
				}
				catch (OperationCanceledException)
                {
					// We only want to forward this up if we were canceled by something off our scope,
					// otherwise this just restarts the update process.

					if (!wallet.cancelSyncToken.IsCancellationRequested)
						throw;
				}
				finally
				{
					wallet.cancelSyncToken = null;
				}
			}
		}

		public void BeginResync()
		{
			Update();
		}

		protected static Network PktMainNet =
			PacketCrypt.Instance.Mainnet;

		private readonly CancellationTokenSource shutdownToken = new CancellationTokenSource();

		private LocalDatabaseWalletBackendBase wallet;
		private byte[][] filterDestinations;
	}

	// Side-chain for single sync
	internal class SideChain
	{
		public SideChain(Network network, SQLiteWalletDatabase parent)
		{
			this.network = network;
			this.parent = parent;
			this.baseHeight = parent.GetScanHeight();
		}

		public void SetCheckpoint(BlockPointer checkpoint)
        {
			baseHeight = checkpoint.Height;
			baseHash = checkpoint.Hash;
			Clear();
        }

		private void Clear()
        {
			hashes.Clear();
			headers.Clear();
			heights.Clear();
		}

		private int GetHeight(uint256 hash)
        {
			if (heights.TryGetValue(hash, out int height))
				return height;
			if ((height = parent.GetBlockHeight(hash)) >= 0)
				return height;
			if (baseHash != null && hash == baseHash)
				return baseHeight;
			if (hash == network.GenesisHash)
				return 0;
			return -1;
        }

		public bool SetTip(BlockHeader header)
        {
			// Attempt to insert the next block as a new tip.
			var headerHash = header.GetHash();
			int prevheight;

			// If the thing already exists, we're done here.
			if (heights.ContainsKey(headerHash))
				return true;

			// First, do we have the previous block? Advance the chain if it matches.
			if (heights.TryGetValue(header.HashPrevBlock, out prevheight))
			{
				++prevheight;
				// Yes. Now, we do know unambiguously that we need to revert the current sidechain
				ForkAt(prevheight);

				// Add the thing, it connects properly
				hashes.Add(headerHash);
				headers.Add(header);
				heights.Add(headerHash, prevheight);
				return true;
			}

			// If we end up reverting, the new point OF the fork is the block we're adding.
			if ((prevheight = GetHeight(headerHash)) >= 0)
			{
				// Yes, reset.
				Clear();
				baseHeight = prevheight - 1;
				baseHash = header.HashPrevBlock;
				hashes.Add(headerHash);
				headers.Add(header);
				heights.Add(headerHash, prevheight);
				return true;
			}

			// If we end up attaching against something else in another sidechain.
			if ((prevheight = GetHeight(header.HashPrevBlock)) >= 0)
			{
				// Yes, there's a sidechain. Use it.
				Clear();
				baseHeight = prevheight;
				baseHash = header.HashPrevBlock;
				// One higher than this attached thing
				++prevheight;
				// Link it, make it proper
				hashes.Add(headerHash);
				headers.Add(header);
				heights.Add(headerHash, prevheight);
				return true;
			}

			// Link basically failed, no known attachment.
			return false;
        }

		public void CommitAll(int stopHeight = -1)
        {
			// Use current tip if unspecified
			if (stopHeight == -1)
				stopHeight = Height;

			// Commit everything
			for (int height = baseHeight + 1; height <= stopHeight; height++)
            {
				parent.SetBlockHeader(height, hashes[(height - baseHeight - 1)], headers[(height - baseHeight - 1)], 0, 2);
				heights.Remove(hashes[(height - baseHeight - 1)]);
            }

			// Purge everything we committed
			hashes.RemoveRange(0, stopHeight - baseHeight);
			headers.RemoveRange(0, stopHeight - baseHeight);
			// Update the base
			baseHeight = stopHeight;
			baseHash = null;
        }

		/// <summary>
		/// Commit a single block
		/// </summary>
		/// <param name="stopHeight">The height of the block to commit. Uses top of chain if not set.</param>
		/// <param name="scan">if true, sets this block to be scanned again if a backup is done, if false, the block will not be scanned or imported again.</param>
		public void CommitOne(int stopHeight = -1, bool scan = true)
        {
			// Use current tip if unspecified
			if (stopHeight == -1)
				stopHeight = Height;

			while (true)
            {
				// peek at the previous height, we must be attached to it (or start at a base that is consensus)
				var checkpoint = this.parent.GetBlockCheckpoint(stopHeight, false);

				// When we're committing a block at height N+2, without height N on file a block member at height N+1 must die.
				if (checkpoint != null && checkpoint.Height > this.baseHeight && checkpoint.Hash != this.GetHash(checkpoint.Height)) 
					parent.ForkAt(baseHeight + 1);
				else
					break;
            }

			// Commit this block, we should be reasonably assured this attaches to a checkpoint
			parent.SetBlockHeader(stopHeight, hashes[(stopHeight - baseHeight - 1)], headers[(stopHeight - baseHeight - 1)], scan ? 0 : BlockStatus.Scanned, 2);

			for (int height = baseHeight + 1; height <= stopHeight; height++)
				heights.Remove(hashes[(height - baseHeight - 1)]);

			// Purge everything we committed
			hashes.RemoveRange(0, stopHeight - baseHeight);
			headers.RemoveRange(0, stopHeight - baseHeight);
			// Update the base
			baseHeight = stopHeight;
			baseHash = null;
		}

		public int ForkHeight => baseHeight;

		/// <summary>
		/// Height of this pending tip
		/// </summary>
		public int Height => baseHeight + heights.Count;

		/// <summary>
		/// Hash of the tip of this sidechain
		/// </summary>
		public uint256 TipHash 
			=> hashes.Count > 0 ? hashes.Last() : parent.GetBlockHash(baseHeight);

		/// <summary>
		/// Block pointer of the tip of this sidechain
		/// </summary>
		public BlockPointer TipPointer => new BlockPointer(Height, TipHash);

		/// <summary>
		/// Return the hash of the block at this position. May return null if there's nothing there in the final chain.
		/// </summary>
		public uint256 GetHash(int height)
        {
			// Height must exceed base
			if (height <= baseHeight)
				return parent.GetBlockHash(height);

			height -= baseHeight + 1;

			// Height must not exceed sidechain
			if (height >= hashes.Count)
				return null;

			return hashes[height];
        }

		/// <summary>
		/// Return the header of the block at this position. May return null if there's nothing there in the final chain.
		/// </summary>
		public BlockHeader GetHeader(int height)
        {
			// Height must exceed base
			if (height <= baseHeight)
				return null;

			// Height must not exceed sidechain
			if (height > baseHeight + headers.Count)
				return null;

            return headers[height - baseHeight - 1];
        }

		/// <summary>
		/// Clean up the sidechain at this position
		/// </summary>
		public void ForkAt(int height)
        {
			// This isn't commitable (out of scope), attempt to revert hard
			if (height <= baseHeight)
			{
				var checkpoint = parent.GetBlockCheckpoint(height - 1, false);
				baseHeight = checkpoint?.Height ?? 0;
				baseHash = null;
				Clear();
				return;
			}

			height -= baseHeight + 1;

            for (int i = hashes.Count - 1; i >= height; i--)
            {
				// Remove anything later
				heights.Remove(hashes[i]);
				hashes.RemoveAt(i);
				headers.RemoveAt(i);
			}
		}

		/// <summary>
		/// Get a checkpoint pointer relative to the fork of this sidechain in either direction
		/// </summary>
		public BlockPointer GetCheckpoint(int target_height, bool forwards)
        {
			if (forwards)
            {
				// Lookup forwards

				// Not within scope
				if (target_height > Height)
					return null;
				// We're in the sidechain, new stuff
				if (target_height > baseHeight)
					return new BlockPointer(target_height, GetHash(target_height));
				// We're before the sidechain, return the checkpoint
				var cp = parent.GetBlockCheckpoint(target_height, true);
				if (cp.Height <= baseHeight)
					return cp;
				// The checkpoint was past the sidechain for some reason, factor in the sidechain so we can roll forwards
				if (hashes.Count > 0)
					return new BlockPointer(baseHeight + 1, hashes[0]);
				// The checkpoint is past the sidechain we STILL don't have a block for it
				return null;
            }
            else
            {
				// Lookup current
				if (target_height <= baseHeight)
					return parent.GetBlockCheckpoint(target_height, forwards);
				if (target_height <= Height)
					return new BlockPointer(target_height, GetHash(target_height));

				if (hashes.Count > 0)
                {
					// We have the tip of the sidechain
					return new BlockPointer(Height, TipHash);
                }
				// We can only hope for the common request, which is the block at this point. If this
				// doesn't exist, it is what it is.
				return parent.GetBlockCheckpoint(baseHeight, forwards);
            }
        }

		private Dictionary<uint256, int> heights = new Dictionary<uint256, int>();
		private List<uint256> hashes = new List<uint256>();
		private List<BlockHeader> headers = new List<BlockHeader>();

		private Network network;
		private SQLiteWalletDatabase parent;
		private int baseHeight;
		private uint256 baseHash;
	}
}
