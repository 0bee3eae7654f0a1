using System;
using Microsoft.Data.Sqlite;

namespace SelnoTro.Miner
{
	/// <summary>
	/// Common contract for the in-process and child-process miners.
	/// </summary>
	interface IAnnMiner : IDisposable
	{
		event Action<byte[]> AnnFound;
		void Start (uint blockHeight, byte[] blockHashReverse, uint workTarget,
			byte[] signingKey, uint contentType, uint contentLen, byte[] contentHash);
		void Stop ();
	}
}
