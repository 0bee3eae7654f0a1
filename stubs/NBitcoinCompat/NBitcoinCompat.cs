// Stand-in for NBitcoin members that AirdropSigner calls and that NBitcoin 10.0.21 no longer
// exposes (PubKey.ECKey with its curve point, the Keccak digest, byte[] Concat). The curve
// point and the Keccak-256 digest come from BouncyCastle.Cryptography.
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto.Parameters;
using System.Linq;

namespace NBitcoin
{
    public static class NBitcoinCompat
    {
        extension(PubKey pub)
        {
            public ECKeyCompat ECKey => new ECKeyCompat(pub);
        }

        public static byte[] Concat(this byte[] first, params byte[][] arrays)
        {
            return arrays.Aggregate(first, (all, next) => all.Concat<byte>(next).ToArray());
        }
    }

    public class ECKeyCompat
    {
        readonly PubKey pub;

        internal ECKeyCompat(PubKey pub)
        {
            this.pub = pub;
        }

        /// <summary>
        /// Returns BouncyCastle.Cryptography's Org.BouncyCastle type, not the NBitcoin.BouncyCastle
        /// type of the same name.
        /// </summary>
        public ECPublicKeyParameters GetPublicKeyParameters()
        {
            var curve = SecNamedCurves.GetByName("secp256k1");
            var domain = new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H);
            return new ECPublicKeyParameters(curve.Curve.DecodePoint(pub.Decompress().ToBytes()), domain);
        }
    }
}

namespace NBitcoin.BouncyCastle.Crypto.Digests
{
    public class KeccakDigest
    {
        readonly Org.BouncyCastle.Crypto.Digests.KeccakDigest digest;

        public KeccakDigest(int bitLength)
        {
            digest = new Org.BouncyCastle.Crypto.Digests.KeccakDigest(bitLength);
        }

        public void Reset()
        {
            digest.Reset();
        }

        public void Update(byte[] input)
        {
            digest.BlockUpdate(input, 0, input.Length);
        }

        public byte[] Digest()
        {
            var output = new byte[digest.GetDigestSize()];
            digest.DoFinal(output, 0);
            return output;
        }
    }
}
