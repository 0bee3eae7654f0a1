// Stand-in for the servers of the PKT network that the wallet talks to: one object that runs the
// chain stand-in with its P2P peer, Electrum server and HTTP(S) front on 127.0.0.1, for the
// command line and for tests in the same process.
using NBitcoin;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace ChainStandIn
{
    public class ChainServer : IDisposable
    {
        ChainState chain;
        CertificateAuthority authority;
        P2PServer p2p;
        ElectrumServer electrum;
        HttpFront front;
        Timer mineTimer;

        /// <summary>
        /// The ports to listen on (0 picks a free one); after Start, the ports in use.
        /// </summary>
        public int P2PPort { get; set; } = 64764;
        public int ElectrumPort { get; set; } = 64766;
        public int HttpPort { get; set; } = 3128;

        /// <summary>
        /// Paid at Start, each in a transaction of its own in the block after the chain's own
        /// coins: (address, amount in PKT).
        /// </summary>
        public List<Tuple<string, decimal>> Payments { get; } = new List<Tuple<string, decimal>>();

        /// <summary>
        /// The blocks mined at Start after the payments' block.
        /// </summary>
        public int Blocks { get; set; } = 1;

        /// <summary>
        /// Seconds between checks that mine the mempool into a block; 0 mines only at once or
        /// through Mine.
        /// </summary>
        public double MineInterval { get; set; } = 5;

        /// <summary>
        /// Mines each transaction taken into a block at once (half a second after it comes).
        /// </summary>
        public bool MineAtOnce { get; set; }

        /// <summary>
        /// The version the update check offers; null offers none.
        /// </summary>
        public string UpdateVersion { get; set; }

        /// <summary>
        /// Offers the update as a critical one (the answer's notify).
        /// </summary>
        public bool UpdateCritical { get; set; }

        /// <summary>
        /// Where Start writes the certificate (PEM) of the front's authority; null writes none.
        /// </summary>
        public string CaFile { get; set; }

        /// <summary>
        /// The most entries of a page of the explorer's coin list.
        /// </summary>
        public int PageSize { get; set; } = 50;

        public X509Certificate2 CaCertificate => authority.Certificate;

        /// <summary>
        /// The announcements the pool accepted, by the address they pay (x-pc-payto).
        /// </summary>
        public ConcurrentDictionary<string, long> PoolAccepted { get; } = new ConcurrentDictionary<string, long>();

        /// <summary>
        /// How long the pool takes to answer a poll for work, as a slow pool would.
        /// </summary>
        public TimeSpan PoolDelay { get; set; }

        public int Height => chain.Height;

        public void Start()
        {
            chain = new ChainState();
            authority = new CertificateAuthority();
            if (CaFile != null)
                File.WriteAllText(CaFile, CaCertificate.ExportCertificatePem() + "\n");

            var network = ChainState.Network;
            chain.Fund(Money.Satoshis(Payments.Sum(p => (long)(p.Item2 * 0x40000000))));
            foreach (var payment in Payments)
                chain.Pay(BitcoinAddress.Create(payment.Item1, network).ScriptPubKey, Money.Satoshis((long)(payment.Item2 * 0x40000000)));
            chain.Mine(1 + Blocks, null);
            chain.MineAtOnce = MineAtOnce;

            p2p = new P2PServer(chain, P2PPort);
            P2PPort = p2p.Port;
            electrum = new ElectrumServer(chain, authority, ElectrumPort);
            ElectrumPort = electrum.Port;
            front = new HttpFront(authority, HttpPort);
            HttpPort = front.Port;
            new FrontRoutes(chain, this, front);
            new PoolRoutes(chain, this, front);

            if (MineInterval > 0)
                mineTimer = new Timer(_ =>
                {
                    if (chain.GetMempool().Count > 0)
                        chain.Mine(1, null);
                }, null, TimeSpan.FromSeconds(MineInterval), TimeSpan.FromSeconds(MineInterval));
        }

        public void Stop()
        {
            mineTimer?.Dispose();
            p2p?.Stop();
            electrum?.Stop();
            front?.Stop();
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Lets the front answer the requests to a host whose path starts with the prefix (the
        /// longest matching prefix wins).
        /// </summary>
        public void AddRoute(string host, string pathPrefix, Func<FrontRequest, FrontResponse> handler)
        {
            front.AddRoute(host, pathPrefix, handler);
        }

        /// <summary>
        /// Pays an amount in PKT to an address in an ordinary transaction, which enters the
        /// mempool; its id.
        /// </summary>
        public string Pay(string address, decimal amount)
        {
            var money = Money.Satoshis((long)(amount * 0x40000000));
            chain.Fund(money);
            return chain.Pay(BitcoinAddress.Create(address, ChainState.Network).ScriptPubKey, money).ToString();
        }

        /// <summary>
        /// Mines blocks, the first with the mempool; their coinbases pay to the address when
        /// one is given.
        /// </summary>
        public void Mine(int count = 1, string coinbaseAddress = null)
        {
            chain.Mine(count, coinbaseAddress == null ? null : BitcoinAddress.Create(coinbaseAddress, ChainState.Network).ScriptPubKey);
        }
    }
}
