/*
 * Disposable peer contract: monitors under a cancellation token, starts resyncs, broadcasts
 * NBitcoin transactions and reports connection and backend sync state.
 */
using NBitcoin;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SelnoTro.WalletBackend
{
    internal interface INativeSyncPeer : System.IDisposable
    {
        Task Monitor(CancellationToken cancellationToken);
        void BeginResync();
        Task BroadcastTransaction(NBitcoin.Transaction tx);
        /// <summary>
        /// Each watched destination is paired with a string key.
        /// </summary>
        void SetWatchingDestinations(KeyValuePair<string, IDestination>[] destinations);
        bool IsBackendSyncing { get; }
        bool IsConnected { get; }
    }
}
