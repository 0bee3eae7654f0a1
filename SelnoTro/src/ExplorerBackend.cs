/*
 * Serves the wallet backend from a public block explorer's REST API rather than a local daemon.
 * Balances, history and the tip height come from JSON queries, and spendable coins are rebuilt by
 * downloading raw transactions. Broadcasts are sent with PUT as raw bytes. balanceVersion is
 * bumped after each successful broadcast, so GetNetworkInfo reports a new version even before the
 * tip moves.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Net;
using System.Threading.Tasks;
using NBitcoin;
using System.Linq;
using System.IO;
using SelnoTro.WalletBackend;

namespace SelnoTro
{
	class ExplorerBackend : NativeWalletBase, IWalletBackend
	{
		/// <summary>
		/// Count of broadcasts by this instance; it is added to the tip height in GetNetworkInfo.
		/// </summary>
		int balanceVersion;

		public ExplorerBackend(WalletProfile profile) : base(profile)
		{
		}

		public Task BeginResync(bool dropDb, int? startBlockHeight)
		{
			return Task.CompletedTask;
		}

		/// <summary>
		/// Pages through each address's coins, following next links, until addCoin returns true,
		/// which ends every loop. Only outputs mature at the current tip are offered.
		/// </summary>
		protected override async Task GetSpendableCoins(BitcoinAddress[] addresses, Func<Coin, bool> addCoin)
		{
			var info = await Get("chain", "down", "1");

			var tipHeight = info.GetProperty("results")[0].GetProperty("height").GetUInt32();

			// Each txid is downloaded once, even when it appears under several of our addresses.
			var currentResultTxs = new HashSet<string>();

			foreach (var address in addresses)
			{
				var addressStr = address.ToString();
				var path = "/address/" + addressStr + "/coins/50/1?mining=included";

				var done = false;
				while (true)
				{
					var coinsinfo = await Get(path);
					var results = coinsinfo.GetProperty("results");
					foreach (var output in results.EnumerateArray())
					{
						var inputCount = output.GetProperty("inputCount").GetInt32();
						// Transactions with no inputs (treated as generated in GetTransactions
						// too) need 100 blocks on top; others need 1. For example, an output at
						// height 500 qualifies at tip 600 (500+100 <= 600) but not at tip 599.
						var required_confirmations = (uint)(inputCount == 0 ? 100 : 1);
						var blockheight = output.GetProperty("blockHeight").GetUInt32();
						var txid = output.GetProperty("txid").GetString();
						// Height 0 marks an unconfirmed output, which is skipped.
						if (blockheight != 0 && blockheight + required_confirmations <= tipHeight && !currentResultTxs.Contains(txid))
						{
							currentResultTxs.Add(txid);
							var rawTX = await GetUrlBinary("https://www.wallet-node.example/api/tx/" + Uri.EscapeDataString(txid) + "/raw");
							var parsedTx = NBitcoin.Transaction.Load(rawTX, PktMainNet);
							// Every output paying any of our addresses is offered, not only the
							// one this row listed.
							foreach (var coin in parsedTx.Outputs.AsIndexedOutputs())
							{
								foreach (var addr in addresses)
								{
									if (coin.TxOut.IsTo(addr))
									{
										done = addCoin(coin.ToCoin());
										if (done)
											break;
									}
								}

								if (done)
									break;
							}

							if (done)
								break;
						}
					}

					if (!done)
					{
						// An empty or null next link ends this address.
						path = coinsinfo.GetProperty("next").GetString();
						if (!String.IsNullOrEmpty(path))
							continue;
					}

					break;
				}

				if (done)
					break;
			}
		}

		/// <summary>
		/// The reply is parsed and discarded. An HTTP error status or a non-JSON body throws before
		/// balanceVersion is bumped.
		/// </summary>
		protected async override Task BroadcastTransaction(NBitcoin.Transaction tx)
		{
			var txbytes = tx.ToBytes();

			HttpWebRequest request = WebRequest.CreateHttp("https://www.wallet-node.example/api/tx");
			request.Method = "PUT";

			using (var stream = await request.GetRequestStreamAsync())
			{
				await stream.WriteAsync(txbytes, 0, txbytes.Length);
			}
			using (var response = await request.GetResponseAsync())
			using (var stream = response.GetResponseStream())
			{
				await JsonDocument.ParseAsync(stream);
			}

			balanceVersion++;
		}

		public Task<string> GetDebugInfo()
		{
			return Task.FromResult("");
		}

		/// <summary>
		/// Makes one explorer request per address; the values are satoshi strings divided by
		/// SatoshiPerPKT. Total adds unconfirmed receipts to the balance, and Spendable subtracts
		/// amounts being spent.
		/// </summary>
		public async Task<AddressBalance[]> GetAddressBalances(int minconf, bool showzerobalance)
		{
			var result = new List<AddressBalance>();
			foreach (var address in addresses)
			{
				var addressInfo = await Get("address", address);

				result.Add(new AddressBalance()
				{
					Address = address,
					Total = ((decimal)(ulong.Parse(addressInfo.GetProperty("balance").GetString()) + ulong.Parse(addressInfo.GetProperty("unconfirmedReceived").GetString()))) / SatoshiPerPKT,
					Spendable = ((decimal)(ulong.Parse(addressInfo.GetProperty("balance").GetString()) - ulong.Parse(addressInfo.GetProperty("spending").GetString()))) / SatoshiPerPKT,
					Unconfirmed = ((decimal)(ulong.Parse(addressInfo.GetProperty("unconfirmedReceived").GetString()))) / SatoshiPerPKT,
					OutputCount = addressInfo.GetProperty("balanceCount").GetInt32()
				});
			}
			return result.ToArray();
		}

		public Task<AddressVote[]> GetAddressVotes()
		{
			return Task.FromResult<AddressVote[]>(null);
		}

		public async Task<WalletNetworkInfo> GetNetworkInfo()
		{
			var info = await Get("chain", "down", "1");
			var tipHeight = info.GetProperty("results")[0].GetProperty("height").GetUInt32();
			return new WalletNetworkInfo()
			{
				BackendHeight = tipHeight,
				BackendIsSyncing = false,
				BirthdayBlock = 0,
				CurrentHeight = tipHeight,
				MaintenanceInProgress = false,
				BalanceVersion = tipHeight + balanceVersion
			};
		}

		/// <summary>
		/// Reads the first coins page of each address and makes up to two entries per transaction.
		/// A Sent entry holds the negated sum of this address's inputs, and a Received or Generated
		/// entry holds the sum of its outputs. A spend with change yields both.
		/// </summary>
		public async Task<System.Collections.Generic.IEnumerable<Transaction>> GetTransactions(int from, int count)
		{
			var txs = new List<Transaction>();

			foreach (var address in addresses)
			{
				var addressTxs = await Get("address", address, "coins", "50", "1", "?mining=included");
				foreach (var tx in addressTxs.GetProperty("results").EnumerateArray())
				{
					var inputs = tx.GetProperty("input").GetArrayLength();
					var ourInputs = tx.GetProperty("input").EnumerateArray().Where(x => x.GetProperty("address").GetString() == address).Sum(x => (decimal)ulong.Parse(x.GetProperty("value").GetString()));
					var ourOutputs = tx.GetProperty("output").EnumerateArray().Where(x => x.GetProperty("address").GetString() == address).Sum(x => (decimal)ulong.Parse(x.GetProperty("value").GetString()));

					if (ourInputs != decimal.Zero)
					{
						txs.Add(new Transaction()
						{
							Address = address,
							Abandoned = false,
							Amount = -ourInputs / SatoshiPerPKT,
							BlockTime = tx.TryGetProperty("blockTime", out var x) ? DateTime.Parse(x.GetString()) : DateTime.MaxValue,
							Confirmed = tx.TryGetProperty("blockHeight", out x) && x.GetUInt32() != 0,
							Generated = false,
							Received = false,
							Sent = true,
							TransactionID = tx.GetProperty("txid").GetString(),
						});
					}

					if (ourOutputs != decimal.Zero)
					{
						txs.Add(new Transaction()
						{
							Address = address,
							Abandoned = false,
							Amount = ourOutputs / SatoshiPerPKT,
							BlockTime = tx.TryGetProperty("blockTime", out var x) ? DateTime.Parse(x.GetString()) : DateTime.MaxValue,
							Confirmed = tx.TryGetProperty("blockHeight", out x) && x.GetUInt32() != 0,
							Generated = inputs == 0,
							Received = inputs != 0,
							Sent = false,
							TransactionID = tx.GetProperty("txid").GetString(),
						});
					}
				}
			}

			// Sorts newest first; a missing blockTime is MaxValue, so unconfirmed entries lead.
			txs.Sort((a, b) => b.BlockTime.CompareTo(a.BlockTime));

			return txs.ToArray();
		}

		Task<JsonElement> Get(params string[] components)
		{
			// The TLS 1.2 flag is process-wide and is OR-ed in on every call.
			ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
			var path = String.Join("/", components);
			// Next links and "/address/..." paths begin with a slash, which would double the one
			// after the base URL.
			if (path.StartsWith("/"))
				path = path.Substring(1);
			return GetUrl("https://explorer.pkt.cash/api/v1/PKT/pkt/" + path);
		}

		/// <summary>
		/// The JsonDocument is not disposed, so the returned root element stays readable.
		/// </summary>
		internal static async Task<JsonElement> GetUrl(string url)
		{
			HttpWebRequest request = WebRequest.CreateHttp(url);
			request.Method = "GET";
			using (var response = await request.GetResponseAsync())
			using (var output = response.GetResponseStream())
			{
				var json = await JsonDocument.ParseAsync(output);
				return json.RootElement;
			}
		}

		async Task<byte[]> GetUrlBinary(String url)
		{
			HttpWebRequest request = WebRequest.CreateHttp(url);
			request.Method = "GET";
			using (var response = await request.GetResponseAsync())
			using (var output = response.GetResponseStream())
			using (var bin = new System.IO.MemoryStream())
			{
				await output.CopyToAsync(bin);
				return bin.ToArray();
			}
		}
	}
}
