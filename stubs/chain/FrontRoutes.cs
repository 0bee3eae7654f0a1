// Stand-in for the PKT web services at the fixed URLs in the wallet's code, answered from the
// chain stand-in: the explorer API (explorer.pkt.cash), transaction download and upload
// (www.wallet-node.example, www.chaindata.example), the chain data files (master.chaindata.example),
// the update check (www.pkt.world/wallet/update.json) and the airdrop id (pkt.cash).
using NBitcoin;
using NBitcoin.Crypto;
using NBitcoin.DataEncoders;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ChainStandIn
{
    class FrontRoutes
    {
        const string ExplorerPrefix = "/api/v1/PKT/pkt/";
        const string ChainDataPrefix = "/chaindata/pkt/";

        readonly ChainState chain;
        readonly ChainServer options;

        public FrontRoutes(ChainState chain, ChainServer options, HttpFront front)
        {
            this.chain = chain;
            this.options = options;
            front.AddRoute("explorer.pkt.cash", ExplorerPrefix, Explorer);
            front.AddRoute("www.wallet-node.example", "/api/tx", Transactions);
            front.AddRoute("www.chaindata.example", "/api/tx", Transactions);
            front.AddRoute("master.chaindata.example", ChainDataPrefix, ChainData);
            front.AddRoute("www.pkt.world", "/wallet/update.json", request => FrontResponse.Json(new
            {
                update = options.UpdateVersion != null,
                version = options.UpdateVersion ?? "0.0.0",
                notify = options.UpdateCritical
            }));
            front.AddRoute("pkt.cash", "/AIRDROP_API_ID/api/v1/airdropid/", Airdrop);
        }

        static string Units(long value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        static string AddressOf(Script script)
        {
            return script.GetDestinationAddress(ChainState.Network)?.ToString();
        }

        /// <summary>
        /// chain/down/1, address/{a} and address/{a}/coins/{limit}/{page}, amounts as strings of
        /// base units.
        /// </summary>
        FrontResponse Explorer(FrontRequest request)
        {
            var parts = request.Path.Substring(ExplorerPrefix.Length).Trim('/').Split('/');
            if (parts[0] == "chain")
                return FrontResponse.Json(new { results = new[] { new { height = chain.Height } } });
            if (parts[0] != "address" || parts.Length < 2)
                return null;
            Script script;
            try
            {
                script = BitcoinAddress.Create(parts[1], ChainState.Network).ScriptPubKey;
            }
            catch (FormatException)
            {
                return FrontResponse.Json(new { error = "bad address" }, 400);
            }
            if (parts.Length == 2)
                return AddressInfo(script);
            if (parts.Length >= 5 && parts[2] == "coins")
                return Coins(parts[1], script, int.Parse(parts[3], CultureInfo.InvariantCulture), int.Parse(parts[4], CultureInfo.InvariantCulture), request.Query);
            return null;
        }

        /// <summary>
        /// balance: confirmed coins no confirmed transaction spends; spending: those of them the
        /// mempool spends; unconfirmedReceived: what the mempool pays to the address.
        /// </summary>
        FrontResponse AddressInfo(Script script)
        {
            long balance = 0, spending = 0, unconfirmed = 0;
            int count = 0;
            foreach (var output in chain.Outputs(script))
            {
                var spender = output.Item3;
                if (output.Item1.Height < 0)
                    unconfirmed += output.Item2;
                else if (spender == null || spender.Height < 0)
                {
                    balance += output.Item2;
                    count++;
                    if (spender != null)
                        spending += output.Item2;
                }
            }
            return FrontResponse.Json(new
            {
                balance = Units(balance),
                spending = Units(spending),
                unconfirmedReceived = Units(unconfirmed),
                balanceCount = count
            });
        }

        /// <summary>
        /// The transactions holding the address's unspent coins, the newest (the mempool's, at
        /// height 0) first, page by page of at most PageSize; "next" links the following page.
        /// </summary>
        FrontResponse Coins(string address, Script script, int limit, int page, string query)
        {
            var all = chain.Unspent(script).Select(c => c.Item1).Distinct().Reverse().ToList();
            int size = Math.Max(1, Math.Min(limit, options.PageSize));
            var results = all.Skip((page - 1) * size).Take(size).Select(r =>
            {
                var entry = new Dictionary<string, object>
                {
                    ["txid"] = r.Id.ToString(),
                    ["blockHeight"] = Math.Max(r.Height, 0),
                    ["inputCount"] = r.Prevouts == null ? 0 : r.Prevouts.Length,
                    ["input"] = (r.Prevouts ?? new TxOut[0]).Select(o => new { address = AddressOf(o.ScriptPubKey), value = Units(o.Value.Satoshi) }).ToArray(),
                    ["output"] = r.Tx.Outputs.Select(o => new { address = AddressOf(o.ScriptPubKey), value = Units(o.Value.Satoshi) }).ToArray()
                };
                if (r.Height >= 0)
                    entry["blockTime"] = r.Time.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
                return entry;
            }).ToArray();
            string next = all.Count > page * size ? "/address/" + address + "/coins/" + limit + "/" + (page + 1) + (query.Length > 0 ? "?" + query : "") : null;
            return FrontResponse.Json(new { results, next });
        }

        /// <summary>
        /// GET /api/tx/{txid}/raw gives the raw bytes; PUT /api/tx takes a raw transaction.
        /// </summary>
        FrontResponse Transactions(FrontRequest request)
        {
            if (request.Method == "PUT")
            {
                var tx = Transaction.Load(request.Body, ChainState.Network);
                var error = chain.Accept(tx);
                if (error != null)
                    return FrontResponse.Json(new { error }, 400);
                return FrontResponse.Json(new { txid = tx.GetHash().ToString() });
            }
            var parts = request.Path.Trim('/').Split('/');
            if (parts.Length == 4 && parts[3] == "raw" && uint256.TryParse(parts[2], out var id))
                return chain.GetTx(id) is TxRecord record ? new FrontResponse { Body = record.Tx.ToBytes() } : null;
            return null;
        }

        /// <summary>
        /// tip: the tip's hash; hashes: 32 bytes a height; headers: 80 bytes a height;
        /// cfilters.idx: for each height and one more, the 32-bit little-endian offset of the
        /// height's filter in cfilters.dat; cfilters/{block}; blocks/{hash}. Hashes are in their
        /// display (big-endian) byte order.
        /// </summary>
        FrontResponse ChainData(FrontRequest request)
        {
            var name = Uri.UnescapeDataString(request.Path.Substring(ChainDataPrefix.Length));
            int tip = chain.Height;
            var blocks = Enumerable.Range(0, tip + 1).Select(chain.GetBlock).ToList();
            var body = new MemoryStream();
            switch (name)
            {
                case "tip":
                    body.Write(blocks[tip].GetHash().ToBytes(false));
                    break;
                case "hashes":
                    foreach (var block in blocks)
                        body.Write(block.GetHash().ToBytes(false));
                    break;
                case "headers":
                    foreach (var block in blocks)
                        body.Write(block.Header.ToBytes());
                    break;
                case "cfilters.idx":
                    int offset = 0;
                    for (int height = 0; height <= tip; height++)
                    {
                        body.Write(BitConverter.GetBytes(offset));
                        offset += chain.GetFilter(height).ToBytes().Length;
                    }
                    body.Write(BitConverter.GetBytes(offset));
                    break;
                case "cfilters.dat":
                    for (int height = 0; height <= tip; height++)
                        body.Write(chain.GetFilter(height).ToBytes());
                    break;
                default:
                    // cfilters/{block} names the block by its pointer, "[height] hash"; blocks/{hash}.
                    if (name.Length < 64 || !uint256.TryParse(name.Substring(name.Length - 64), out var hash) || chain.GetHeight(hash) < 0)
                        return null;
                    if (name.StartsWith("cfilters/"))
                        body.Write(chain.GetFilter(chain.GetHeight(hash)).ToBytes());
                    else if (name.StartsWith("blocks/"))
                        body.Write(chain.GetBlock(chain.GetHeight(hash)).ToBytes());
                    else
                        return null;
                    break;
            }
            return new FrontResponse { Body = body.ToArray() };
        }

        /// <summary>
        /// {erc}/{pubKeyHash}: r and s, 32 bytes each, hashed from the request.
        /// </summary>
        FrontResponse Airdrop(FrontRequest request)
        {
            var id = request.Path.Substring("/AIRDROP_API_ID/api/v1/airdropid/".Length);
            return FrontResponse.Json(new
            {
                r = "0x" + Encoders.Hex.EncodeData(Hashes.SHA256(Encoding.UTF8.GetBytes("r/" + id))),
                s = "0x" + Encoders.Hex.EncodeData(Hashes.SHA256(Encoding.UTF8.GetBytes("s/" + id)))
            });
        }
    }
}
