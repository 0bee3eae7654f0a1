using System.Collections.Generic;
using System.Threading.Tasks;

namespace SelnoTro
{
    // Common interface for wallet backend operations
    public interface IWalletBackend : System.IDisposable
    {
        // Unlocks the wallet for the specified duration
        Task Unlock(string passphrase, int timeout);

        // Locks the wallet
        Task Lock();

        // Imports a WIF private key
        // If legacy = false, imports the key as a P2WPKH address
        // If legacy = true, imports the key as a legacy P2PKH address
        Task ImportPrivateKey(string key, bool legacy = false);

        // Starts the wallet resync
        // If dropDb=false, the synchronization resumes from the last known state
        // If dropDb=true, the synchronization starts from the beginning
        // If the startBlockHeight != null, the synchronization is started from the explicitly defined height
        Task BeginResync(bool dropDb = false, int? startBlockHeight = null);

        // Gets a new address, optionally legacy
        Task<string> GetNewAddress(bool legacy = false);

        // Gets wallet seed for backup purposes
        Task<string> GetWalletSeed();

        // Sends coins from the specified addresses
        Task<string> SendFrom(string to, decimal value, string[] from);

        // Sets votes
        Task<string> SetVote(string from, string votefor, bool iscandidate);

        // Gets the diagnostic information
        Task<string> GetDebugInfo();

        // Gets the balances for all addresses in the wallet
        Task<AddressBalance[]> GetAddressBalances(int minconf, bool showzerobalance = true);

        // Gets the votes for all addresses in the wallet
        Task<AddressVote[]> GetAddressVotes();

        // Gets the network information
        Task<WalletNetworkInfo> GetNetworkInfo();

        // Gets the list of transactions
        Task<IEnumerable<Transaction>> GetTransactions(int from, int count);

        // Gets the WIF private key for the specified address
        Task<string> GetPrivateKey(string address);

        // Gets the secret value (wallet-scoped)
        Task<byte[]> GetSecretKey(string name);

        // Compacts the database
        Task CompactDatabase();

        // Generates a new quick unlock code
        Task<string> GetQuickUnlockCode();

        // Unlocks the wallet for the specified duration using the quick unlock code as the secret
        Task QuickUnlock (string code, int timeout);
    }
}
