// Stand-in for the announcement mining pool behind www.pkt.world: the work the wallet's
// PoolMiner polls (/wallet/miner.json: the chain stand-in's tip) and the upload handler it names,
// which counts the announcements of each posted batch and credits the accepted ones to the address
// they pay, as a pool would (no proof of work checked).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Threading;

namespace ChainStandIn
{
    class PoolRoutes
    {
        const string Handler = "https://www.pkt.world/wallet/ann/0";
        const uint Target = 0x2001ffff;
        static readonly uint[] AllowedTargets = { 0x2000ffff, 0x2001ffff, 0x2003ffff };

        readonly ChainState chain;
        readonly ChainServer server;
        readonly HashSet<string> seen = new HashSet<string>();
        int seenHeight = -1;

        public PoolRoutes(ChainState chain, ChainServer server, HttpFront front)
        {
            this.chain = chain;
            this.server = server;
            front.AddRoute("www.pkt.world", "/wallet/miner.json", Work);
            front.AddRoute("www.pkt.world", "/wallet/ann/", Upload);
        }

        /// <summary>
        /// height: the parent block the announcements are made on (the tip); hash: its hash in
        /// display order.
        /// </summary>
        FrontResponse Work(FrontRequest request)
        {
            Thread.Sleep(server.PoolDelay);
            int height = chain.Height;
            return FrontResponse.Json(new
            {
                height,
                hash = chain.GetBlock(height).GetHash().ToString(),
                target = Target,
                allowed_targets = AllowedTargets,
                handlers = new[] { Handler }
            });
        }

        /// <summary>
        /// A POST of 1024-byte announcements for the block x-pc-worknum (the parent height at
        /// offset 12, plus one) paid to x-pc-payto. One made on another parent than the tip is
        /// invalid, one already taken a dup, a short tail a runt.
        /// </summary>
        FrontResponse Upload(FrontRequest request)
        {
            if (request.Method != "POST" || !request.Headers.TryGetValue("x-pc-payto", out string payto) || payto.Length == 0 ||
                !request.Headers.TryGetValue("x-pc-worknum", out string worknum) || !uint.TryParse(worknum, NumberStyles.None, CultureInfo.InvariantCulture, out uint work))
                return FrontResponse.Json(new { error = "expected a POST with x-pc-payto and x-pc-worknum" }, 400);
            int height = chain.Height;
            uint accepted = 0, dup = 0, inval = 0;
            lock (seen)
            {
                if (seenHeight != height)
                {
                    seen.Clear();
                    seenHeight = height;
                }
                for (int offset = 0; offset + 1024 <= request.Body.Length; offset += 1024)
                {
                    uint parent = BitConverter.ToUInt32(request.Body, offset + 12);
                    if (parent != height || work != parent + 1)
                        inval++;
                    else if (!seen.Add(Convert.ToBase64String(SHA256.HashData(new ReadOnlySpan<byte>(request.Body, offset, 1024)))))
                        dup++;
                    else
                        accepted++;
                }
            }
            server.PoolAccepted.AddOrUpdate(payto, accepted, (_, n) => n + accepted);
            return FrontResponse.Json(new
            {
                result = new { accepted, dup, inval, badHash = 0, runt = request.Body.Length % 1024 == 0 ? 0 : 1, internalErr = 0 }
            });
        }
    }
}
