/*
 * Mines announcements and sends them to pool handlers. PoolMiner's background poller downloads a
 * JSON work description, waiting up to ten seconds between polls, and from it picks handler URLs
 * and a target. It calls Start on an IAnnMiner whenever height, hash or target change. Found
 * announcements of 1024 bytes flow through BatchBuilder, which groups them by height and target
 * into batches. Every batch is queued on each AnnUploader, which posts it from the thread pool and
 * reports accepted, rejected and dropped counts back into PoolMiner's totals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;


namespace SelnoTro.Miner
{
	/// <summary>
	/// Runs the native announcement miner in this process on its own threads. The shared
	/// stopRequested field, guarded by stateLock, moves workers between running (0), paused (1) and
	/// exiting (2). Start and Stop wait until every worker is counted in idleThreads before the
	/// native request changes.
	/// </summary>
	class AnnMiner : IDisposable, IAnnMiner
	{
		public event Action<byte[]> AnnFound;

		/// <summary>
		/// Kept in a field so the delegate stays reachable for the garbage collector while native
		/// code holds its function pointer.
		/// </summary>
		AnnMiner_Callback callback;
		IntPtr handle;
		Thread[] threads;
		/// <summary>
		/// Number of workers currently outside AnnMiner_run; it equals threads.Length when all are
		/// paused or exiting.
		/// </summary>
		int idleThreads;


		unsafe delegate void AnnMiner_Callback (IntPtr callback_ctx, byte* ann_buf);

		[DllImport("packetcrypt", CallingConvention = CallingConvention.Cdecl)]
		static extern unsafe IntPtr AnnMiner_create (uint minerId, int threads, int enable_jit, 
			IntPtr callback_ctx, [MarshalAs(UnmanagedType.FunctionPtr)] AnnMiner_Callback ann_found);


		/// <summary>
		/// Byte layout passed to the native start call and also written raw to the separate-process
		/// miner: 4 + 4 + 32 + 32 + 4 + 4 + 32 = 112 bytes with Pack = 1, matching Size.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 112)]
		unsafe public struct AnnMiner_Request_t
		{
			public uint workTarget;
			public uint parentBlockHeight;
			public fixed byte parentBlockHash[32];
			public fixed byte signingKey[32];
			public uint contentType;
			public uint contentLen;
			public fixed byte contentHash[32];
		}

		/// <summary>
		/// The third argument points at stopRequested, so the native loop can see pause and exit
		/// requests made from managed code.
		/// </summary>
		[DllImport("packetcrypt", CallingConvention = CallingConvention.Cdecl)]
		static extern unsafe void AnnMiner_run (IntPtr miner, int index, int* stopRequested);

		[DllImport("packetcrypt", CallingConvention = CallingConvention.Cdecl)]
		static extern void AnnMiner_start (IntPtr ctx, ref AnnMiner_Request_t req, int version);

		[DllImport("packetcrypt", CallingConvention = CallingConvention.Cdecl)]
		static extern void AnnMiner_free (IntPtr miner);

		[DllImport("packetcrypt", CallingConvention = CallingConvention.Cdecl)]
		static extern void sodium_init ();

		/// <summary>
		/// A value of 0 lets workers enter the native run; starting at 1 keeps new workers parked
		/// until the first Start.
		/// </summary>
		int stopRequested = 1; // 1 = pause, 2 = exit
		object stateLock = new object();

		public unsafe AnnMiner (int numthreads, uint miner_id, bool enableJit)
		{
			// sodium_init is called before the native miner is created.
			sodium_init ();
			callback = AnnFoundCallback;
			handle = AnnMiner_create (miner_id, numthreads, enableJit ? 1 : 0, IntPtr.Zero, callback);
			threads = new Thread[numthreads];
			for (int i = 0; i < numthreads; i++) {
				threads [i] = new Thread (RunWorker);
				// Workers run at the lowest priority, so other threads of the process are
				// scheduled ahead of mining.
				threads [i].Priority = ThreadPriority.Lowest;
				threads [i].Start (i);
			}
		}

		/// <summary>
		/// Exiting needs every worker to leave AnnMiner_run and see 2, so the handle is freed only
		/// after all threads have been joined.
		/// </summary>
		public void Dispose ()
		{
			lock (stateLock) {
				stopRequested = 2;
				Monitor.PulseAll (stateLock);
			}
			foreach (Thread t in threads)
				t.Join ();
			if (handle != IntPtr.Zero) AnnMiner_free (handle);
			Running = false;
			handle = IntPtr.Zero;
		}

		/// <summary>
		/// On each pass a worker counts itself idle and pulses, so a waiting Start, Stop or Dispose
		/// rechecks idleThreads, and then it sleeps while paused. With state 0 it leaves the idle
		/// count and mines until AnnMiner_run returns.
		/// </summary>
		private unsafe void RunWorker (object state)
		{
			int i = (int)state;

			while (true) {
				lock (stateLock) {
					idleThreads++;
					Monitor.PulseAll (stateLock);
					while (stopRequested == 1) Monitor.Wait (stateLock);
					if (stopRequested == 2) break;
					idleThreads--;
				}

				// fixed pins this object for the call, so the pointer to stopRequested stays valid
				// while native code reads it.
				fixed (int* ptr = &stopRequested)
					AnnMiner_run (handle, i, ptr);

			}
		}

		public bool Running { get; private set; }

		public unsafe void Start (uint blockHeight, byte[] blockHashReverse, uint workTarget,
			byte[] signingKey, uint contentType, uint contentLen, byte[] contentHash)
		{
			// A zero handle means the miner was disposed or could not be created.
			if (handle == IntPtr.Zero) throw new InvalidOperationException ();

			AnnMiner_Request_t req = new AnnMiner_Request_t ();
			req.contentType = contentType;
			req.contentLen = contentLen;
			// A null content hash or signing key leaves that 32-byte field zero from the struct's
			// default value; blockHashReverse must hold at least 32 bytes.
			if (contentHash != null) {
				Marshal.Copy (contentHash, 0, (IntPtr)req.contentHash, 32);
			}
			Marshal.Copy (blockHashReverse, 0, (IntPtr)req.parentBlockHash, 32);

			req.parentBlockHeight = blockHeight;

			if (signingKey != null) {
				Marshal.Copy (signingKey, 0, (IntPtr)req.signingKey, 32);
			}
			req.workTarget = workTarget;

			// The new request reaches native code only while every worker is paused: the wait
			// below returns once idleThreads reaches the thread count. This also covers workers
			// started by the constructor that have not yet parked.
			lock (stateLock) {
				// set pause
				stopRequested = 1;
				Monitor.PulseAll (stateLock);

				// wait for all threads to become idle
				while (idleThreads != threads.Length) Monitor.Wait (stateLock);
			}

			// pause or resume mining
			AnnMiner_start (handle, ref req, 1);

			// release threads
			lock (stateLock) {
				// Setting 0 and pulsing lets each parked worker drop its idle count and re-enter
				// AnnMiner_run with the new request.
				stopRequested = 0;
				Monitor.PulseAll (stateLock);
			}
			Running = true;
		}

		/// <summary>
		/// Unlike Dispose, this leaves the threads alive and parked, so a later Start can resume
		/// them.
		/// </summary>
		public void Stop ()
		{
			Running = false;
			lock (stateLock) {
				// set pause
				stopRequested = 1;
				Monitor.PulseAll (stateLock);

				// wait for all threads to become idle
				while (idleThreads != threads.Length) Monitor.Wait (stateLock);
			}
		}

		/// <summary>
		/// Called from native code on a worker thread; the 1024-byte announcement is copied into a
		/// managed array before AnnFound handlers run.
		/// </summary>
		private unsafe void AnnFoundCallback (IntPtr state, byte* pcann)
		{
			byte[] ann = new byte[1024];
			Marshal.Copy ((IntPtr)pcann, ann, 0, 1024);

			AnnFound?.Invoke (ann);
		}
	}

	/// <summary>
	/// Queues batches for one handler URL, posts them one after another from the thread pool, and
	/// reports each outcome through BatchUploaded.
	/// </summary>
	class AnnUploader
	{
		/// <summary>
		/// True while SubmitBatch is in progress; it is set under the queue lock and cleared after
		/// the upload returns.
		/// </summary>
		bool uploadBusy;

		LinkedList<byte[]> uploadQueue = new LinkedList<byte[]>();

		WebClient client = new WebClient();
		public string UploadUrl { get; set; }

		public event EventHandler<AnnUploadResultEventArgs> BatchUploaded;

		public static readonly int MaxQueueLength;

		/// <summary>
		/// MaxQueueLength is 10 batches; any exception from enabling DNS round robin is ignored, so
		/// the type still initializes.
		/// </summary>
		static AnnUploader()
		{
			MaxQueueLength = 10;
			try {
				ServicePointManager.EnableDnsRoundRobin = true;
			} catch {}
		}

		public AnnUploader(string address, string payto)
		{
			UploadUrl = address;

			// The user agent carries the three-part assembly version and the OS platform;
			// x-pc-payto carries the wallet passed in.
			client.Headers.Add (HttpRequestHeader.UserAgent, string.Format ("Pkt.world Wallet {0}/{1}",
				GetType().Assembly.GetName().Version.ToString(3),
				Environment.OSVersion.Platform.ToString()));

			client.Headers.Add ("x-pc-payto", payto);
			client.Headers.Add ("x-pc-sver", "1");
			client.Headers.Add ("x-pc-annver", "1");
		}

		/// <summary>
		/// Reads the parent block height stored at byte offset 12 of the first announcement in the
		/// buffer.
		/// </summary>
		private static uint GetParentBlockHeight(byte[] buffer)
		{
			return BitConverter.ToUInt32(buffer, 12);
		}

		public int QueueLength {
			get { lock (uploadQueue) return uploadQueue.Count; }
		}

		/// <summary>
		/// Appends the batch; past 10 entries the oldest batch is removed and its size in
		/// announcements (bytes / 1024) is reported as dropped. Example: if the removed batch held
		/// 524288 bytes, 512 announcements are dropped.
		/// </summary>
		public void QueueBatch(byte[] data)
		{
			int dropped = 0;
			lock (uploadQueue) {
				uploadQueue.AddLast (data);

				if(uploadQueue.Count > MaxQueueLength) {
					dropped = uploadQueue.First.Value.Length;
					uploadQueue.RemoveFirst ();
				}
				// A worker is scheduled only when no upload is running; a running TrySubmitBatch
				// keeps draining the queue itself.
				if (!uploadBusy) ThreadPool.QueueUserWorkItem (TrySubmitBatch);
			}
			if (dropped != 0) Console.WriteLine ("Dropped {0} anns from queue for {1}", dropped / 1024, UploadUrl);
			if (dropped != 0) OnAnnUploadResult (new AnnUploadResultEventArgs(0, 0, (uint)dropped / 1024));
		}

		/// <summary>
		/// Loops until the queue is empty or an upload is already marked busy, so queued batches
		/// are posted one after another by a single loop.
		/// </summary>
		private void TrySubmitBatch(object state)
		{
			while (true) {
				byte[] batch;
				lock (uploadQueue) {
					if (uploadBusy) break;
					if (uploadQueue.Count == 0) break;
					// The newest batch is taken first, so the oldest batches are the ones that age
					// out in QueueBatch.
					batch = uploadQueue.Last.Value;
					uploadQueue.RemoveLast ();
					uploadBusy = true;
				}

				SubmitBatch (batch);
				uploadBusy = false;
			}
		}

		/// <summary>
		/// Posts one batch. A transport failure counts the whole batch as rejected, and a reply
		/// without "result" does the same with the reply text as the error. A parse failure reports
		/// only the message; otherwise the server's counts are used.
		/// </summary>
		private void SubmitBatch(byte[] data)
		{
			// The work number sent is the parent height plus one.
			uint height = GetParentBlockHeight (data) + 1;
			client.Headers ["x-pc-worknum"] = height.ToString();

			Console.WriteLine ("Uploading {0} anns at height {1} to {2}", data.Length / 1024, height, UploadUrl);
			// Elapsed milliseconds come from an unsigned TickCount difference, so a counter
			// wraparound still yields a small value.
			int start = Environment.TickCount;
			byte[] response;
			try {
				response = client.UploadData (UploadUrl, "POST", data);
			} catch (WebException e) {
				// When the server answered with an error status, its body replaces the exception
				// message.
				string error = e.Message;
				if (e.Response != null)
				using (StreamReader sr = new StreamReader (e.Response.GetResponseStream ())) {
					error = sr.ReadToEnd ();
				}
				Console.WriteLine ("Announcement batch not accepted by {2} after {1}ms: {0}", error, (uint)(Environment.TickCount - start), UploadUrl);
				OnAnnUploadResult (new AnnUploadResultEventArgs("Upload failed: " + error,
					0, (uint)data.Length / 1024, 0));
				return;
			}

			Console.WriteLine ("Announcement batch accepted by {2} after {1}ms: {0}", 
				Encoding.UTF8.GetString (response), (uint)(Environment.TickCount - start), UploadUrl);

			try {
				using (var doc = JsonDocument.Parse(response)) {
					JsonElement result;
					if (!doc.RootElement.TryGetProperty("result", out result)) {
						OnAnnUploadResult(new AnnUploadResultEventArgs("Upload failed: " + Encoding.UTF8.GetString (response),
							0, (uint)data.Length / 1024));
						return;
					}

					// Rejected is the sum of dup, inval, badHash, runt and internalErr; any
					// missing property throws and is reported through the catch below with zero
					// counts.
					OnAnnUploadResult (new AnnUploadResultEventArgs(
						result.GetProperty("accepted").GetUInt32(),
						result.GetProperty("dup").GetUInt32() +
						result.GetProperty("inval").GetUInt32() +
						result.GetProperty("badHash").GetUInt32() +
						result.GetProperty("runt").GetUInt32() +
						result.GetProperty("internalErr").GetUInt32()));
				}
			} catch (Exception e) {
				OnAnnUploadResult (new AnnUploadResultEventArgs(e.Message, 0, 0, 0));
			}
		}

		private void OnAnnUploadResult(AnnUploadResultEventArgs result)
		{
			BatchUploaded?.Invoke (this, result);
		}
	}

	/// <summary>
	/// Outcome of one upload or one queue drop; the constructor without an error string leaves
	/// Error null.
	/// </summary>
	class AnnUploadResultEventArgs : EventArgs
	{
		public readonly string Error;
		public readonly uint Accepted, Rejected, Dropped;
		public AnnUploadResultEventArgs(uint accepted, uint rejected = 0u, uint dropped = 0u)
			: this(null, accepted, rejected, dropped)
		{}

		public AnnUploadResultEventArgs(string error, uint accepted = 0u, uint rejected = 0u, uint dropped = 0u)
		{
			Error = error;
			Accepted = accepted;
			Rejected = rejected;
			Dropped = dropped;
		}
	}

	/// <summary>
	/// Collects 1024-byte announcements into batches of up to 1024 (1 MiB). A batch is cut when
	/// height or target changes, when the buffer fills, or 30 seconds after its first announcement.
	/// BatchReady receives each finished batch as a new array of exact length.
	/// </summary>
	class BatchBuilder : IDisposable
	{
		private byte[] batchBuffer = new byte[1024 * 1024];
		private int batchOffset;
		private uint batchHeight, batchTarget;
		private Timer batchTimer;
		public event Action<byte[]> BatchReady;

		public BatchBuilder()
		{
			batchTimer = new Timer (QueueBatchTimed);
		}

		public void Dispose()
		{
			batchTimer.Dispose ();
		}

		private static uint GetParentBlockHeight(byte[] buffer)
		{
			return BitConverter.ToUInt32(buffer, 12);
		}

		private static uint GetWorkBits(byte[] buffer)
		{
			return BitConverter.ToUInt32 (buffer, 8);
		}

		/// <summary>
		/// The header fields are read before the lock. A change from the open batch's height or
		/// target sends the open batch out first, so each batch has one height and one target.
		/// </summary>
		public void Push(byte[] ann)
		{
			uint height = GetParentBlockHeight (ann) + 1;
			uint target = GetWorkBits (ann);

			lock (batchBuffer) {
				if (height != batchHeight || target != batchTarget) {
					if (batchOffset > 0)
						QueueBatch ();
				}

				Buffer.BlockCopy (ann, 0, batchBuffer, batchOffset, 1024);
				// The one-shot 30-second timer is armed only by the first announcement of a batch
				// and is disarmed in QueueBatch.
				if (batchOffset == 0) batchTimer.Change (30 * 1000, -1);
				batchOffset += 1024;
				batchHeight = height;
				batchTarget = target;
				// At 1024 announcements the 1 MiB buffer is full and is sent out at once.
				if (batchOffset == batchBuffer.Length) QueueBatch ();
			}
		}

		public void FlushBatch()
		{
			lock (batchBuffer) {
				QueueBatch ();
			}
		}

		private void QueueBatchTimed(object state)
		{
			lock (batchBuffer) {
				QueueBatch ();
			}
		}

		/// <summary>
		/// Callers hold the lock on batchBuffer, so BatchReady handlers also run under it. An empty
		/// buffer returns at once, so a timer firing after a size cut does nothing.
		/// </summary>
		private void QueueBatch()
		{
			if (batchOffset == 0) return;
			batchTimer.Change (Timeout.Infinite, Timeout.Infinite);
			byte[] batch = new byte[batchOffset];
			Buffer.BlockCopy (batchBuffer, 0, batch, 0, batchOffset);
			batchOffset = 0;
			BatchReady?.Invoke (batch);
		}
	}


	/// <summary>
	/// Start and Stop manage a single background poller thread, and the Anns counters accumulate
	/// results from every uploader.
	/// </summary>
	public class PoolMiner
	{
		Thread poller;
		/// <summary>
		/// Lock for the poller's ten-second wait, which Stop pulses, and for the upload counters.
		/// </summary>
		object waiter = new object();
		bool stop;

		string wallet;
		int threads;
		int mode;

		/// <summary>
		/// When the number of handlers changes, the poller builds a new array and assigns it here.
		/// </summary>
		AnnUploader[] uploaders = new AnnUploader[0];

		public bool Running { get; private set; }
		public uint BlockHeight { get; private set; }
		public string BlockHash { get; private set; }
		public uint AnnsMined { get; private set; }
		public uint AnnsAccepted { get; private set; }
		public uint AnnsRejected { get; private set; }
		public uint AnnsDropped { get; private set; }

		public string LastError { get; private set; }

		public void Start(string wallet, int threads, int mode)
		{
			// Zero or negative thread counts mean one thread per logical processor.
			if (threads <= 0) threads = Environment.ProcessorCount;

			// The previous poller is told to stop first; a new poller thread is created below even
			// if the old one has not yet ended.
			Stop ();
			stop = false;
			this.wallet = wallet;
			uploaders = new AnnUploader[0];
			this.threads = threads;

			var supported = GetSupportedModes ();
			// With no supported mode nothing is started.
			if (supported.Length == 0) return;
			// A mode that is not available falls back to the first supported one; for example,
			// requesting 5 with only modes 0 and 1 present selects 0.
			if (!supported.Any (x => x.Key == mode)) mode = supported.First ().Key;
			this.mode = mode;

			poller = new Thread (Worker);
			poller.IsBackground = true;
			poller.Start ();
			Running = true;
		}

		public void Stop()
		{
			stop = true;
			lock (waiter) Monitor.PulseAll (waiter);
			// Waits at most 5 seconds, so a poller blocked in a download may still be running
			// after this returns; it ends at its next check once Start has made a new poller.
			if (poller != null && poller.IsAlive) poller.Join (5000);
		}

		/// <summary>
		/// Current mining target in compact form; it stays 0 until the first work description is
		/// applied.
		/// </summary>
		uint anntarget;
		public int Difficulty { get { return targetToWork (anntarget); } }
		/// <summary>
		/// Lists the mode numbers that Worker's switch can create, based on which miner files exist
		/// in the application's base directory on Windows or the current directory elsewhere. Modes
		/// 0 and 1 are also offered on Linux without packetcrypt.dll.
		/// </summary>
		public static KeyValuePair<int, string>[] GetSupportedModes()
		{
			string dir = Environment.CurrentDirectory;
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
				dir = System.AppContext.BaseDirectory;
			var supported = new List<KeyValuePair<int, string>>();
			if (File.Exists (Path.Combine (dir, "packetcrypt.dll")) || RuntimeInformation.IsOSPlatform (OSPlatform.Linux)) {
				supported.Add (new KeyValuePair<int, string>(0, "Compatibility mode"));
				supported.Add (new KeyValuePair<int, string>(1, "Enable JIT (best performance)"));
			}
			if (File.Exists (Path.Combine (dir, "walletannminer.exe"))) {
				supported.Add (new KeyValuePair<int, string>(2, "Separate process"));
				supported.Add (new KeyValuePair<int, string>(3, "Separate process with JIT"));
			}
			if (File.Exists (Path.Combine (dir, "walletannminer-macos-intel.bin"))) {
				supported.Add (new KeyValuePair<int, string>(4, "Intel miner"));
				supported.Add (new KeyValuePair<int, string>(5, "Intel miner with JIT"));
			}
			if (File.Exists (Path.Combine (dir, "walletannminer-macos-m1.bin"))
				&& RuntimeInformation.ProcessArchitecture == Architecture.Arm64) {
				supported.Add (new KeyValuePair<int, string>(6, "M1 miner"));
			}
			// WSL modes also need wsl.exe in the system directory.
			if (File.Exists (Path.Combine (dir, "walletannminer.wsl"))
				&& File.Exists(Path.Combine (Environment.SystemDirectory, "wsl.exe"))) {
				supported.Add (new KeyValuePair<int, string>(7, "WSL mode"));
				supported.Add (new KeyValuePair<int, string>(8, "WSL mode with JIT"));
			}
			return supported.ToArray();
		}

		/// <summary>
		/// TickCount at the last difficulty change, used by AdjustTarget's 30-second limit.
		/// </summary>
		int last_target_change;
		/// <summary>
		/// Creates the miner for the chosen mode, then repeatedly downloads the work description,
		/// updates uploaders and target, and restarts the miner when the work changes. It pauses up
		/// to ten seconds between rounds until it is stopped or replaced.
		/// </summary>
		private void Worker()
		{
			Random rnd = new Random ();
			BlockHeight = 0;

			var batchBuilder = new BatchBuilder();
			batchBuilder.BatchReady += BatchReady;

			// A random miner id is passed to whichever miner is created.
			uint miner_id = (uint)rnd.Next ();

			IAnnMiner miner;
			try {
				switch (mode) {
				case 0: miner = new AnnMiner (threads, miner_id, false); break;
				case 1: miner = new AnnMiner (threads, miner_id, true); break;
				case 2: miner = new WSLAnnMiner (threads, miner_id, false, "walletannminer.exe"); break;
				case 3: miner = new WSLAnnMiner (threads, miner_id, true, "walletannminer.exe"); break;
				case 4: miner = new WSLAnnMiner (threads, miner_id, false, "walletannminer-macos-intel.bin"); break;
				case 5: miner = new WSLAnnMiner (threads, miner_id, true, "walletannminer-macos-intel.bin"); break;
				case 6: miner = new WSLAnnMiner (threads, miner_id, false, "walletannminer-macos-m1.bin"); break;
				case 7: miner = new WSLAnnMiner (threads, miner_id, false, "walletannminer.wsl"); break;
				case 8: miner = new WSLAnnMiner (threads, miner_id, true, "walletannminer.wsl"); break;
				default: throw new InvalidOperationException ("Invalid miner configuration");
				}
			} catch (Exception e) {
				LastError = e.Message;
				Console.Error.WriteLine (e.Message);
				Running = false;
				return;
			}

			var wc = new WebClient ();
			// AnnsMined is counted under the builder's lock because announcements can arrive on
			// several miner threads.
			miner.AnnFound += ann => {
				lock (batchBuilder) AnnsMined++;
				batchBuilder.Push (ann);
			};

			string url = "https://www.pkt.world/wallet/miner.json";

			while (true) {
				try {
					using (var doc = JsonDocument.Parse(wc.DownloadString (url))) {
						var root = doc.RootElement;
						JsonElement e;

						// Uploaders are matched to handler entries by position. Existing ones keep
						// their queue and subscription and only get the new URL, extra entries get
						// new uploaders, and surplus ones are cut off by the resize.
						if (root.TryGetProperty ("handlers", out e)) {
							var nu = uploaders;
							int i = 0;
							foreach (var x in e.EnumerateArray()) {
								string addr = x.GetString();
								if (i >= nu.Length) {
									Array.Resize (ref nu, i + 1);
									nu [i] = new AnnUploader (addr, wallet);
									nu [i].BatchUploaded += OnBatchUploaded;
								} else {
									nu [i].UploadUrl = addr;
								}
								i++;
							}
							if (i != nu.Length) Array.Resize (ref nu, i);
							uploaders = nu;
						} else if (root.TryGetProperty ("submit", out e)) {
							// A single "submit" URL reuses the sole uploader when there is exactly
							// one.
							if (uploaders == null || uploaders.Length != 1) {
								uploaders = new AnnUploader[1];
								uploaders [0] = new AnnUploader (e.GetString (), wallet);
								uploaders [0].BatchUploaded += OnBatchUploaded;
							} else {
								uploaders [0].UploadUrl = e.GetString ();
							}
						}

						// A different "master" URL is fetched right away, skipping the wait, and
						// the rest of this description is not used.
						if (root.TryGetProperty ("master", out e) && e.GetString () != url) {
							url = e.GetString ();
							continue; // immediate retry
						}

						LastError = null;

						uint height = root.GetProperty ("height").GetUInt32 ();
						string hash = root.GetProperty ("hash").GetString ();
						uint target = root.GetProperty ("target").GetUInt32 ();

						// When the server lists allowed targets, the local upload backlog may
						// select a different one.
						if (root.TryGetProperty ("allowed_targets", out e)) {
							target = AdjustTarget (target, 
								e.EnumerateArray().Select (x => x.GetUInt32()).ToArray());
						}

						// Any change of height, hash or target restarts the miner with a fresh
						// request.
						if (height != BlockHeight || hash != BlockHash || target != anntarget) {
							Console.WriteLine("Start mining at {1} ({0}) difficulty {2}",
								height, hash, targetToWork(target));

							// The hash text is decoded and its byte order reversed, as Start's
							// blockHashReverse parameter takes it.
							byte[] parentHash = hex2bin (hash);
							Array.Reverse (parentHash);

							// Computed before the fields below are overwritten.
							bool sameHeightNewHash = height == BlockHeight && hash != BlockHash;
							BlockHeight = height;
							BlockHash = hash;
							anntarget = target;

							byte[] signingKey = null;
							if (root.TryGetProperty("sign", out e))
								signingKey = hex2bin (e.GetString ());

							// Content type and length are random, and no content hash is given.
							miner.Start (height, parentHash, target, signingKey, 
								(uint)rnd.Next(), (uint)rnd.Next(), null);
							// Push cuts batches only on height or target, so when just the hash
							// changed the open batch is flushed here and later announcements start
							// a new batch.
							if (sameHeightNewHash) {
								batchBuilder.FlushBatch ();
							}
						}
					}
				} catch (Exception e) {
					LastError = e.Message;
					Console.Error.WriteLine (e.Message);
				}
				// The poller exits when it is stopped or when a newer Start has made another
				// thread the poller. The check runs before and after the wait, so a pulse from
				// Stop ends it without another round.
				lock (waiter) {
					if (stop || poller != Thread.CurrentThread) break;
					Monitor.Wait (waiter, 1000 * 10);
					if(stop || poller != Thread.CurrentThread) break;
				}
			}

			// After the loop, remaining announcements are flushed to the uploaders before the
			// builder's timer is disposed.
			miner.Dispose ();
			batchBuilder.FlushBatch();
			batchBuilder.Dispose ();
			// Only the current poller clears Running, so an old poller that ends late does not
			// mark a newer run as stopped.
			if (poller == Thread.CurrentThread) Running = false;
		}

		/// <summary>
		/// Picks a target from allowed_targets by upload backlog; a smaller compact target is
		/// harder. With two uploaders queue_max is 20: 15 or more queued batches move to a harder
		/// target and fewer than 5 to an easier one. In between, the current target stays if it is
		/// allowed. Changes are limited to one per 30 seconds while the current target remains
		/// allowed.
		/// </summary>
		private uint AdjustTarget(uint default_target, uint[] allowed_targets)
		{
			// With no list, or before any target is set, the server default is used.
			if (allowed_targets.Length == 0 || anntarget == 0)
				return default_target;

			// limit rate of target change to at worst 1 per 30 second
			if ((uint)(Environment.TickCount - last_target_change) < 30 * 1000 &&
				Array.IndexOf (allowed_targets, anntarget) != -1)
				return anntarget;

			// queue_max is 10 per uploader; with no uploaders it is 0, so the harder-target branch
			// is taken.
			int queued = 0, queue_max = 0;
			foreach(var x in uploaders) {
				queued += x.QueueLength;
				queue_max += AnnUploader.MaxQueueLength;
			}

			// recheck with fresh timestamp
			if ((uint)(Environment.TickCount - last_target_change) < 30 * 1000 &&
				Array.IndexOf (allowed_targets, anntarget) != -1)
				return anntarget;

			uint new_target = 0u;

			if (queued >= queue_max * 3 / 4)
			{
				// Raise the difficulty if we are falling behind
				Array.Sort (allowed_targets);
				// Keeps the largest allowed target below the current one, or the smallest if none
				// is below. Example: with allowed 10, 20 and 30, current 20 gives 10 and current
				// 10 gives 10.
				foreach (uint x in allowed_targets) {
					if (new_target == 0 || x < anntarget)
						new_target = x;
				}
			} else if (queued < queue_max / 4)
			{
				// Lower the difficulty if we have spare bandwidth
				Array.Sort (allowed_targets);
				// Example with allowed 10, 20 and 30: current 20 gives 30, current 25 gives 30,
				// current 30 gives 30, and current 35 gives 10.
				foreach (uint x in allowed_targets) {
					// remember the first target that is at least as hard
					if (new_target == 0 || x >= anntarget)
						new_target = x; 
					// stop when we reached a new easier target
					if (x > anntarget)
						break;
				}
			} else if(Array.IndexOf (allowed_targets, anntarget) != -1) {
				// Queue is above 25% and below 75%: target supported by backend,
				// no need to change.
				return anntarget;
			}

			// Also reached in the middle band when the current target is not allowed, so the
			// server default takes over.
			if (new_target == 0) { // no better option found
				new_target = default_target;
			}

			// Only a real change resets the 30-second limit.
			if (new_target != anntarget) {
				Console.WriteLine ("Changing mining difficulty to {0} (queue load is {1}/{2})",
					targetToWork (new_target), queued, queue_max);
				last_target_change = Environment.TickCount;
				return new_target;
			}

			// same target as before, don't consider backend support
			return new_target;
		}

		/// <summary>
		/// Decodes hex text two characters per byte, mapping digits, uppercase and lowercase
		/// letters by subtracting 0x30, 0x37 and 0x57; for example, "a1" gives 0xA1. An odd length
		/// throws.
		/// </summary>
		private static byte[] hex2bin(string hex)
		{
			if (hex.Length % 2 == 1) throw new ArgumentException ("String length is not an even number");
			byte[] output = new byte[hex.Length / 2];
			for (int i = 0; i < hex.Length; i += 2) {
				char a = hex [i], b = hex [i + 1];
				output [i / 2] = (byte)((
					((a < ':') ? (a - 0x30) : ((a < 'a') ? (a - 0x37) : (a - 0x57))) <<
					4) | (((b < ':') ? (b - 0x30) : ((b < 'a') ? (b - 0x37) : (b - 0x57)))));
			}
			return output;
		}

		/// <summary>
		/// The same batch array is queued on every uploader.
		/// </summary>
		private void BatchReady(byte[] batch)
		{
			foreach(var x in uploaders)
				x.QueueBatch (batch);
		}

		/// <summary>
		/// Raised on thread-pool upload threads, so the totals are updated under the waiter lock.
		/// </summary>
		private void OnBatchUploaded(object sender, AnnUploadResultEventArgs e)
		{
			lock (waiter) {
				AnnsAccepted += e.Accepted;
				AnnsRejected += e.Rejected;
				AnnsDropped += e.Dropped;
			}
		}

		private static int targetToWork(uint target)
		{
			// Return human-readable work quantity instead of target to avoid confusion
			// (proportional to inverse of target, with arbitrary scaling factor)
			if (target < 1) return 0;
			// t is the low 23 bits times 256 to the power of (top byte - 3), and the work is 2^256
			// / (t + 1). Example: 0x2000ffff gives t = 65535 × 256^29 and a work of 256.
			double t = (target & 0x7FFFFF) * Math.Pow(0x100, (target >> 24) - 3);
			return (int)(Math.Pow (0x10000, 16) / (t + 1));
		}
	}
}
