using System;

namespace SelnoTro.Miner
{
    internal interface IAnnMiner
    {
        /// <summary>
        /// Raised with the found announcement bytes while the miner is running.
        /// </summary>
        event Action<byte[]> AnnFound;
        bool Running { get; }
        void Dispose();
        void Start(uint blockHeight, byte[] blockHashReverse, uint workTarget, byte[] signingKey,
            uint contentType, uint contentLen, byte[] contentHash);
        void Stop();
    }
}
