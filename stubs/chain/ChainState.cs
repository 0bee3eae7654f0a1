// Stand-in for the PKT network's chain as its servers know it: a small chain held in memory, built
// with NBitcoin on the project's PacketCrypt network (plain Bitcoin block layout, an easy target so
// that mining is a short nonce loop), its own key mining the blocks, and a mempool whose
// transactions go into the next block.
using NBitcoin;
using NBitcoin.Altcoins;
using NBitcoin.Crypto;
using NBitcoin.DataEncoders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ChainStandIn
{
    /// <summary>
    /// A transaction of the chain, or of the mempool while Height is -1.
    /// </summary>
    class TxRecord
    {
        public Transaction Tx;
        public uint256 Id;
        public int Height;
        public DateTimeOffset Time;
        // The outputs the inputs spend; null for a coinbase.
        public TxOut[] Prevouts;
    }

    class ChainState
    {
        public static readonly Network Network = PacketCrypt.Instance.Mainnet;
        static readonly Money Subsidy = Money.Satoshis(1000L << 30);
        static readonly Money Fee = Money.Satoshis(10000);
        static readonly GolombRiceFilter EmptyFilter = new GolombRiceFilter(new byte[] { 0 });

        readonly object sync = new object();
        readonly Key minerKey = new Key();
        readonly List<Block> blocks = new List<Block>();
        readonly List<GolombRiceFilter> filters = new List<GolombRiceFilter>();
        readonly Dictionary<uint256, int> heights = new Dictionary<uint256, int>();
        readonly List<TxRecord> records = new List<TxRecord>();
        readonly List<TxRecord> mempool = new List<TxRecord>();
        readonly Dictionary<uint256, TxRecord> byId = new Dictionary<uint256, TxRecord>();
        readonly Dictionary<OutPoint, TxRecord> spentBy = new Dictionary<OutPoint, TxRecord>();
        readonly Dictionary<string, Script> scriptsByHash = new Dictionary<string, Script>();

        /// <summary>
        /// Raised after a transaction enters the mempool (false) or blocks are mined (true).
        /// </summary>
        public event Action<bool> Changed;

        public bool MineAtOnce { get; set; }

        public ChainState()
        {
            AddBlock(Network.GetGenesis());
        }

        Script MinerScript => minerKey.PubKey.GetScriptPubKey(ScriptPubKeyType.Segwit);

        public int Height
        {
            get { lock (sync) return blocks.Count - 1; }
        }

        public Block GetBlock(int height)
        {
            lock (sync) return height >= 0 && height < blocks.Count ? blocks[height] : null;
        }

        /// <summary>
        /// The height of a block of the chain, -1 when unknown.
        /// </summary>
        public int GetHeight(uint256 hash)
        {
            lock (sync) return heights.TryGetValue(hash, out int height) ? height : -1;
        }

        public GolombRiceFilter GetFilter(int height)
        {
            lock (sync) return filters[height];
        }

        public TxRecord GetTx(uint256 id)
        {
            lock (sync) return byId.TryGetValue(id, out var record) ? record : null;
        }

        public List<TxRecord> GetMempool()
        {
            lock (sync) return mempool.ToList();
        }

        public Script FindScript(string scripthash)
        {
            lock (sync) return scriptsByHash.TryGetValue(scripthash, out var script) ? script : null;
        }

        /// <summary>
        /// The transactions paying to or spending from a script, in chain order, the mempool last.
        /// </summary>
        public List<TxRecord> History(Script script)
        {
            lock (sync)
                return records.Where(r => r.Tx.Outputs.Any(o => o.ScriptPubKey == script) ||
                    (r.Prevouts != null && r.Prevouts.Any(o => o.ScriptPubKey == script))).ToList();
        }

        /// <summary>
        /// Each output to a script: its transaction, its value and the transaction that spends
        /// it (null when none), in chain order, the mempool last.
        /// </summary>
        public List<Tuple<TxRecord, long, TxRecord>> Outputs(Script script)
        {
            lock (sync)
            {
                var result = new List<Tuple<TxRecord, long, TxRecord>>();
                foreach (var r in records)
                    for (int i = 0; i < r.Tx.Outputs.Count; i++)
                        if (r.Tx.Outputs[i].ScriptPubKey == script)
                            result.Add(Tuple.Create(r, r.Tx.Outputs[i].Value.Satoshi, spentBy.TryGetValue(new OutPoint(r.Id, i), out var spender) ? spender : null));
                return result;
            }
        }

        /// <summary>
        /// The outputs to a script that nothing spends, not even the mempool.
        /// </summary>
        public List<Tuple<TxRecord, int>> Unspent(Script script)
        {
            lock (sync)
            {
                var result = new List<Tuple<TxRecord, int>>();
                foreach (var r in records)
                    for (int i = 0; i < r.Tx.Outputs.Count; i++)
                        if (r.Tx.Outputs[i].ScriptPubKey == script && !spentBy.ContainsKey(new OutPoint(r.Id, i)))
                            result.Add(Tuple.Create(r, i));
                return result;
            }
        }

        static string ScriptHash(Script script)
        {
            return Encoders.Hex.EncodeData(Hashes.SHA256(script.ToBytes()).Reverse().ToArray());
        }

        /// <summary>
        /// Takes a transaction into the mempool; the reason it is refused, or null. A known
        /// transaction is taken again without a change.
        /// </summary>
        public string Accept(Transaction tx)
        {
            lock (sync)
            {
                if (byId.ContainsKey(tx.GetHash()))
                    return null;
                if (tx.IsCoinBase || tx.Inputs.Count == 0 || tx.Outputs.Count == 0)
                    return "bad-txns-empty";
                Money inputs = Money.Zero;
                var seen = new HashSet<OutPoint>();
                foreach (var input in tx.Inputs)
                {
                    if (!byId.TryGetValue(input.PrevOut.Hash, out var prev) || input.PrevOut.N >= prev.Tx.Outputs.Count)
                        return "bad-txns-inputs-missingorspent";
                    if (spentBy.TryGetValue(input.PrevOut, out var spender))
                        return spender.Height < 0 ? "txn-mempool-conflict" : "bad-txns-inputs-missingorspent";
                    if (!seen.Add(input.PrevOut))
                        return "bad-txns-inputs-duplicate";
                    inputs += prev.Tx.Outputs[input.PrevOut.N].Value;
                }
                if (tx.TotalOut > inputs)
                    return "bad-txns-in-belowout";
                mempool.Add(Index(tx, -1, DateTimeOffset.UtcNow));
            }
            Changed?.Invoke(false);
            // A moment later, so that a peer's question about the mempool right after its
            // transaction is answered before the new block's inv.
            if (MineAtOnce)
                Task.Delay(500).ContinueWith(_ =>
                {
                    if (GetMempool().Count > 0)
                        Mine(1, null);
                });
            return null;
        }

        /// <summary>
        /// Pays an amount from the coins of the chain's own key in an ordinary transaction, which
        /// enters the mempool.
        /// </summary>
        public uint256 Pay(Script to, Money amount)
        {
            Transaction tx;
            lock (sync)
            {
                var builder = Network.CreateTransactionBuilder();
                builder.AddCoins(Unspent(MinerScript).Select(c => new Coin(c.Item1.Tx, (uint)c.Item2)));
                builder.AddKeys(minerKey);
                builder.Send(to, amount);
                builder.SetChange(MinerScript);
                builder.SendFees(Fee);
                tx = builder.BuildTransaction(true);
            }
            var error = Accept(tx);
            if (error != null)
                throw new InvalidOperationException(error);
            return tx.GetHash();
        }

        /// <summary>
        /// Mines blocks until the chain's own key holds at least the amount.
        /// </summary>
        public void Fund(Money amount)
        {
            while (Unspent(MinerScript).Sum(c => c.Item1.Tx.Outputs[c.Item2].Value.Satoshi) < (amount + Fee).Satoshi)
                Mine(1, null);
        }

        /// <summary>
        /// Mines blocks, the first with the whole mempool; the coinbases pay to a script, by
        /// default to the chain's own key.
        /// </summary>
        public void Mine(int count, Script coinbaseTo)
        {
            if (count <= 0)
                return;
            lock (sync)
            {
                for (int i = 0; i < count; i++)
                    AddBlock(BuildBlock(coinbaseTo ?? MinerScript));
            }
            Changed?.Invoke(true);
        }

        Block BuildBlock(Script coinbaseTo)
        {
            var previous = blocks[blocks.Count - 1].Header;
            var block = Network.Consensus.ConsensusFactory.CreateBlock();
            block.Header.Version = 0x20000000;
            block.Header.HashPrevBlock = previous.GetHash();
            var time = DateTimeOffset.UtcNow;
            block.Header.BlockTime = time > previous.BlockTime ? time : previous.BlockTime.AddSeconds(1);
            block.Header.Bits = new Target(0x207fffff);

            var coinbase = Network.CreateTransaction();
            coinbase.Inputs.Add(new TxIn(new Script(Op.GetPushOp(blocks.Count), OpcodeType.OP_0)));
            var fees = mempool.Sum(r => r.Prevouts.Sum(o => o.Value.Satoshi) - r.Tx.TotalOut.Satoshi);
            coinbase.Outputs.Add(new TxOut(Subsidy + Money.Satoshis(fees), coinbaseTo));
            block.AddTransaction(coinbase);
            foreach (var r in mempool)
                block.AddTransaction(r.Tx);
            block.UpdateMerkleRoot();
            while (!block.Header.CheckProofOfWork())
                block.Header.Nonce++;
            return block;
        }

        void AddBlock(Block block)
        {
            int height = blocks.Count;
            var hash = block.GetHash();
            blocks.Add(block);
            heights[hash] = height;
            // The coinbase goes before the mempool's records, which are the block's other
            // transactions in the same order.
            var coinbase = Index(block.Transactions[0], height, block.Header.BlockTime);
            records.Remove(coinbase);
            records.Insert(records.Count - mempool.Count, coinbase);
            foreach (var r in mempool)
            {
                r.Height = height;
                r.Time = block.Header.BlockTime;
            }
            mempool.Clear();
            filters.Add(BuildFilter(block, hash));
        }

        TxRecord Index(Transaction tx, int height, DateTimeOffset time)
        {
            var record = new TxRecord { Tx = tx, Id = tx.GetHash(), Height = height, Time = time };
            if (!tx.IsCoinBase)
            {
                record.Prevouts = tx.Inputs.Select(i => byId[i.PrevOut.Hash].Tx.Outputs[i.PrevOut.N]).ToArray();
                foreach (var input in tx.Inputs)
                    spentBy[input.PrevOut] = record;
            }
            foreach (var output in tx.Outputs)
                scriptsByHash[ScriptHash(output.ScriptPubKey)] = output.ScriptPubKey;
            records.Add(record);
            byId[record.Id] = record;
            return record;
        }

        /// <summary>
        /// The block's basic BIP158 filter: the scripts it pays to and the scripts it spends.
        /// </summary>
        GolombRiceFilter BuildFilter(Block block, uint256 hash)
        {
            var entries = block.Transactions.SelectMany(tx => tx.Outputs)
                .Select(o => o.ScriptPubKey)
                .Concat(block.Transactions.Where(tx => !tx.IsCoinBase).SelectMany(tx => byId[tx.GetHash()].Prevouts.Select(o => o.ScriptPubKey)))
                .Where(s => s.Length > 0 && !s.IsUnspendable)
                .Select(s => s.ToBytes())
                .ToList();
            if (entries.Count == 0)
                return EmptyFilter;
            return new GolombRiceFilterBuilder().SetKey(hash).AddEntries(entries).Build();
        }
    }
}
