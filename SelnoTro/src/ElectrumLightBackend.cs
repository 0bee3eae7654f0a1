/*
 * Tracks the wallet's addresses against a remote server through a newline-delimited JSON-RPC
 * connection, which can be wrapped in TLS. Connect must run first: it opens the socket, sends the
 * version handshake, hooks notifications, reads the chain tip and then subscribes every known
 * address. Each address gets one AddressInfo record, indexed both by address and by script hash,
 * so server notifications keyed by script hash update the same object the query methods read.
 * Balances, history and spendable coins are all answered from these cached records. balanceVersion
 * rises on every cache change so pollers can detect new data.
 */
using NBitcoin;
using NBitcoin.DataEncoders;
using SelnoTro.WalletBackend;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;

namespace SelnoTro
{
	internal class ElectrumLightBackend : NativeWalletBase, IWalletBackend, IDisposable
	{
		/// <summary>
		/// Kept for the backend's lifetime; rpc reads and writes over this connection's stream.
		/// </summary>
		private TcpClient client;
		private JsonRpcStreamClient rpc;
		/// <summary>
		/// Set from the headers subscription reply, then replaced on every header notification.
		/// </summary>
		private uint currentBlockHeight;
		/// <summary>
		/// Both maps hold the same AddressInfo objects; server notifications identify addresses
		/// only by script hash, so the second map is the lookup path for them.
		/// </summary>
		private ConcurrentDictionary<string, AddressInfo> infobyaddress = new ConcurrentDictionary<string, AddressInfo>();
		private ConcurrentDictionary<string, AddressInfo> infobyscripthash = new ConcurrentDictionary<string, AddressInfo>();
		/// <summary>
		/// Starts true and is recomputed only when a background subscription task finishes, as "any
		/// record still Pending".
		/// </summary>
		private bool synchronizing = true;
		/// <summary>
		/// Incremented on every change to heights, balances or coins and reported by
		/// GetNetworkInfo.
		/// </summary>
		private long balanceVersion = 1;

		public ElectrumLightBackend(WalletProfile profile)
			: base(profile)
		{
		}

		public async Task Connect()
		{
			var port = 0;
			string hostname;
			bool ssl;
			if (string.IsNullOrEmpty(Profile.URL))
			{
				hostname = "electrum-proxy.lightwallet.example";
				port = 64767;
				ssl = true;
			}
			else if (Uri.TryCreate(Profile.URL, UriKind.Absolute, out var uri))
			{
				hostname = uri.Host;
				port = uri.Port;
				// Only the ssl and tcp schemes are accepted; anything else throws before a socket
				// is opened.
				if (uri.Scheme == "ssl")
					ssl = true;
				else if (uri.Scheme == "tcp")
					ssl = false;
				else
					throw new ArgumentException("URI.Scheme");
			}
			else
			{
				hostname = Profile.URL;
				ssl = true;
			}
			// Covers both the bare-hostname case (port still 0) and URIs without an explicit port
			// (-1).
			if (port <= 0)
			{
				port = ssl ? 64767 : 64766;
			}
			client = new TcpClient();
			await client.ConnectAsync(hostname, port).ConfigureAwait(false);
			Stream stream = client.GetStream();
			if (ssl)
			{
				SslStream sslstream = new SslStream(stream, false, TlsCertificateValidationCallback);
				// The hostname is the TLS target name, so the certificate name check uses it; no
				// client certificates are sent.
				await sslstream.AuthenticateAsClientAsync(hostname, null, System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13, false);
				stream = sslstream;
			}
			// The constructor starts the read loop at once, so replies can arrive from here on.
			rpc = new JsonRpcStreamClient(stream);
			await rpc.Call("server.version",
				"LightWallet/wallet " + GetType().Assembly.GetName().Version.ToString(3),
				"1.4");

			// Attached before the headers subscription so no header notification sent after it is
			// missed.
			rpc.OnNotification += RpcUpdate;
			var block = await rpc.Call("blockchain.headers.subscribe");
			// The subscription reply carries the current tip header.
			currentBlockHeight = block.GetProperty("height").GetUInt32();
			UpdateAddresses();
		}

		/// <summary>
		/// Accepts a certificate with no policy errors, or any certificate when the profile turns
		/// validation off.
		/// </summary>
		private bool TlsCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			return sslPolicyErrors == SslPolicyErrors.None || !Profile.ValidateCertificate;
		}

		/// <summary>
		/// Header notifications carry the header as params[0]; script hash notifications carry
		/// [scriptHash, status]. An address is refetched only when its status string differs from
		/// the cached one, and unknown script hashes are ignored.
		/// </summary>
		private void RpcUpdate(object sender, Tuple<string, JsonElement> e)
		{
			var method = e.Item1;
			var @params = e.Item2;
			if (method == "blockchain.headers.subscribe")
			{
				currentBlockHeight = @params[0].GetProperty("height").GetUInt32();
				balanceVersion++;
			}
			else if (method == "blockchain.scripthash.subscribe")
			{
				if (infobyscripthash.TryGetValue(@params[0].GetString(), out AddressInfo info))
				{
					if (@params[1].GetString() != info.Status)
					{
						info.Status = @params[1].GetString();
						_ = UpdateAddress(info);
					}
				}
			}
		}

		/// <summary>
		/// Addresses already in the map are skipped, so calling this after every new or imported
		/// address subscribes only the new ones; each subscription runs in the background.
		/// </summary>
		private void UpdateAddresses()
		{
			foreach (var address in addresses)
			{
				if (!infobyaddress.ContainsKey(address))
				{
					var info = new AddressInfo()
					{
						Address = address,
						Pending = true,
					};
					info.Destination = BitcoinAddress.Create(address, PktMainNet);
					// The script hash is the SHA-256 of the output script with its bytes reversed,
					// as hex, which is the key the scripthash methods take.
					info.ScriptHash = Encoders.Hex.EncodeData(info.Destination.ScriptPubKey.WitHash.ToBytes().Reverse().ToArray());
					infobyaddress[info.Address] = info;
					infobyscripthash[info.ScriptHash] = info;
					balanceVersion++;
					synchronizing = true;
					_ = Task.Run(async () =>
					  {
						  // InvalidOperationException also covers JsonRpcException error replies
						  // and a closed connection; the record then keeps null Coins.
						  try
						  {
							  var status = await rpc.Call("blockchain.scripthash.subscribe", info.ScriptHash);
							  info.Status = status.GetString();
							  await UpdateAddress(info);
						  }
						  catch (InvalidOperationException)
						  {
						  }
						  finally
						  {
							  // Pending is cleared even after a failure, and synchronizing only
							  // drops to false once no record is still Pending.
							  info.Pending = false;
							  synchronizing = infobyaddress.Values.Any(x => x.Pending);
						  }
					  });
				}
			}
		}

		/// <summary>
		/// Amounts arrive in satoshis and are divided by SatoshiPerPKT; the coin list is rebuilt as
		/// a new list, and a height of 0 is treated elsewhere as unconfirmed.
		/// </summary>
		private async Task UpdateAddress(AddressInfo info)
		{
			var balance = await rpc.Call("blockchain.scripthash.get_balance", info.ScriptHash);
			info.ConfirmedBalance = balance.GetProperty("confirmed").GetDecimal() / SatoshiPerPKT;
			info.UnconfirmedBalance = balance.GetProperty("unconfirmed").GetDecimal() / SatoshiPerPKT;
			balanceVersion++;

			var utxos = await rpc.Call("blockchain.scripthash.listunspent", info.ScriptHash);
			List<CoinInfo> coins = new List<CoinInfo>();
			foreach (var utxo in utxos.EnumerateArray())
			{
				coins.Add(new CoinInfo()
				{
					Height = utxo.GetProperty("height").GetUInt32(),
					Coin = new Coin(uint256.Parse(utxo.GetProperty("tx_hash").GetString()),
					   utxo.GetProperty("tx_pos").GetUInt32(),
					   new Money(utxo.GetProperty("value").GetInt64()),
					   info.Destination.ScriptPubKey)
				});
			}
			info.Coins = coins;
			balanceVersion++;
		}

		/// <summary>
		/// Height 0 marks a coin that is not yet in a block.
		/// </summary>
		private class CoinInfo
		{
			public uint Height;
			public Coin Coin;
		}

		/// <summary>
		/// Status holds the server's status string for change detection; Pending is true until the
		/// first fetch for the address ends.
		/// </summary>
		private class AddressInfo
		{
			public string Address;
			public BitcoinAddress Destination;
			public string ScriptHash;
			public List<CoinInfo> Coins;
			public decimal ConfirmedBalance;
			public decimal UnconfirmedBalance;
			public string Status;
			public bool Pending;
		}

		public async override Task<string> GetNewAddress(bool legacy)
		{
			var address = await base.GetNewAddress(legacy);
			UpdateAddresses();
			return address;
		}

		public async override Task ImportPrivateKey(string wif, bool legacy)
		{
			await base.ImportPrivateKey(wif, legacy);
			UpdateAddresses();
		}

		/// <summary>
		/// Refetches tracked addresses one by one; if a fetch throws, the loop stops and that
		/// record stays Pending.
		/// </summary>
		public async Task BeginResync(bool dropDb, int? startHeight)
		{
			foreach (var info in infobyaddress.Values)
			{
				info.Pending = true;
				balanceVersion++;
				await UpdateAddress(info);
				info.Pending = false;
			}
		}

		public async Task<string> GetDebugInfo()
		{
			return string.Empty;
		}

		/// <summary>
		/// Rows with zero spendable funds are dropped unless showzerobalance is set, so an address
		/// holding only unconfirmed funds is dropped too.
		/// </summary>
		public async Task<AddressBalance[]> GetAddressBalances(int minconf, bool showzerobalance)
		{
			return infobyaddress.Values
				.Select(x => new AddressBalance()
				{
					Address = x.Address,
					OutputCount = x.Coins != null ? x.Coins.Count : 0,
					Spendable = x.ConfirmedBalance,
					Unconfirmed = x.UnconfirmedBalance,
					Total = x.ConfirmedBalance + x.UnconfirmedBalance
				})
				.Where(x => showzerobalance || (x.Spendable != 0)).ToArray();
		}

		public Task<AddressVote[]> GetAddressVotes()
		{
			return Task.FromResult<AddressVote[]>(null);
		}

		public async Task<WalletNetworkInfo> GetNetworkInfo()
		{
			return new WalletNetworkInfo()
			{
				BackendHeight = currentBlockHeight,
				BackendIsSyncing = synchronizing,
				BirthdayBlock = 0,
				CurrentHeight = currentBlockHeight,
				MaintenanceInProgress = false,
				BalanceVersion = balanceVersion,
			};
		}

		/// <summary>
		/// History is built only from current unspent coins, each reported as received; block time
		/// is estimated as a fixed starting time plus one minute per height, unconfirmed coins get
		/// the current time, and newest entries come first.
		/// </summary>
		public async Task<IEnumerable<Transaction>> GetTransactions(int from, int count)
		{
			var historyitems = new List<Transaction>();
			foreach (var info in infobyaddress.Values)
			{
				if (info.Coins != null)
				{
					foreach (var coin in info.Coins)
					{
						historyitems.Add(new Transaction()
						{
							Address = info.Address,
							Amount = (decimal)coin.Coin.Amount.Satoshi / SatoshiPerPKT,
							Confirmed = coin.Height != 0,
							Received = true,
							TransactionID = coin.Coin.Outpoint.Hash.ToString(),
							BlockTime = coin.Height == 0 ? DateTime.Now : new DateTime(2019, 08, 20, 04, 55, 00).AddMinutes(coin.Height),
						});
					}
				}
			}
			historyitems.Sort((a, b) => b.BlockTime.CompareTo(a.BlockTime));
			return historyitems.ToArray();
		}

		/// <summary>
		/// Offers only confirmed coins of the requested addresses, oldest height first, stopping as
		/// soon as addCoin returns true; heights 500, 120 and 0 give 120 then 500.
		/// </summary>
		protected override Task GetSpendableCoins(BitcoinAddress[] addresses, Func<Coin, bool> addCoin)
		{
			List<CoinInfo> coins = new List<CoinInfo>();
			foreach (var info in infobyaddress.Values)
			{
				if (info.Coins != null && addresses.Contains(info.Destination))
				{
					foreach (var c in info.Coins)
						if (c.Height != 0)
							coins.Add(c);
				}
			}
			coins.Sort((a, b) => a.Height.CompareTo(b.Height));
			foreach (var c in coins)
			{
				if (addCoin(c.Coin))
					break;
			}
			return Task.CompletedTask;
		}

		/// <summary>
		/// The cache is updated locally right after broadcast so spent coins vanish before the
		/// server reports the change.
		/// </summary>
		protected async override Task BroadcastTransaction(NBitcoin.Transaction tx)
		{
			await rpc.Call("blockchain.transaction.broadcast", tx.ToHex());
			ImportTransaction(tx);
		}

		/// <summary>
		/// Removes coins spent by the inputs and adds outputs paying a tracked address as height-0
		/// coins; records whose Coins is still null are left alone.
		/// </summary>
		private void ImportTransaction(NBitcoin.Transaction tx)
		{
			foreach (var txi in tx.Inputs)
			{
				foreach (var info in infobyaddress.Values)
				{
					if (info.Coins != null)
						info.Coins.RemoveAll(x => x.Coin.Outpoint == txi.PrevOut);
				}
			}
			tx.GetHash();
			foreach (var txo in tx.Outputs.AsIndexedOutputs())
			{
				foreach (var info in infobyaddress.Values)
				{
					if (info.Coins != null && txo.TxOut.IsTo(info.Destination))
					{
						info.Coins.Add(new CoinInfo() { Height = 0, Coin = txo.ToCoin() });
					}
				}
			}
			balanceVersion++;
		}
	}
}
