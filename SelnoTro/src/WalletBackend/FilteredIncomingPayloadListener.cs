using NBitcoin.Protocol;
using System;
using System.Threading;

namespace SelnoTro.WalletBackend
{
    /// <summary>
    /// Collects a node's incoming messages from construction until disposed and hands out those
    /// whose payload is a T; all others are dropped.
    /// </summary>
    class FilteredIncomingPayloadListener<T> : IDisposable where T : Payload
    {
        readonly NodeListener listener;

        public FilteredIncomingPayloadListener(Node node)
        {
            listener = new NodeListener(node).OfType<T>();
        }

        /// <summary>
        /// Waits for the next T; OperationCanceledException when the token is cancelled.
        /// </summary>
        public T ReceivePayload(CancellationToken cancellationToken)
        {
            return listener.ReceivePayload<T>(cancellationToken);
        }

        public void Dispose()
        {
            listener.Dispose();
        }
    }
}
