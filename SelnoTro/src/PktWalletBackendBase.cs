/*
 * Maps wallet operations onto JSON-RPC calls to a PKT wallet daemon through RPCClient. Most
 * methods send one method name with positional parameters and convert the JSON reply into the
 * plain result classes declared after the backend. Call is virtual, so a subclass can route or
 * wrap every request in one place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using NBitcoin.Altcoins;

namespace SelnoTro
{
	public abstract class PktWalletBackendBase : IWalletBackend
	{
		/// <summary>
		/// Transport for every Call. It is not initialized here, so it must be assigned before any
		/// wallet method runs.
		/// </summary>
		internal IJsonRpcClient RPCClient;

		public virtual Task<JsonElement> Call(string method, params object[] @params)
		{
			return RPCClient.Call(method, @params);
		}

		public async Task Unlock(string passphrase, int timeout)
		{
			await Call("walletpassphrase", passphrase, timeout);
		}

		public async Task Lock()
		{
			await Call("walletlock");
		}

		public async Task ImportPrivateKey(string key, bool legacy)
		{
			// Positional parameters: the key, the label "imported", false, and the legacy flag.
			await Call("importprivkey", key, "imported", false, legacy);
		}

		/// <summary>
		/// First stops any running resync, swallowing whatever that call throws, then starts a new
		/// one. A null start height is sent as -1. With dropDb, an empty array and true are also
		/// passed.
		/// </summary>
		public async Task BeginResync(bool dropDb, int? startBlockHeight)
		{
			try
			{
				await Call("stopresync");
			}
			catch
			{
			}

			int sbh = startBlockHeight.GetValueOrDefault(-1);
			if (dropDb)
			{
				await Call("resync", sbh, -1, new String[] { }, true);
			}
			else
			{
				await Call("resync", sbh, -1);
			}
		}

		public async Task<string> GetNewAddress(bool legacy)
		{
			return (await Call("getnewaddress", legacy)).GetString();
		}

		public async Task<string> GetWalletSeed()
		{
			return (await Call("getwalletseed")).GetString();
		}

		public async Task<string> SendFrom(string to, decimal value, string[] from)
		{
			return (await Call("sendfrom", to, value, from)).GetString();
		}

		public async Task<string> SetVote(string from, string votefor, bool iscandidate)
		{
			return (await Call("sendvote", from, votefor, iscandidate)).GetString();
		}

		/// <summary>
		/// Any failure, such as an RPC error, is returned as its message text instead of being
		/// thrown.
		/// </summary>
		public async Task<string> GetDebugInfo()
		{
			try
			{
				return JsonSerializer.Serialize(await Call("getinfo"), new JsonSerializerOptions { WriteIndented = true });
			}
			catch (Exception ex)
			{
				return ex.Message;
			}
		}

		public async Task<AddressBalance[]> GetAddressBalances(int minconf, bool showzerobalance)
		{
			var result = new List<AddressBalance>();

			// The daemon receives the show-zero flag as 1 or 0.
			var res = await Call("getaddressbalances", minconf, showzerobalance ? 1 : 0);
			foreach (var item in res.EnumerateArray())
			{

				result.Add(new AddressBalance() { Address = item.GetProperty("address").GetString(), Total = item.GetProperty("total").GetDecimal(), OutputCount = item.GetProperty("outputcount").GetInt32(), Spendable = item.GetProperty("spendable").GetDecimal(), Unconfirmed = item.GetProperty("unconfirmed").GetDecimal() });
			}

			return result.ToArray();
		}

		public async Task<AddressVote[]> GetAddressVotes()
		{
			var result = new List<AddressVote>();

			// Asks for every address, including zero balances, at minconf 0. An address can vote
			// only when its spendable amount is above zero.
			var res = await Call("getaddressbalances", 0, 1);
			foreach (var item in res.EnumerateArray())
			{
				var vote = new AddressVote()
				{
					Address = item.GetProperty("address").GetString(),
					Balance = item.GetProperty("total").GetDecimal(),
					CanVote = item.GetProperty("spendable").GetDecimal() > decimal.Zero
				};
				// The NS fields keep their defaults when the entry has no vote object.
				if (item.TryGetProperty("vote", out var v))
				{
					vote.NSVoteFor = v.GetProperty("vote_for").GetString();
					vote.NSVoteExpires = DateTimeOffset.FromUnixTimeSeconds(v.GetProperty("estimated_expiration_sec").GetInt64());
					vote.NSCandidate = v.TryGetProperty("is_candidate", out var vv) && vv.GetBoolean();
				}
				result.Add(vote);
			}

			return result.ToArray();
		}

		/// <summary>
		/// Only an InvalidOperationException from getinfo is turned into BackendIsReady = false;
		/// other exceptions propagate. A missing field, or one that is not a uint32, reads as 0.
		/// </summary>
		public virtual async Task<WalletNetworkInfo> GetNetworkInfo()
		{
			JsonElement info;
			try
			{
				info = await Call("getinfo");
			}
			catch (InvalidOperationException)
			{
				return new WalletNetworkInfo()
				{
					BackendIsReady = false
				};
			}

			var backendIsSyncing = info.TryGetProperty("IsSyncing", out var val) && val.GetBoolean();

			uint backendHeight;
			if (!info.TryGetProperty("BackendHeight", out val) || !val.TryGetUInt32(out backendHeight))
				backendHeight = 0;

			JsonElement walletStats;
			if (!info.TryGetProperty("WalletStats", out walletStats))
				walletStats = JsonDocument.Parse("{}").RootElement;

			uint syncCurrentBlock;
			if (!walletStats.TryGetProperty("SyncCurrentBlock", out val) || !val.TryGetUInt32(out syncCurrentBlock))
				syncCurrentBlock = 0;

			var maintenanceInProgress = walletStats.TryGetProperty("MaintenanceInProgress", out val) && val.GetBoolean();
			uint maintenanceLastVisitedBlock;
			// The last visited block is read only while maintenance is in progress; otherwise it
			// is 0.
			if (!maintenanceInProgress || !walletStats.TryGetProperty("MaintenanceLastBlockVisited", out val) || !val.TryGetUInt32(out maintenanceLastVisitedBlock))
				maintenanceLastVisitedBlock = 0;

			uint birthdayBlock;
			if (!walletStats.TryGetProperty("BirthdayBlock", out val) || !val.TryGetUInt32(out birthdayBlock))
				birthdayBlock = 0;

			uint currentHeight;
			if (!info.TryGetProperty("CurrentHeight", out val) || !val.TryGetUInt32(out currentHeight))
				currentHeight = 0;

			return new WalletNetworkInfo()
			{
				BackendIsSyncing = backendIsSyncing,
				BackendHeight = backendHeight,
				CurrentHeight = currentHeight,
				MaintenanceInProgress = maintenanceInProgress,
				MaintenanceLastVisitedBlock = maintenanceLastVisitedBlock,
				BirthdayBlock = birthdayBlock,
				SyncCurrentBlock = syncCurrentBlock,
				BalanceVersion = currentHeight
			};
		}

		public async Task<IEnumerable<Transaction>> GetTransactions(int from, int count)
		{
			// listtransactions takes count before from.
			var result = await Call("listtransactions", count, from);

			// The iterator is lazy: Transaction objects are built from the received JSON only as
			// the caller enumerates.
			return this.GetTransactionsIterator(result);
		}

		IEnumerable<Transaction> GetTransactionsIterator(JsonElement result)
		{
			foreach (var tx in result.EnumerateArray())
			{
				var category = tx.TryGetProperty("category", out var val) ? val.GetString() : null;
				yield return new Transaction()
				{
					Address = tx.TryGetProperty("address", out val) ? val.GetString() : null,
					Amount = tx.TryGetProperty("amount", out val) ? val.GetDecimal() : decimal.Zero,
					TransactionID = tx.GetProperty("txid").GetString(),
					BlockTime = tx.TryGetProperty("blocktime", out val) ? DateTime.UnixEpoch.AddSeconds(val.GetUInt64()) : DateTime.MinValue,
					Confirmed = tx.TryGetProperty("blocktime", out val),
					Abandoned = tx.TryGetProperty("abandoned", out val) && val.GetBoolean(),
					Generated = tx.TryGetProperty("generated", out val) && val.GetBoolean(),
					Sent = category == "send",
					Received = category == "receive"
				};
			}
		}

		/// <summary>
		/// Prefixes the dumped key with p2wpkh: or p2pkh: by the address's script type, the form
		/// AirdropSigner strips. An unparsable address (FormatException) or any other script type
		/// returns the bare key.
		/// </summary>
		public async Task<string> GetPrivateKey(string address)
		{
			var result = (await Call("dumpprivkey", address)).GetString();

			try
			{
				var script = NBitcoin.BitcoinAddress.Create(address, PacketCrypt.Instance.Mainnet).ScriptPubKey;
				if (script.IsScriptType(NBitcoin.ScriptType.P2WPKH))
				{
					result = "p2wpkh:" + result;
				}
				else if (script.IsScriptType(NBitcoin.ScriptType.P2PKH))
				{
					result = "p2pkh:" + result;
				}
			}
			catch (FormatException)
			{
			}

			return result;
		}

		public async Task<byte[]> GetSecretKey(string name)
		{
			// The daemon returns the secret as hex, which is decoded to raw bytes.
			return NBitcoin.DataEncoders.Encoders.Hex.DecodeData((await Call("getsecret", name)).GetString());
		}

		public virtual void Dispose()
		{
		}

		/// <summary>
		/// Explicit interface members: compaction completes at once, and both quick-unlock calls
		/// throw NotSupportedException.
		/// </summary>
		Task IWalletBackend.CompactDatabase()
		{
			return Task.CompletedTask;
		}

		Task<string> IWalletBackend.GetQuickUnlockCode()
		{
			throw new NotSupportedException();
		}

		Task IWalletBackend.QuickUnlock(string code, int timeout)
		{
			throw new NotSupportedException();
		}
	}
	/// <summary>
	/// Per-address amounts. ExplorerBackend derives them from satoshi strings, while the RPC
	/// backend reads the daemon's decimals directly.
	/// </summary>
	public class AddressBalance
	{
		public string Address
		{
			get; set;
		}

		public decimal Total
		{
			get; set;
		}

		public decimal Spendable
		{
			get; set;
		}

		public decimal Unconfirmed
		{
			get; set;
		}

		public int OutputCount
		{
			get; set;
		}
	}

	public class AddressVote
	{
		public string Address
		{
			get; set;
		}

		public bool CanVote
		{
			get; set;
		}

		public decimal Balance
		{
			get; set;
		}

		public string NSVoteFor
		{
			get; set;
		}

		public bool NSCandidate
		{
			get; set;
		}

		public DateTimeOffset NSVoteExpires
		{
			get; set;
		}
	}

	/// <summary>
	/// Sync snapshot. BackendIsReady defaults to true and is set false only by GetNetworkInfo when
	/// getinfo throws InvalidOperationException.
	/// </summary>
	public class WalletNetworkInfo
	{
		public bool BackendHasFailed
		{
			get; set;
		}

		public bool BackendIsSyncing
		{
			get; set;
		}

		public uint BackendHeight
		{
			get; set;
		}

		public uint SyncCurrentBlock
		{
			get; set;
		}

		public bool MaintenanceInProgress
		{
			get; set;
		}

		public uint MaintenanceLastVisitedBlock
		{
			get; set;
		}

		public uint BirthdayBlock
		{
			get; set;
		}

		public uint CurrentHeight
		{
			get; set;
		}

		/// <summary>
		/// The RPC backend uses the current height; ExplorerBackend uses the tip height plus its
		/// broadcast count.
		/// </summary>
		public long BalanceVersion
		{
			get;
			set;
		}

		public bool BackendIsReady
		{
			get;
			set;
		} = true;
	}

	/// <summary>
	/// ExplorerBackend negates sent sums in Amount, whereas the RPC backend copies the daemon's
	/// amount unchanged.
	/// </summary>
	public class Transaction
	{
		public DateTime BlockTime
		{
			get; set;
		}

		public bool Abandoned
		{
			get; set;
		}

		public bool Confirmed
		{
			get; set;
		}

		public string TransactionID
		{
			get; set;
		}

		public string Address
		{
			get; set;
		}

		public bool Generated
		{
			get; set;
		}

		public bool Sent
		{
			get; set;
		}

		public bool Received
		{
			get; set;
		}

		public decimal Amount
		{
			get; set;
		}
	}
}
