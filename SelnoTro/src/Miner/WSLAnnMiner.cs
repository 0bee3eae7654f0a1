/*
 * Runs an announcement miner as a child process and talks to it through its standard streams. The
 * constructor launches the executable, or wsl.exe for the .wsl file, with miner id, thread count
 * and JIT flag. It then begins an asynchronous read chain that assembles stdout into 1024-byte
 * announcements and writes "GO". Each Start writes one 112-byte request struct to stdin. Stop
 * sends a request with every field zero, and handlers are called only while Running is true.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace SelnoTro.Miner
{
	class WSLAnnMiner : IDisposable, IAnnMiner
	{
		private Process minerProcess;
		private bool disposed;

		public bool Running { get; private set; }

		public event Action<byte[]> AnnFound;

		public WSLAnnMiner (int numthreads, uint miner_id, bool enableJit, string executable)
		{
			string dir = Environment.CurrentDirectory;
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
				dir = AppContext.BaseDirectory;
			ProcessStartInfo pinfo = new ProcessStartInfo();
			pinfo.FileName = Path.Combine (dir, executable);
			// Arguments are miner id, thread count and 1 or 0 for JIT, for example "12345 4 1".
			pinfo.Arguments = string.Format("{0} {1} {2}", miner_id, numthreads, enableJit ? 1 : 0);
			// The .wsl miner goes through wsl.exe, with the relative path ./walletannminer.wsl
			// placed before the same arguments.
			if (executable == "walletannminer.wsl") {
				pinfo.FileName = Path.Combine (Environment.SystemDirectory, "wsl.exe");
				pinfo.Arguments = "./walletannminer.wsl " + pinfo.Arguments;
			}
			pinfo.RedirectStandardInput = true;
			pinfo.RedirectStandardOutput = true;
			pinfo.UseShellExecute = false;
			pinfo.CreateNoWindow = true;
			minerProcess = Process.Start (pinfo);
			byte[] annbuf = new byte[1024];
			// The state array carries the buffer and the number of bytes already filled.
			minerProcess.StandardOutput.BaseStream.BeginRead (annbuf, 0, annbuf.Length, annReadCallback,
				new object[] { annbuf, 0 });
			minerProcess.StandardInput.Write ("GO");
			minerProcess.StandardInput.Flush ();
		}

		public void Dispose ()
		{
			disposed = true;
			minerProcess.StandardInput.Dispose ();
			minerProcess.Dispose ();
			Running = false;
		}

		public unsafe void Start (uint blockHeight, byte[] blockHashReverse, uint workTarget, 
			byte[] signingKey, uint contentType, uint contentLen, byte[] contentHash)
		{
			AnnMiner.AnnMiner_Request_t req = new AnnMiner.AnnMiner_Request_t ();
			req.contentType = contentType;
			req.contentLen = contentLen;
			if (contentHash != null) {
				Marshal.Copy (contentHash, 0, (IntPtr)req.contentHash, 32);
			}
			if (blockHashReverse != null) {
				Marshal.Copy (blockHashReverse, 0, (IntPtr)req.parentBlockHash, 32);
			}

			req.parentBlockHeight = blockHeight;

			if (signingKey != null) {
				Marshal.Copy (signingKey, 0, (IntPtr)req.signingKey, 32);
			}
			req.workTarget = workTarget;

			// The struct is written in its in-memory layout, the same 112 bytes the native start
			// call takes.
			byte[] reqBytes = MemoryMarshal.AsBytes (new Span<AnnMiner.AnnMiner_Request_t>(
				new AnnMiner.AnnMiner_Request_t[]{req})).ToArray();
			minerProcess.StandardInput.BaseStream.Write (reqBytes, 0, 112);
			minerProcess.StandardInput.BaseStream.Flush ();

			// A zero work target marks the miner as paused.
			Running = workTarget != 0u;
		}

		public void Stop ()
		{
			Start (0, null, 0, null, 0, 0, null);
		}

		private void annReadCallback(IAsyncResult ar)
		{
			// The read chain goes on while the miner is paused, so a later Start delivers again;
			// it stops for good once the miner is disposed.
			if (disposed) return;

			// A read may return part of an announcement, so pos accumulates until 1024 bytes; for
			// example, reads of 600 and 424 bytes deliver one announcement.
			object[] state = (object[])ar.AsyncState;
			byte[] buf = (byte[])state[0];
			int pos = (int)state [1];
			int len;
			try {
				len = minerProcess.StandardOutput.BaseStream.EndRead (ar);
			} catch (Exception err) {
				len = 0;
				Console.Error.WriteLine (err.Message);
			}
			// End of stream or a read error ends the chain and marks the miner as not running.
			if (len <= 0) {
				Running = false;
				return;
			}
			pos += len;
			if (pos == 1024) {
				// Announcements that arrive while paused are dropped.
				if (Running) AnnFound?.Invoke (buf);
				pos = 0;
			}
			// The same buffer is given to handlers and refilled by this next read, which begins
			// only after they return.
			minerProcess.StandardOutput.BaseStream.BeginRead (buf, pos, buf.Length - pos, annReadCallback,
				(new object[] { buf, pos }));
		}
	}
}
