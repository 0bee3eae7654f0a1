// Stand-in for the pktwallet full-node wallet program that ships beside the wallet. It holds one
// wallet in a JSON file under its data folder and simulates it with no chain: addresses come from
// the wallet's seed, coins come from --give, blocks from --mine, and sends and votes stay pending
// until the next mined block. Without --listen it answers line-delimited JSON-RPC on standard
// input and output; with --listen 127.0.0.1:PORT --user U --pass P it serves the same methods as
// JSON-RPC over HTTP with basic auth. Each reply carries both "result" and "error", the one not
// in use null.
//
//   pktwallet [--datadir DIR] [--wallet NAME] [--connect URL]        serve on stdin/stdout
//   pktwallet ... --listen 127.0.0.1:PORT --user U --pass P          serve over HTTP
//   pktwallet ... --create       reads the passphrase and the seed (empty: a new one) as two lines
//                                of standard input, makes the wallet and prints its seed words
//   pktwallet ... [--give ADDRESS=AMOUNT]... [--mine BLOCKS]         gives the wallet's address
//                                coins in a new block, mines blocks, and exits
using Konscious.Security.Cryptography;
using NBitcoin;
using NBitcoin.Altcoins;
using NBitcoin.DataEncoders;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PktwalletStub
{
    class RpcError : Exception
    {
        public int Code;

        public RpcError(int code, string message) : base(message)
        {
            Code = code;
        }
    }

    class WalletAddress
    {
        // Path is set for an address derived from the seed ("0/N"), Key (WIF) for an imported one.
        public string Address, Path, Key;
        public bool Legacy;
    }

    class Coin
    {
        public string Txid, Address;
        public int Vout, Height;
        public decimal Amount;
        public bool Spent;
    }

    class TxEntry
    {
        public string Txid, Address, Category;
        public decimal Amount;
        public int Height;
        public long Time;
    }

    class Vote
    {
        public string For;
        public bool Candidate;
        public long Time;
    }

    /// <summary>
    /// The wallet file. Height 0 marks a coin or transaction that is not yet in a block.
    /// </summary>
    class WalletState
    {
        public string Seed, RootKey, PassSalt, PassHash;
        public int Height = 1000, Birthday, NextSegwit, NextLegacy, ResyncVisited = -1;
        public List<WalletAddress> Addresses = new List<WalletAddress>();
        public List<Coin> Coins = new List<Coin>();
        public List<TxEntry> Txs = new List<TxEntry>();
        public Dictionary<string, Vote> Votes = new Dictionary<string, Vote>();
    }

    class Program
    {
        static readonly Network Net = PacketCrypt.Instance.Mainnet;
        static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };
        /// <summary>
        /// Every send pays this one fixed fee, whatever its number of inputs and outputs, where a
        /// wallet that builds real transactions derives the fee from the transaction's size and a
        /// fee rate. Example: spending coins of 1 and 2 to send 2.5 leaves change of 3 - 2.5 -
        /// 0.0001 = 0.4999.
        /// </summary>
        const decimal Fee = 0.0001m;
        // Votes last 129600 blocks of one minute.
        const long VoteSeconds = 129600 * 60;

        static string path;
        static WalletState S;
        static DateTime unlockedUntil = DateTime.MinValue;

        static int Main(string[] args)
        {
            string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "SelnoTro", "pktwallet");
            string wallet = null, listen = null, user = null, pass = null;
            bool create = false;
            int mine = 0;
            var gives = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--datadir": dataDir = args[++i]; break;
                    case "--wallet": wallet = args[++i]; break;
                    // There is no chain: the node to connect to is taken and not used.
                    case "--connect": i++; break;
                    case "--listen": listen = args[++i]; break;
                    case "--user": user = args[++i]; break;
                    case "--pass": pass = args[++i]; break;
                    case "--create": create = true; break;
                    case "--give": gives.Add(args[++i]); break;
                    case "--mine": mine = int.Parse(args[++i]); break;
                    default:
                        Console.Error.WriteLine("pktwallet: unknown option " + args[i]);
                        return 2;
                }
            }
            if (listen != null && (!listen.StartsWith("127.0.0.1:") || user == null || pass == null))
            {
                Console.Error.WriteLine("pktwallet: --listen takes 127.0.0.1:PORT and needs --user and --pass");
                return 2;
            }

            path = Path.Combine(dataDir, string.IsNullOrEmpty(wallet) ? "default" : wallet, "wallet.json");
            if (create == File.Exists(path))
            {
                Console.Error.WriteLine(create ? "pktwallet: the wallet exists already: " + path : "pktwallet: no wallet at " + path + "; make one with --create");
                return 1;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            FileStream walletLock;
            try
            {
                walletLock = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                Console.Error.WriteLine("pktwallet: the wallet is in use by another pktwallet");
                return 1;
            }

            using (walletLock)
            {
                if (create)
                    return Create(Console.ReadLine() ?? "", (Console.ReadLine() ?? "").Trim());

                S = JsonSerializer.Deserialize<WalletState>(File.ReadAllText(path), Options);
                if (gives.Count > 0 || mine > 0)
                    return GiveAndMine(gives, mine);

                if (listen != null)
                {
                    ServeHttp(listen, user, pass);
                }
                else
                {
                    string line;
                    while ((line = Console.In.ReadLine()) != null)
                    {
                        if (line.Trim().Length > 0)
                            Console.Out.WriteLine(Handle(line));
                    }
                }
                return 0;
            }
        }

        static void Save()
        {
            File.WriteAllText(path, JsonSerializer.Serialize(S, Options));
        }

        static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>
        /// Transaction ids here are 32 random bytes, not the double SHA-256 hash of a serialized
        /// transaction as on a real chain, so no id this stub hands out names a transaction that
        /// any node knows.
        /// </summary>
        static string NewTxid() => new uint256(RandomUtils.GetBytes(32)).ToString();

        static int Create(string passphrase, string seed)
        {
            ExtKey root;
            bool newSeed = seed.Length == 0;
            try
            {
                if (newSeed)
                    root = NewSeed(out seed);
                else if (seed.Split(' ').Length == 15)
                    root = DecodeSeed(seed, passphrase);
                else if (System.Text.RegularExpressions.Regex.IsMatch(seed, "^([A-Fa-f0-9]{2})+$"))
                    root = ExtKey.CreateFromSeed(Encoders.Hex.DecodeData(seed));
                else
                    throw new FormatException("The seed must be 15 words or hexadecimal");
            }
            catch (Exception e) when (e is FormatException || e is InvalidOperationException)
            {
                Console.Error.WriteLine("pktwallet: the seed is not valid: " + e.Message);
                return 1;
            }

            byte[] salt = RandomUtils.GetBytes(16);
            S = new WalletState
            {
                Seed = seed,
                RootKey = root.ToString(Net),
                PassSalt = Encoders.Hex.EncodeData(salt),
                PassHash = HashPassphrase(passphrase, salt)
            };
            // A restored wallet may hold coins from the start of the chain.
            S.Birthday = newSeed ? S.Height : 0;
            Save();
            Console.WriteLine(seed);
            return 0;
        }

        static string HashPassphrase(string passphrase, byte[] salt)
        {
            return Encoders.Hex.EncodeData(Rfc2898DeriveBytes.Pbkdf2(passphrase, salt, 10000, HashAlgorithmName.SHA256, 32));
        }

        static byte SeedChecksum(byte[] seedbytes)
        {
            using (var blake = new HMACBlake2B(256))
                return blake.ComputeHash(seedbytes)[0];
        }

        /// <summary>
        /// A new 15-word seed: a flags byte (0: no seed passphrase), a checksum byte and 19 seed
        /// bytes that start with the days since 1970, packed 11 bits a word from the last byte.
        /// </summary>
        static ExtKey NewSeed(out string words)
        {
            byte[] seedbytes = new byte[21];
            RandomUtils.GetBytes(seedbytes);
            ushort days = (ushort)(Now / 86400);
            seedbytes[0] = 0;
            seedbytes[1] = 0;
            seedbytes[2] = (byte)(days >> 8);
            seedbytes[3] = (byte)days;
            var root = ExtKey.CreateFromSeed(seedbytes.Skip(2).ToArray());
            seedbytes[1] = SeedChecksum(seedbytes);

            BigInteger value = new BigInteger(seedbytes.Reverse().ToArray());
            int[] indices = new int[15];
            for (int i = 0; i < 15; i++, value >>= 11)
                indices[i] = (int)(value & 0x7ff);
            words = Wordlist.English.GetSentence(indices);
            return root;
        }

        static ExtKey DecodeSeed(string words, string passphrase)
        {
            var indices = Wordlist.English.ToIndices(words.ToLowerInvariant());
            BigInteger value = 0;
            for (int i = indices.Length - 1; i >= 0; i--)
                value = (value << 11) | indices[i];
            byte[] seedbytes = value.ToByteArray();
            Array.Resize(ref seedbytes, 21);
            Array.Reverse(seedbytes);

            byte checksum = seedbytes[1];
            if (((seedbytes[0] >> 1) & 0b1111) != 0)
                throw new InvalidOperationException("unknown seed version");
            seedbytes[0] &= 0b1_1111;
            seedbytes[1] = 0;
            if (SeedChecksum(seedbytes) != checksum)
                throw new InvalidOperationException("wrong checksum");
            if ((seedbytes[0] & 1) != 0)
            {
                // The seed bytes are encrypted with the seed passphrase.
                var argon2 = new Argon2id(Encoding.ASCII.GetBytes(passphrase))
                {
                    Salt = Encoding.ASCII.GetBytes("pktwallet seed 0"),
                    Iterations = 32,
                    MemorySize = 262144,
                    DegreeOfParallelism = 8
                };
                byte[] hash = argon2.GetBytes(19);
                for (int i = 2; i < 21; i++)
                    seedbytes[i] ^= hash[i - 2];
            }
            return ExtKey.CreateFromSeed(seedbytes.Skip(2).ToArray());
        }

        static int GiveAndMine(List<string> gives, int mine)
        {
            if (gives.Count > 0)
                S.Height++;
            foreach (string give in gives)
            {
                string[] parts = give.Split('=');
                if (parts.Length != 2 || FindAddress(parts[0]) == null)
                {
                    Console.Error.WriteLine("pktwallet: --give takes ADDRESS=AMOUNT with an address of this wallet: " + give);
                    return 2;
                }
                string txid = NewTxid();
                decimal amount = decimal.Parse(parts[1], CultureInfo.InvariantCulture);
                S.Coins.Add(new Coin { Txid = txid, Address = parts[0], Amount = amount, Height = S.Height });
                S.Txs.Add(new TxEntry { Txid = txid, Address = parts[0], Amount = amount, Category = "receive", Height = S.Height, Time = Now });
            }
            if (mine > 0)
            {
                // Pending coins and transactions go into the first mined block.
                foreach (var coin in S.Coins.Where(x => x.Height == 0))
                    coin.Height = S.Height + 1;
                foreach (var tx in S.Txs.Where(x => x.Height == 0))
                    tx.Height = S.Height + 1;
                S.Height += mine;
            }
            Save();
            return 0;
        }

        static void ServeHttp(string listen, string user, string pass)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://" + listen + "/");
            listener.Start();
            Console.WriteLine("pktwallet listening on http://" + listen + "/");
            string authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + pass));
            while (true)
            {
                var context = listener.GetContext();
                string body;
                using (var reader = new StreamReader(context.Request.InputStream))
                    body = reader.ReadToEnd();
                if (context.Request.Headers["Authorization"] != authorization)
                {
                    context.Response.StatusCode = 401;
                    context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"pktwallet\"");
                    context.Response.Close();
                    continue;
                }
                context.Response.ContentType = "application/json";
                context.Response.Close(Encoding.UTF8.GetBytes(Handle(body)), false);
            }
        }

        /// <summary>
        /// Answers one request; a successful call saves the wallet.
        /// </summary>
        static string Handle(string request)
        {
            JsonNode id = null;
            try
            {
                using (var doc = JsonDocument.Parse(request))
                {
                    var root = doc.RootElement;
                    if (root.TryGetProperty("id", out var idElement))
                        id = JsonNode.Parse(idElement.GetRawText());
                    if (!root.TryGetProperty("method", out var method) || method.ValueKind != JsonValueKind.String)
                        throw new RpcError(-32600, "Invalid request");
                    var @params = root.TryGetProperty("params", out var p) && p.ValueKind == JsonValueKind.Array ? p.EnumerateArray().ToArray() : new JsonElement[0];
                    var result = Call(method.GetString(), @params);
                    Save();
                    return new JsonObject { ["id"] = id, ["result"] = result, ["error"] = null }.ToJsonString();
                }
            }
            catch (Exception e)
            {
                int code = e is RpcError rpc ? rpc.Code : e is JsonException ? -32700 : -32602;
                return new JsonObject { ["id"] = id, ["result"] = null, ["error"] = new JsonObject { ["code"] = code, ["message"] = e.Message } }.ToJsonString();
            }
        }

        static void RequireUnlocked()
        {
            if (DateTime.UtcNow >= unlockedUntil)
                throw new RpcError(-13, "Error: Please enter the wallet passphrase with walletpassphrase first.");
        }

        static WalletAddress FindAddress(string address) => S.Addresses.Find(x => x.Address == address);

        static Key KeyOf(WalletAddress address)
        {
            if (address.Key != null)
                return Key.Parse(address.Key, Net);
            return ExtKey.Parse(S.RootKey, Net).Derive(KeyPath.Parse((address.Legacy ? "m/44'/0'/0'/" : "m/84'/0'/0'/") + address.Path)).PrivateKey;
        }

        static int Confirmations(int height) => height == 0 ? 0 : S.Height - height + 1;

        static JsonNode Call(string method, JsonElement[] p)
        {
            switch (method)
            {
                case "walletpassphrase":
                    if (HashPassphrase(p[0].GetString(), Encoders.Hex.DecodeData(S.PassSalt)) != S.PassHash)
                        throw new RpcError(-14, "Error: The wallet passphrase entered was incorrect.");
                    unlockedUntil = DateTime.UtcNow.AddSeconds(p[1].GetInt32());
                    return null;
                case "walletlock":
                    unlockedUntil = DateTime.MinValue;
                    return null;
                case "importprivkey":
                    return ImportPrivateKey(p[0].GetString(), p.Length > 3 && p[3].GetBoolean());
                case "stopresync":
                    if (S.ResyncVisited < 0)
                        throw new RpcError(-1, "No resync is in progress");
                    S.ResyncVisited = -1;
                    return null;
                case "resync":
                    // resync FROM TO [ADDRESSES DROPDB]: a running resync restarts at FROM (-1: the
                    // birthday block), which becomes the birthday when it is lower.
                    int from = p[0].GetInt32() < 0 ? S.Birthday : p[0].GetInt32();
                    S.Birthday = Math.Min(S.Birthday, from);
                    S.ResyncVisited = from;
                    return null;
                case "getnewaddress":
                    return GetNewAddress(p.Length > 0 && p[0].GetBoolean());
                case "getwalletseed":
                    return S.Seed;
                case "sendfrom":
                    RequireUnlocked();
                    return Send(p[0].GetString(), p[1].GetDecimal(), p[2].EnumerateArray().Select(x => x.GetString()).ToArray());
                case "sendvote":
                    return SendVote(p[0].GetString(), p[1].GetString(), p[2].GetBoolean());
                case "getinfo":
                    return GetInfo();
                case "getaddressbalances":
                    return GetAddressBalances(p[0].GetInt32(), p[1].GetInt32() != 0);
                case "listtransactions":
                    return ListTransactions(p[0].GetInt32(), p[1].GetInt32());
                case "dumpprivkey":
                    RequireUnlocked();
                    var address = FindAddress(p[0].GetString()) ?? throw new RpcError(-4, "Address not found in wallet");
                    return KeyOf(address).GetWif(Net).ToString();
                case "getsecret":
                    using (var hmac = new HMACSHA256(ExtKey.Parse(S.RootKey, Net).PrivateKey.ToBytes()))
                        return Encoders.Hex.EncodeData(hmac.ComputeHash(Encoding.UTF8.GetBytes(p[0].GetString())));
                default:
                    throw new RpcError(-32601, "Method not found: " + method);
            }
        }

        static JsonNode ImportPrivateKey(string wif, bool legacy)
        {
            RequireUnlocked();
            Key key;
            try
            {
                key = Key.Parse(wif, Net);
            }
            catch (FormatException)
            {
                throw new RpcError(-5, "Invalid private key encoding");
            }
            string address = key.PubKey.GetAddress(legacy ? ScriptPubKeyType.Legacy : ScriptPubKeyType.Segwit, Net).ToString();
            if (FindAddress(address) == null)
                S.Addresses.Add(new WalletAddress { Address = address, Key = wif, Legacy = legacy });
            return null;
        }

        static JsonNode GetNewAddress(bool legacy)
        {
            var address = new WalletAddress { Path = "0/" + (legacy ? S.NextLegacy++ : S.NextSegwit++), Legacy = legacy };
            address.Address = KeyOf(address).PubKey.GetAddress(legacy ? ScriptPubKeyType.Legacy : ScriptPubKeyType.Segwit, Net).ToString();
            S.Addresses.Add(address);
            return address.Address;
        }

        /// <summary>
        /// Spends every confirmed coin of the given addresses (none given: of the wallet); the
        /// change goes back to the first of them. Amount 0 sends all of it less the fee.
        /// </summary>
        static string Send(string to, decimal amount, string[] from)
        {
            CheckAddress(to);
            var coins = S.Coins.Where(x => !x.Spent && x.Height > 0 && (from.Length == 0 || from.Contains(x.Address))).ToList();
            decimal total = coins.Sum(x => x.Amount);
            if (amount == 0)
                amount = total - Fee;
            if (amount <= 0 || total < amount + Fee)
                throw new RpcError(-6, "Insufficient funds");

            string txid = NewTxid();
            foreach (var coin in coins)
                coin.Spent = true;
            int vout = 0;
            if (FindAddress(to) != null)
            {
                S.Coins.Add(new Coin { Txid = txid, Vout = vout++, Address = to, Amount = amount });
                S.Txs.Add(new TxEntry { Txid = txid, Address = to, Amount = amount, Category = "receive", Time = Now });
            }
            if (total - amount - Fee > 0)
                S.Coins.Add(new Coin { Txid = txid, Vout = vout, Address = from.Length > 0 ? from[0] : coins[0].Address, Amount = total - amount - Fee });
            S.Txs.Add(new TxEntry { Txid = txid, Address = to, Amount = -amount, Category = "send", Time = Now });
            return txid;
        }

        static void CheckAddress(string address)
        {
            try
            {
                BitcoinAddress.Create(address, Net);
            }
            catch (FormatException)
            {
                throw new RpcError(-5, "Invalid address: " + address);
            }
        }

        /// <summary>
        /// A vote is a send of the address's coins to itself that carries the vote; an empty
        /// vote-for withdraws it.
        /// </summary>
        static string SendVote(string from, string voteFor, bool candidate)
        {
            RequireUnlocked();
            if (FindAddress(from) == null)
                throw new RpcError(-4, "Address not found in wallet");
            if (!string.IsNullOrEmpty(voteFor))
                CheckAddress(voteFor);
            string txid = Send(from, 0, new[] { from });
            S.Votes[from] = new Vote { For = voteFor, Candidate = candidate, Time = Now };
            return txid;
        }

        /// <summary>
        /// Each call moves a running resync 250 blocks on, and ends it at the tip.
        /// </summary>
        static JsonNode GetInfo()
        {
            // A resync here moves only when getinfo is called, so with no calls it never advances,
            // where a real resync runs on its own in the background. Example: visited 1000 at
            // height 1300 becomes 1250, then 1300; the next call ends it (-1), yet that call still
            // reports MaintenanceInProgress true from the old value.
            int visited = S.ResyncVisited;
            if (visited >= 0)
                S.ResyncVisited = visited >= S.Height ? -1 : Math.Min(S.Height, visited + 250);
            // Both heights are the wallet's own and IsSyncing is always false because there is no
            // backend to catch up with, where a wallet on a chain reports the node's height and
            // its own sync state.
            return new JsonObject
            {
                ["CurrentHeight"] = S.Height,
                ["BackendHeight"] = S.Height,
                ["IsSyncing"] = false,
                ["Locked"] = DateTime.UtcNow >= unlockedUntil,
                ["WalletStats"] = new JsonObject
                {
                    ["SyncCurrentBlock"] = S.Height,
                    ["BirthdayBlock"] = S.Birthday,
                    ["MaintenanceInProgress"] = visited >= 0,
                    ["MaintenanceLastBlockVisited"] = Math.Max(visited, 0)
                }
            };
        }

        static JsonNode GetAddressBalances(int minconf, bool showZero)
        {
            var result = new JsonArray();
            foreach (var address in S.Addresses)
            {
                var coins = S.Coins.Where(x => !x.Spent && x.Address == address.Address).ToList();
                decimal total = coins.Sum(x => x.Amount);
                decimal spendable = coins.Where(x => Confirmations(x.Height) >= minconf).Sum(x => x.Amount);
                if (total == 0 && !showZero)
                    continue;
                var item = new JsonObject
                {
                    ["address"] = address.Address,
                    ["total"] = total,
                    ["stotal"] = (long)(total * 1073741824),
                    ["spendable"] = spendable,
                    ["unconfirmed"] = total - spendable,
                    ["outputcount"] = coins.Count
                };
                if (S.Votes.TryGetValue(address.Address, out var vote))
                {
                    item["vote"] = new JsonObject
                    {
                        ["vote_for"] = vote.For,
                        ["is_candidate"] = vote.Candidate,
                        ["estimated_expiration_sec"] = vote.Time + VoteSeconds
                    };
                }
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Newest first: skips the newest FROM entries and lists COUNT.
        /// </summary>
        static JsonNode ListTransactions(int count, int from)
        {
            var result = new JsonArray();
            foreach (var tx in Enumerable.Reverse(S.Txs).Skip(from).Take(count))
            {
                var item = new JsonObject
                {
                    ["address"] = tx.Address,
                    ["amount"] = tx.Amount,
                    ["category"] = tx.Category,
                    ["txid"] = tx.Txid,
                    ["confirmations"] = Confirmations(tx.Height),
                    ["time"] = tx.Time
                };
                // The blocktime is the time the entry was made, not the time of a mined block.
                if (tx.Height > 0)
                    item["blocktime"] = tx.Time;
                result.Add(item);
            }
            return result;
        }
    }
}
