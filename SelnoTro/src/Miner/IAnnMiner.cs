/*
 * Contract for a miner that is started with block parameters, stopped and disposed, and that
 * reports each announcement it finds.
 */
using System;

namespace SelnoTro.Miner
{
	internal interface IAnnMiner : IDisposable
	{
		event Action<byte[]> AnnFound;
		bool Running { get; }
		void Start (uint blockHeight, byte[] blockHashReverse, uint workTarget,
			byte[] signingKey, uint contentType, uint contentLen, byte[] contentHash);
		void Stop ();
	}
}
