/*
 * Defines the PKT mainnet for NBitcoin as a single shared network set. CreateMainnet puts together
 * the consensus rules, address prefixes, magic, ports and a genesis block in one NetworkBuilder,
 * and the NBitcoin base class turns that builder into the Network. The consensus factory it
 * installs returns RejectPayload for the "reject" command, so the P2P layer can parse those
 * messages, and leaves every other payload to the stock factory. CreateGenesis builds the genesis
 * block from Bitcoin's block and transaction types and passes it on as hex.
 */
using NBitcoin;
using NBitcoin.DataEncoders;
using NBitcoin.Protocol;
using System;

namespace NBitcoin.Altcoins
{
    /// <summary>
    /// The PKT (PacketCrypt) network for NBitcoin: PKT mainnet's address prefixes, bech32 "pkt",
    /// its P2P port and magic, and 1 PKT = 2^30 units. PKT blocks carry PacketCrypt proofs that
    /// this wallet never checks, so blocks and headers use the plain Bitcoin layout.
    /// </summary>
    public class PacketCrypt : NetworkSetBase
    {
        /// <summary>
        /// Single shared instance. The constructor is private, so callers reach the networks only
        /// through this property, e.g. PacketCrypt.Instance.Mainnet.
        /// </summary>
        public static PacketCrypt Instance { get; } = new PacketCrypt();

        public override string CryptoCode => "PKT";

        private PacketCrypt()
        {
        }

        /// <summary>
        /// A peer's "reject" message (BIP 61), which the NBitcoin build in use no longer knows.
        /// </summary>
        public class RejectPayload : Payload
        {
            /// <summary>
            /// The fields start as empty values, not null, so a payload made by the factory can be
            /// written before any property is set.
            /// </summary>
            string _Message = "";
            byte _Code;
            string _Reason = "";
            uint256 _Hash = uint256.Zero;

            public override string Command => "reject";

            public string Message { get => _Message; set => _Message = value; }
            /// <summary>
            /// The code is held as a raw byte, the way it travels on the wire. The property casts
            /// it to and from RejectCode, so a value outside the enum still round-trips.
            /// </summary>
            public RejectCode Code { get => (RejectCode)_Code; set => _Code = (byte)value; }
            public string Reason { get => _Reason; set => _Reason = value; }
            public uint256 Hash { get => _Hash; set => _Hash = value; }

            /// <summary>
            /// One method serves both reading and writing, because BitcoinStream picks the
            /// direction. The strings go through VarString bytes and are turned back into ASCII
            /// text after each call, so a read fills the fields. The hash comes last, and only when
            /// the message is "tx" or "block". Any other message ends after the reason.
            /// </summary>
            public override void ReadWriteCore(BitcoinStream stream)
            {
                var message = new VarString(Encoders.ASCII.DecodeData(_Message));
                stream.ReadWrite(ref message);
                _Message = Encoders.ASCII.EncodeData(message.GetString());
                stream.ReadWrite(ref _Code);
                var reason = new VarString(Encoders.ASCII.DecodeData(_Reason));
                stream.ReadWrite(ref reason);
                _Reason = Encoders.ASCII.EncodeData(reason.GetString());
                if (_Message == "tx" || _Message == "block")
                    stream.ReadWrite(ref _Hash);
            }
        }

        class PktConsensusFactory : ConsensusFactory
        {
            public override Payload CreatePayload(string command)
            {
                // Only "reject" is replaced. Every other command falls through to NBitcoin's own
                // payload types.
                return command == "reject" ? new RejectPayload() : base.CreatePayload(command);
            }
        }

        /// <summary>
        /// Builds a one-transaction block with fixed time, bits, nonce and version. Its coinbase
        /// input pushes two numbers and the text "PKT genesis" and pays zero to a bare OP_RETURN.
        /// UpdateMerkleRoot has to run after the transaction is added, or the header would keep an
        /// empty root.
        /// </summary>
        static string CreateGenesis()
        {
            var genesis = Network.Main.Consensus.ConsensusFactory.CreateBlock();
            genesis.Header.BlockTime = new DateTimeOffset(2019, 8, 20, 0, 0, 0, TimeSpan.Zero);
            genesis.Header.Bits = new Target(0x207fffff);
            genesis.Header.Nonce = 0;
            genesis.Header.Version = 1;
            var coinbase = Network.Main.Consensus.ConsensusFactory.CreateTransaction();
            coinbase.Inputs.Add(new TxIn(new Script(Op.GetPushOp(486604799), Op.GetPushOp(4),
                Op.GetPushOp(Encoders.ASCII.DecodeData("PKT genesis")))));
            coinbase.Outputs.Add(new TxOut(Money.Zero, new Script(OpcodeType.OP_RETURN)));
            genesis.Transactions.Add(coinbase);
            genesis.UpdateMerkleRoot();
            return Encoders.Hex.EncodeData(genesis.ToBytes());
        }

        protected override NetworkBuilder CreateMainnet()
        {
            // The retarget interval is the timespan divided by the spacing: 1,209,600 s / 60 s =
            // 20,160 blocks. Version-bit deployments need 1916 of 2016 blocks, about 95%. All
            // three witness address types share the "pkt" prefix, because bech32 tells them apart
            // by witness version and program length.
            return new NetworkBuilder()
                .SetConsensus(new Consensus
                {
                    SubsidyHalvingInterval = 210000,
                    MajorityEnforceBlockUpgrade = 750,
                    MajorityRejectBlockOutdated = 950,
                    MajorityWindow = 1000,
                    PowLimit = new Target(new uint256("7fffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffff")),
                    PowTargetTimespan = TimeSpan.FromSeconds(60 * 60 * 24 * 14),
                    PowTargetSpacing = TimeSpan.FromSeconds(60),
                    PowAllowMinDifficultyBlocks = false,
                    PowNoRetargeting = false,
                    RuleChangeActivationThreshold = 1916,
                    MinerConfirmationWindow = 2016,
                    CoinbaseMaturity = 100,
                    SupportSegwit = true,
                    SupportTaproot = true,
                    ConsensusFactory = new PktConsensusFactory()
                })
                .SetBase58Bytes(Base58Type.PUBKEY_ADDRESS, new byte[] { 0x75 })
                .SetBase58Bytes(Base58Type.SCRIPT_ADDRESS, new byte[] { 0x38 })
                .SetBase58Bytes(Base58Type.SECRET_KEY, new byte[] { 0xe0 })
                .SetBase58Bytes(Base58Type.EXT_PUBLIC_KEY, new byte[] { 0x04, 0x88, 0xB2, 0x1E })
                .SetBase58Bytes(Base58Type.EXT_SECRET_KEY, new byte[] { 0x04, 0x88, 0xAD, 0xE4 })
                .SetBech32(Bech32Type.WITNESS_PUBKEY_ADDRESS, Encoders.Bech32("pkt"))
                .SetBech32(Bech32Type.WITNESS_SCRIPT_ADDRESS, Encoders.Bech32("pkt"))
                .SetBech32(Bech32Type.TAPROOT_ADDRESS, Encoders.Bech32("pkt"))
                .SetMagic(0x082f2cfc)
                .SetPort(64764)
                .SetRPCPort(64765)
                .SetMaxP2PVersion(70016)
                .SetName("pkt-main")
                .AddAlias("pkt-mainnet")
                .SetUriScheme("pkt")
                .SetGenesis(CreateGenesis());
        }

        protected override NetworkBuilder CreateTestnet()
        {
            return null;
        }

        protected override NetworkBuilder CreateRegtest()
        {
            return null;
        }
    }
}
