// Stand-in for a pktd peer of the PKT network: the P2P messages that NativeWalletBackend sends and
// waits for (version/verack, ping, getheaders, getcfilters, getdata, mempool, tx with a reject when
// refused, and an inv when a block is mined), served on 127.0.0.1 from the chain stand-in.
using NBitcoin;
using NBitcoin.Altcoins;
using NBitcoin.Protocol;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace ChainStandIn
{
    class P2PServer
    {
        class Peer
        {
            public TcpClient Client;
            public NetworkStream Stream;
            public uint Version = ChainState.Network.MaxP2PVersion;
            public bool Ready;

            public void Send(Payload payload, TransactionOptions options = TransactionOptions.All)
            {
                var message = new Message { Magic = ChainState.Network.Magic, Payload = payload };
                var memory = new MemoryStream();
                message.ReadWrite(new BitcoinStream(memory, true)
                {
                    ProtocolVersion = Version,
                    ConsensusFactory = ChainState.Network.Consensus.ConsensusFactory,
                    TransactionOptions = options
                });
                lock (this)
                    Stream.Write(memory.ToArray());
            }
        }

        readonly ChainState chain;
        readonly TcpListener listener;
        readonly List<Peer> peers = new List<Peer>();
        readonly CancellationTokenSource stop = new CancellationTokenSource();

        public P2PServer(ChainState chain, int port)
        {
            this.chain = chain;
            chain.Changed += OnChanged;
            listener = Loopback.Listen(port, Accept);
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Stop()
        {
            chain.Changed -= OnChanged;
            stop.Cancel();
            listener.Stop();
            lock (peers)
                foreach (var peer in peers)
                    peer.Client.Dispose();
        }

        void Accept(TcpClient client)
        {
            var peer = new Peer { Client = client, Stream = client.GetStream() };
            lock (peers)
                peers.Add(peer);
            _ = Task.Factory.StartNew(() => Serve(peer), TaskCreationOptions.LongRunning);
        }

        void Serve(Peer peer)
        {
            try
            {
                while (true)
                    Handle(peer, Message.ReadNext(peer.Stream, ChainState.Network, peer.Version, stop.Token).Payload);
            }
            catch (Exception)
            {
                // The peer left, or the server stops.
            }
            finally
            {
                lock (peers)
                    peers.Remove(peer);
                peer.Client.Dispose();
            }
        }

        void Handle(Peer peer, Payload payload)
        {
            switch (payload)
            {
                case VersionPayload version:
                    peer.Version = Math.Min(version.Version, ChainState.Network.MaxP2PVersion);
                    peer.Send(new VersionPayload
                    {
                        Version = peer.Version,
                        Services = NodeServices.Network | NodeServices.NODE_WITNESS | NodeServices.NODE_COMPACT_FILTERS,
                        Timestamp = DateTimeOffset.UtcNow,
                        AddressReceiver = peer.Client.Client.RemoteEndPoint,
                        AddressFrom = peer.Client.Client.LocalEndPoint,
                        Nonce = RandomUtils.GetUInt64(),
                        StartHeight = chain.Height,
                        Relay = true,
                        UserAgent = "/chain-stand-in:1.0/"
                    });
                    peer.Send(new VerAckPayload());
                    break;
                case VerAckPayload _:
                    peer.Ready = true;
                    break;
                case PingPayload ping:
                    peer.Send(ping.CreatePong());
                    break;
                case GetHeadersPayload getHeaders:
                    peer.Send(new HeadersPayload(GetHeaders(getHeaders).ToArray()));
                    break;
                case GetCompactFiltersPayload getFilters:
                    int stopHeight = chain.GetHeight(getFilters.StopHash);
                    // Every filter from StartHeight up to the stop hash's height is sent, with no
                    // limit on how many, while BIP 157 caps a getcfilters span at fewer than 1000
                    // blocks.
                    for (int height = (int)getFilters.StartHeight; height <= stopHeight; height++)
                        peer.Send(new CompactFilterPayload(FilterType.Basic, chain.GetBlock(height).GetHash(), chain.GetFilter(height).ToBytes()));
                    break;
                case GetDataPayload getData:
                    var notFound = new List<InventoryVector>();
                    foreach (var inv in getData.Inventory)
                    {
                        var options = inv.Type.HasFlag(InventoryType.MSG_WITNESS_FLAG) ? TransactionOptions.All : TransactionOptions.None;
                        var type = inv.Type & ~InventoryType.MSG_WITNESS_FLAG;
                        var block = type == InventoryType.MSG_BLOCK ? chain.GetBlock(chain.GetHeight(inv.Hash)) : null;
                        var tx = type == InventoryType.MSG_TX ? chain.GetTx(inv.Hash) : null;
                        if (block != null)
                            peer.Send(new BlockPayload(block), options);
                        else if (tx != null)
                            peer.Send(new TxPayload(tx.Tx), options);
                        else
                            notFound.Add(inv);
                    }
                    if (notFound.Count > 0)
                        peer.Send(new NotFoundPayload(notFound.ToArray()));
                    break;
                case MempoolPayload _:
                    peer.Send(new InvPayload(InventoryType.MSG_TX, chain.GetMempool().Select(r => r.Id).ToArray()));
                    break;
                case TxPayload txPayload:
                    var error = chain.Accept(txPayload.Object);
                    if (error != null)
                        peer.Send(new PacketCrypt.RejectPayload { Message = "tx", Code = RejectCode.INVALID, Reason = error, Hash = txPayload.Object.GetHash() });
                    break;
            }
        }

        /// <summary>
        /// The headers after the first locator block the chain knows (after genesis when none),
        /// up to the stop hash or 2000 headers.
        /// </summary>
        List<BlockHeader> GetHeaders(GetHeadersPayload request)
        {
            int start = 1;
            foreach (var hash in request.BlockLocators.Blocks)
            {
                int height = chain.GetHeight(hash);
                if (height >= 0)
                {
                    start = height + 1;
                    break;
                }
            }
            var headers = new List<BlockHeader>();
            for (int height = start; height <= chain.Height && headers.Count < 2000; height++)
            {
                var header = chain.GetBlock(height).Header;
                headers.Add(header);
                if (header.GetHash() == request.HashStop)
                    break;
            }
            return headers;
        }

        void OnChanged(bool mined)
        {
            // Nothing but a mined block is announced, so no peer gets an inv for a transaction
            // that enters the mempool, where a pktd peer also announces the transactions it
            // accepts.
            if (!mined)
                return;
            var inv = new InvPayload(InventoryType.MSG_BLOCK, chain.GetBlock(chain.Height).GetHash());
            List<Peer> ready;
            lock (peers)
                ready = peers.Where(p => p.Ready).ToList();
            foreach (var peer in ready)
            {
                try
                {
                    peer.Send(inv);
                }
                catch (Exception)
                {
                    // The peer's own loop sees it leave.
                }
            }
        }
    }
}
