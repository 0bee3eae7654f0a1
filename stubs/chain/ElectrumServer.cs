// Stand-in for an Electrum server of the PKT network: the newline-delimited JSON-RPC calls of
// ElectrumLightBackend and ElectrumHeavyBackend with the fields they read, and the header and
// script hash notifications, served on 127.0.0.1 from the chain stand-in. Plain TCP; a client that
// opens with a TLS handshake (ssl://) gets a certificate of the stand-in's authority.
using NBitcoin;
using NBitcoin.Crypto;
using NBitcoin.DataEncoders;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ChainStandIn
{
    class ElectrumServer
    {
        class Session
        {
            public TcpClient Client;
            public Stream Stream;
            public bool HeadersSubscribed;
            // The last status sent for each subscribed script hash.
            public Dictionary<string, string> Statuses = new Dictionary<string, string>();

            public void Write(Dictionary<string, object> message)
            {
                var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message) + "\n");
                lock (this)
                    Stream.Write(bytes);
            }
        }

        readonly ChainState chain;
        readonly CertificateAuthority authority;
        readonly TcpListener listener;
        readonly List<Session> sessions = new List<Session>();

        public ElectrumServer(ChainState chain, CertificateAuthority authority, int port)
        {
            this.chain = chain;
            this.authority = authority;
            chain.Changed += OnChanged;
            listener = Loopback.Listen(port, client => _ = Serve(client));
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Stop()
        {
            chain.Changed -= OnChanged;
            listener.Stop();
            lock (sessions)
                foreach (var session in sessions)
                    session.Client.Dispose();
        }

        async Task Serve(TcpClient client)
        {
            var session = new Session { Client = client, Stream = client.GetStream() };
            try
            {
                var first = new byte[1];
                if (await client.Client.ReceiveAsync(first, SocketFlags.Peek) == 1 && first[0] == 0x16)
                {
                    var tls = new SslStream(session.Stream);
                    await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                    {
                        ServerCertificateSelectionCallback = (sender, host) => authority.GetServerCertificate(string.IsNullOrEmpty(host) ? "127.0.0.1" : host)
                    });
                    session.Stream = tls;
                }
                lock (sessions)
                    sessions.Add(session);
                var reader = new StreamReader(session.Stream, new UTF8Encoding(false));
                string line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    if (line.Trim().Length == 0)
                        continue;
                    var request = JsonDocument.Parse(line).RootElement;
                    var reply = new Dictionary<string, object> { ["jsonrpc"] = "2.0", ["id"] = request.GetProperty("id") };
                    try
                    {
                        request.TryGetProperty("params", out var parameters);
                        reply["result"] = Call(session, request.GetProperty("method").GetString(), parameters);
                    }
                    catch (Exception e)
                    {
                        // Every failure here gets code 1, an unknown method or malformed
                        // parameters included, where an Electrum server answers an unknown method
                        // with the JSON-RPC code -32601 and bad parameters with -32602.
                        reply["error"] = new Dictionary<string, object> { ["code"] = 1, ["message"] = e.Message };
                    }
                    session.Write(reply);
                }
            }
            catch (Exception)
            {
                // The client left, or the server stops.
            }
            finally
            {
                lock (sessions)
                    sessions.Remove(session);
                client.Dispose();
            }
        }

        object Call(Session session, string method, JsonElement parameters)
        {
            switch (method)
            {
                case "server.version":
                    // The answer is fixed and the client's name and protocol range are ignored,
                    // whereas an Electrum server negotiates a protocol version with the client and
                    // refuses one it cannot serve.
                    return new[] { "chain-stand-in 1.0", "1.4" };
                case "blockchain.headers.subscribe":
                    session.HeadersSubscribed = true;
                    return TipHeader();
                case "blockchain.scripthash.subscribe":
                    var scripthash = parameters[0].GetString();
                    var status = Status(scripthash);
                    lock (session)
                        session.Statuses[scripthash] = status;
                    return status;
                case "blockchain.scripthash.get_balance":
                    return GetBalance(parameters[0].GetString());
                case "blockchain.scripthash.listunspent":
                    var script = chain.FindScript(parameters[0].GetString());
                    if (script == null)
                        return new object[0];
                    return chain.Unspent(script).Select(c => new Dictionary<string, object>
                    {
                        ["tx_hash"] = c.Item1.Id.ToString(),
                        ["tx_pos"] = c.Item2,
                        ["height"] = Math.Max(c.Item1.Height, 0),
                        ["value"] = c.Item1.Tx.Outputs[c.Item2].Value.Satoshi
                    }).ToArray();
                case "blockchain.scripthash.get_history":
                    // Mempool entries carry no fee here, unlike the Electrum protocol's history,
                    // which adds a fee field to each unconfirmed transaction.
                    return GetHistory(parameters[0].GetString()).Select(h => new Dictionary<string, object>
                    {
                        ["tx_hash"] = h.Item1,
                        ["height"] = h.Item2
                    }).ToArray();
                case "blockchain.transaction.get":
                    // Any verbose parameter is ignored, so the raw hex always comes back, whereas
                    // the Electrum protocol returns a decoded transaction object when verbose is
                    // true.
                    var tx = chain.GetTx(uint256.Parse(parameters[0].GetString()));
                    if (tx == null)
                        throw new InvalidOperationException("No such mempool or blockchain transaction.");
                    return tx.Tx.ToHex();
                case "blockchain.transaction.broadcast":
                    var broadcast = Transaction.Parse(parameters[0].GetString(), ChainState.Network);
                    var error = chain.Accept(broadcast);
                    if (error != null)
                        throw new InvalidOperationException("the transaction was rejected by network rules.\n\n" + error);
                    return broadcast.GetHash().ToString();
                case "blockchain.block.header":
                    var header = HeaderHex(parameters[0].GetInt32());
                    // With a checkpoint height the header comes in an object, whose proof this
                    // stand-in leaves empty.
                    if (parameters.GetArrayLength() > 1 && parameters[1].GetInt32() > 0)
                        return new Dictionary<string, object> { ["header"] = header, ["branch"] = new string[0], ["root"] = "" };
                    return header;
                case "blockchain.block.headers":
                    int start = parameters[0].GetInt32();
                    int count = Math.Max(0, Math.Min(parameters[1].GetInt32(), chain.Height - start + 1));
                    return new Dictionary<string, object>
                    {
                        ["hex"] = string.Concat(Enumerable.Range(start, count).Select(HeaderHex)),
                        ["count"] = count,
                        ["max"] = 2016
                    };
                default:
                    throw new InvalidOperationException("unknown method " + method);
            }
        }

        string HeaderHex(int height)
        {
            var block = chain.GetBlock(height);
            if (block == null)
                throw new InvalidOperationException("height " + height + " out of range");
            return Encoders.Hex.EncodeData(block.Header.ToBytes());
        }

        Dictionary<string, object> TipHeader()
        {
            int height = chain.Height;
            return new Dictionary<string, object> { ["height"] = height, ["hex"] = HeaderHex(height) };
        }

        /// <summary>
        /// The script's transactions as (hash, height): confirmed ones at their height, the
        /// mempool's at 0, or -1 when they spend a mempool output.
        /// </summary>
        List<Tuple<string, int>> GetHistory(string scripthash)
        {
            var script = chain.FindScript(scripthash);
            if (script == null)
                return new List<Tuple<string, int>>();
            return chain.History(script).Select(r => Tuple.Create(r.Id.ToString(),
                r.Height >= 0 ? r.Height : r.Tx.Inputs.Any(i => chain.GetTx(i.PrevOut.Hash).Height < 0) ? -1 : 0)).ToList();
        }

        string Status(string scripthash)
        {
            var history = GetHistory(scripthash);
            if (history.Count == 0)
                return null;
            var text = string.Concat(history.Select(h => h.Item1 + ":" + h.Item2 + ":"));
            return Encoders.Hex.EncodeData(Hashes.SHA256(Encoding.ASCII.GetBytes(text)));
        }

        /// <summary>
        /// Confirmed: the confirmed outputs no confirmed transaction spends. Unconfirmed: what the
        /// mempool pays to the script less what it spends from it.
        /// </summary>
        Dictionary<string, object> GetBalance(string scripthash)
        {
            long confirmed = 0, unconfirmed = 0;
            var script = chain.FindScript(scripthash);
            if (script != null)
            {
                foreach (var output in chain.Outputs(script))
                {
                    var spender = output.Item3;
                    if (output.Item1.Height < 0)
                        unconfirmed += output.Item2;
                    else if (spender == null || spender.Height < 0)
                        confirmed += output.Item2;
                    if (spender != null && spender.Height < 0)
                        unconfirmed -= output.Item2;
                }
            }
            return new Dictionary<string, object> { ["confirmed"] = confirmed, ["unconfirmed"] = unconfirmed };
        }

        void OnChanged(bool mined)
        {
            List<Session> all;
            lock (sessions)
                all = sessions.ToList();
            foreach (var session in all)
            {
                try
                {
                    if (mined && session.HeadersSubscribed)
                        session.Write(Notification("blockchain.headers.subscribe", TipHeader()));
                    List<string> subscribed;
                    lock (session)
                        subscribed = session.Statuses.Keys.ToList();
                    foreach (var scripthash in subscribed)
                    {
                        var status = Status(scripthash);
                        lock (session)
                        {
                            if (session.Statuses[scripthash] == status)
                                continue;
                            session.Statuses[scripthash] = status;
                        }
                        session.Write(Notification("blockchain.scripthash.subscribe", scripthash, status));
                    }
                }
                catch (Exception)
                {
                    // The session's own loop sees the client leave.
                }
            }
        }

        static Dictionary<string, object> Notification(string method, params object[] parameters)
        {
            return new Dictionary<string, object> { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = parameters };
        }
    }
}
