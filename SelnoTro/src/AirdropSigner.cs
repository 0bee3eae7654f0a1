/*
 * Builds a migration link from a private key and an ERC address. A remote service returns an r/s
 * pair for the address and key hash, and the key signs a Keccak-256 hash over r, the public key
 * coordinates and the address. All the pieces are then packed into one base64 query value.
 */
using NBitcoin;
using NBitcoin.Altcoins;
using NBitcoin.Crypto;
using NBitcoin.DataEncoders;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;

namespace SelnoTro
{
	public class AirdropSigner
	{
		public static async Task<string> GetAirdropLink(string privateKey, string ercAddress)
		{
			var network = PacketCrypt.Instance.Mainnet;
			// Strips the script-type prefix that GetPrivateKey adds, because Key.Parse expects the
			// bare encoded key.
			if (privateKey.StartsWith("p2wpkh:"))
			{
				privateKey = privateKey.Substring("p2wpkh:".Length);
			}
			else if (privateKey.StartsWith("p2pkh:"))
			{
				privateKey = privateKey.Substring("p2pkh:".Length);
			}
			var key = NBitcoin.Key.Parse(privateKey, network);
			var pub = key.PubKey;

			var requestAirdropId = "https://pkt.cash/AIRDROP_API_ID/api/v1/airdropid/" + Uri.EscapeDataString(ercAddress) + "/" + pub.Hash.ToString();

			var result = "";
			using (var wc = new WebClient())
			{
				result = await wc.DownloadStringTaskAsync(new Uri(requestAirdropId));
			}

			var json = JsonDocument.Parse(result);
			// Drops the first two characters of each returned hex value before decoding.
			byte[] r = Encoders.Hex.DecodeData(json.RootElement.GetProperty("r").GetString().Substring(2));
			byte[] s = Encoders.Hex.DecodeData(json.RootElement.GetProperty("s").GetString().Substring(2));

			var point = pub.ECKey.GetPublicKeyParameters().Q.Normalize();
			byte[] x = point.XCoord.GetEncoded();
			byte[] y = point.YCoord.GetEncoded();

			ercAddress = ercAddress.Substring(2);
			byte[] ercAddressBytes = new byte[32];
			var src = Encoders.Hex.DecodeData(ercAddress);
			// Right-aligns the address in 32 bytes: a 20-byte address is copied to offset 12,
			// after 12 zero bytes.
			src.CopyTo(ercAddressBytes, ercAddressBytes.Length - src.Length);

			var digest = new NBitcoin.BouncyCastle.Crypto.Digests.KeccakDigest(256);
			digest.Reset();
			digest.Update(r);
			digest.Update(x);
			digest.Update(y);
			// The hash covers the unpadded address bytes, while the packed payload below carries
			// the padded 32-byte copy.
			digest.Update(src);
			byte[] digest256 = digest.Digest();

			var signatureResult = key.SignCompact(new NBitcoin.uint256(digest256));

			s[31] = (byte)(s[31] + 27 + signatureResult.RecoveryId);

			var signatureBytes = new byte[0].Concat(x, y, ercAddressBytes, s, signatureResult.Signature);
			return "https://pkt.cash/app_dot_pkt/pkt-migration?code=" + Uri.EscapeDataString(Convert.ToBase64String(signatureBytes));
		}
	}
}
