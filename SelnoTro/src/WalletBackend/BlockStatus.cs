namespace SelnoTro.WalletBackend
{
    /// <summary>
    /// The values SQLiteWalletDatabase.SetBlockStatus stores in a block's relevant and scanned
    /// columns. A block whose relevance is not yet known keeps relevant = 2; scanned is 0 until
    /// the wallet has looked at the block.
    /// </summary>
    static class BlockStatus
    {
        public const int Normal = 0;
        public const int Relevant = 1;
        public const int Scanned = 1;
    }
}
