using NBitcoin;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace SelnoTro.WalletBackend
{
	internal class SQLiteWalletDatabase : IDisposable
	{
		/// <summary>
		/// Also the lock object for every method; C# monitors are reentrant, so methods that call
		/// each other under the lock, such as SetBlockHeader calling GetBlockHash and ForkAt, don't
		/// block themselves.
		/// </summary>
		SqliteConnection db;
		/// <summary>
		/// Null while no transaction is open; BeginTransaction sets it and EndTransaction clears
		/// it.
		/// </summary>
		SqliteTransaction transaction;
		Network network;

		public SQLiteWalletDatabase(Network network, string filename)
		{
			this.network = network;

			var dbopts = new SqliteConnectionStringBuilder();
			dbopts.DataSource = filename;
			// With pooling off, disposing the connection closes the file instead of parking it in
			// a pool, which matters once LOCKING_MODE is EXCLUSIVE.
			dbopts.Pooling = false;

			db = new SqliteConnection(dbopts.ConnectionString);
			db.Open();

			// check whether this is a completely new database
			int magic = 0, user_version = 0;
			// db_empty means no tables at all; has_tables is true only when all four core tables
			// are present.
			bool db_empty = false, has_tables = false;
			lock (db)
			{
				using (var command = db.CreateCommand())
				{
					command.CommandText = "PRAGMA application_id";
					using (var r = command.ExecuteReader()) if (r.Read()) magic = r.GetInt32(0);

					command.CommandText = "PRAGMA user_version";
					using (var r = command.ExecuteReader()) if (r.Read()) user_version = r.GetInt32(0);

					command.CommandText = "SELECT COUNT(*) FROM sqlite_schema WHERE type = 'table'";
					using (var r = command.ExecuteReader()) if (r.Read()) db_empty = r.GetInt32(0) == 0;

					command.CommandText = "SELECT COUNT(*) FROM sqlite_schema WHERE type = 'table' AND name IN ('addresses', 'blocks', 'coins', 'transactions')";
					using (var r = command.ExecuteReader()) if (r.Read()) has_tables = r.GetInt32(0) == 4;
				}
			}
			// Example: a fresh file (id 0, no tables) gets the schema; a file with the expected id
			// skips creation; a file with id 0 but unrelated tables falls through to the else
			// branch and is rejected, since 0 differs from the expected id.
			if (magic == 0 && (db_empty || has_tables))
				ExecuteScript("CreateTables");
			else if (magic != 0x504B5457)
			{
				// The constructor throws, so the caller never gets an object to dispose; the
				// connection is closed here instead.
				db.Dispose();
				throw new InvalidDataException("This does not look like a Pkt.world Wallet database");
			}

			ExecuteNonQuery("PRAGMA JOURNAL_MODE = PERSIST");
			ExecuteNonQuery("PRAGMA JOURNAL_SIZE_LIMIT = 1048576");
			// OFF skips fsync on commit, and EXCLUSIVE keeps the file lock after first access, so
			// other processes can't open the database while this connection lives.
			ExecuteNonQuery("PRAGMA SYNCHRONOUS = OFF");
			ExecuteNonQuery("PRAGMA LOCKING_MODE = EXCLUSIVE");
			ExecuteNonQuery("PRAGMA CACHE_SIZE = 10000");

			// update indexes if necessary
			if (user_version < 0x00010007)
			{
				// Files below version 0x00010007 lose every index that has SQL text (automatic
				// constraint indexes have none and are kept) and get the CreateIndexes set
				// instead.
				List<string> indices = new List<string>();
				using (var command = db.CreateCommand())
				{
					command.CommandText = "SELECT name FROM sqlite_master WHERE type == 'index' AND sql IS NOT NULL";
					using (var r = command.ExecuteReader())
						while (r.Read())
							indices.Add(r.GetString(0));
				}

				// Names are collected first and dropped after the reader closes, so no index is
				// dropped while the schema query is still being read.
				foreach (var index in indices)
					ExecuteNonQuery("DROP INDEX IF EXISTS " + index);
				ExecuteScript("CreateIndexes");
			}

			// remove any mempool transactions that might be present
			DropMempoolTransactions();

			// update database tables if necessary
			if (user_version < 0x00010007)
				ExecuteScript("CreateMutations");
			// Upgrades are cumulative: a file at 0x00010007 runs only AddVoting, an older one runs
			// both scripts. user_version is written last, so if a script throws the old version
			// stays and the steps run again on the next open.
			if (user_version < 0x00010008)
				ExecuteScript("AddVoting");

			// update user_version
			if (user_version < 0x00010008)
				ExecuteNonQuery("PRAGMA user_version = 0x00010008");
		}

		/// <summary>
		/// Restores the DELETE journal mode before closing so the persisted journal file is not
		/// left beside the database.
		/// </summary>
		public void Dispose()
		{
			lock (db)
			{
				ExecuteNonQuery("PRAGMA JOURNAL_MODE = DELETE");

				db.Dispose();
			}
		}

		void ExecuteScript(string name)
		{
			string script;
			// The resource name is resolved against this class's namespace, so name "CreateTables"
			// looks up "<namespace>.SQLite.CreateTables.sql"; the whole script is then sent as one
			// command text.
			using (var stream = typeof(SQLiteWalletDatabase).Assembly.GetManifestResourceStream(typeof(SQLiteWalletDatabase), "SQLite." + name + ".sql"))
			using (var reader = new StreamReader(stream))
				script = reader.ReadToEnd();

			ExecuteNonQuery(script);
		}

		void ExecuteNonQuery(string query)
		{
			lock (db)
			{
				using (var command = db.CreateCommand())
				{
					command.CommandText = query;
					command.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// MAX over an empty table still gives one row holding NULL, so an empty blocks table
		/// yields 0.
		/// </summary>
		public int GetTipHeight()
		{
			lock (db)
			{
				using (var command = db.CreateCommand())
				{
					command.CommandText = "SELECT MAX(height) FROM blocks";
					using (var reader = command.ExecuteReader())
					{
						if (!reader.Read())
							return 0;
						if (reader.IsDBNull(0))
							return 0;

						return reader.GetInt32(0);
					}
				}
			}
		}

		/// <summary>
		/// Returns the lowest unscanned height. Example: stored heights 10..20 with 15 and 18
		/// unscanned give 15; with none unscanned MIN is NULL and the tip, 20, is returned; an
		/// empty table gives 0 via GetTipHeight.
		/// </summary>
		public int GetScanHeight()
		{
			lock (db)
			{
				using (var command = db.CreateCommand())
				{
					command.CommandText = "SELECT MIN(height) FROM blocks WHERE scanned = 0";
					using (var reader = command.ExecuteReader())
					{
						if (!reader.Read())
							return 0;
						if (reader.IsDBNull(0))
							return GetTipHeight();

						return reader.GetInt32(0);
					}
				}
			}
		}

		/// <summary>
		/// An unknown height counts as not scanned; any nonzero flag counts as scanned.
		/// </summary>
		public bool IsBlockScanned(int height)
		{
			lock (db)
			{
				using (var command = db.CreateCommand())
				{
					command.CommandText = "SELECT scanned FROM blocks WHERE height = $height";
					command.Parameters.AddWithValue("$height", height);
					using (var reader = command.ExecuteReader())
					{
						if (!reader.Read())
							return false;

						return reader.GetInt32(0) != 0;
					}
				}
			}
		}

		/// <summary>
		/// Hashes are stored as the bytes of ToBytes(true), so lookups must encode the same way. A
		/// stored row wins; otherwise the genesis hash maps to 0 and any other unknown hash to -1.
		/// </summary>
		public int GetBlockHeight(uint256 hash)
		{
			lock (db)
			{
				using (var command = db.CreateCommand())
				{
					command.CommandText = "SELECT height FROM blocks WHERE hash = $hash";
					command.Parameters.AddWithValue("$hash", hash.ToBytes(true));
					using (var r = command.ExecuteReader())
					{
						if (r.Read())
							return r.GetInt32(0);
						if (hash == network.GenesisHash)
							return 0;
						return -1;
					}
				}
			}
		}

		/// <summary>
		/// Returns null for an unknown height, except that height 0 falls back to the network's
		/// genesis hash.
		/// </summary>
		public uint256 GetBlockHash(int height)
		{
			lock (db)
			{
				using (var command = db.CreateCommand())
				{
					command.CommandText = "SELECT hash FROM blocks WHERE height = $height";
					command.Parameters.AddWithValue("$height", height);
					using (var r = command.ExecuteReader())
					{
						if (r.Read())
							return new uint256(r.GetFieldValue<byte[]>(0));
						if (height == 0)
							return network.GenesisHash;
						return null;
					}
				}
			}
		}

		/// <summary>
		/// Finds the nearest stored block on one side of the target. Example: with blocks at 100
		/// and 200, target 150 gives 200 forwards and 100 backwards; with nothing stored, target 0
		/// still gives the genesis pointer and any other target gives null.
		/// </summary>
		public BlockPointer GetBlockCheckpoint(int target_height, bool forwards)
		{
			lock (db)
			{
				using (var command = db.CreateCommand())
				{
					if (forwards)
						command.CommandText = "SELECT height, hash FROM blocks WHERE height >= $height ORDER BY height ASC LIMIT 1";
					else
						command.CommandText = "SELECT height, hash FROM blocks WHERE height <= $height ORDER BY height DESC LIMIT 1";
					command.Parameters.AddWithValue("$height", target_height);
					using (var r = command.ExecuteReader())
					{
						if (r.Read())
						{
							int found_height = r.GetInt32(0);
							byte[] bytes = r.GetFieldValue<byte[]>(1);
							return new BlockPointer(found_height, new uint256(bytes));
						}
						if (target_height == 0)
							return new BlockPointer(0, network.GenesisHash);
						return null;
					}
				}
			}
		}

		/// <summary>
		/// Same hash already stored: nothing changes. No block at this height: every block at or
		/// above it is marked unscanned so GetBlocksToScan returns them again. A different hash:
		/// ForkAt deletes this height and all above, dropping the replaced branch before the new
		/// row is inserted.
		/// </summary>
		public void SetBlockHeader(int height, uint256 hash, BlockHeader header, int scanned = 0, int relevant = 2)
		{
			lock (db)
			{
				var prev_hash = GetBlockHash(height);
				// For height 0 GetBlockHash yields the genesis hash even without a row, so storing
				// the genesis header is a no-op.
				if (prev_hash == hash)
					return;

				if (prev_hash == null)
				{
					using (var command = db.CreateCommand())
					{
						command.CommandText = "UPDATE blocks SET scanned = 0 WHERE height >= $height";
						command.Parameters.AddWithValue("$height", height);
						command.ExecuteNonQuery();
					}
				}
				else
					ForkAt(height);

				using (var command = db.CreateCommand())
				{
					command.CommandText = "INSERT INTO blocks (height, hash, timestamp, scanned, relevant) VALUES ($height, $hash, $timestamp, $scanned, $relevant)";
					command.Parameters.AddWithValue("$height", height);
					command.Parameters.AddWithValue("$hash", hash.ToBytes(true));
					command.Parameters.AddWithValue("$timestamp", header.BlockTime.ToUnixTimeSeconds());
					command.Parameters.AddWithValue("$scanned", scanned);
					command.Parameters.AddWithValue("$relevant", relevant);
					command.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Removes the given height as well as every higher one.
		/// </summary>
		public void ForkAt(int height)
		{
			lock (db)
			{
				using (var command = db.CreateCommand())
				{
					// delete any blocks following this one
					command.CommandText = "DELETE FROM blocks WHERE height >= $height";
					command.Parameters.AddWithValue("$height", height);
					command.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Returns up to limit unscanned blocks, lowest height first, so processing them in order
		/// advances GetScanHeight.
		/// </summary>
		public BlockPointer[] GetBlocksToScan(int limit)
		{
			var r = new List<BlockPointer>();
			lock (db)
			{
				using (var command = db.CreateCommand())
				{
					command.CommandText = "SELECT height, hash FROM blocks WHERE scanned = 0 ORDER BY height ASC LIMIT $limit";
					command.Parameters.AddWithValue("$limit", limit);
					using (var reader = command.ExecuteReader())
					{
						while (reader.Read())
						{
							int height = reader.GetInt32(0);
							byte[] bytes = reader.GetFieldValue<byte[]>(1);
							r.Add(new BlockPointer(height, new uint256(bytes)));
						}
					}
				}
			}
			return r.ToArray();
		}

		/// <summary>
		/// OR IGNORE turns a row that conflicts with a table constraint into a silent no-op instead
		/// of an error.
		/// </summary>
		public void AddAddress(string address)
		{
			lock (db)
			{
				using (var command = db.CreateCommand())
				{
					command.Transaction = transaction;
					command.CommandText = "INSERT OR IGNORE INTO addresses (address) VALUES ($address)";
					command.Parameters.AddWithValue("$address", address);
					command.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// The first insert registers the hash as unconfirmed (block NULL) if it is new. When a
		/// block hash is given, the row's block is set to that block's stored height (NULL if the
		/// hash is not in blocks) and coinbase is rewritten, so a later call can confirm a
		/// transaction first seen unconfirmed.
		/// </summary>
		public void AddTransaction(uint256 blockhash, uint256 txhash, bool coinbase)
		{
			lock (db)
			{
				using (var command = db.CreateCommand())
				{
					command.Transaction = transaction;
					command.CommandText = "INSERT OR IGNORE INTO transactions (hash, coinbase) VALUES ($txhash, $coinbase)";
					command.Parameters.AddWithValue("$txhash", txhash.ToBytes(true));
					command.Parameters.AddWithValue("$coinbase", coinbase ? 1 : 0);
					command.ExecuteNonQuery();
				}

				if (blockhash != null)
				{
					using (var command = db.CreateCommand())
					{
						command.Transaction = transaction;
						command.CommandText = "UPDATE transactions SET block = (SELECT height FROM blocks WHERE hash = $blockhash), coinbase = $coinbase WHERE hash = $txhash";
						command.Parameters.AddWithValue("$blockhash", blockhash.ToBytes(true));
						command.Parameters.AddWithValue("$txhash", txhash.ToBytes(true));
						command.Parameters.AddWithValue("$coinbase", coinbase ? 1 : 0);
						command.ExecuteNonQuery();
					}

					// Mutations recorded while the transaction was unconfirmed carry a wall-clock
					// time; this moves them to the block's timestamp.
					using (var command = db.CreateCommand())
					{
						command.Transaction = transaction;
						command.CommandText = "UPDATE mutations SET timestamp = (SELECT timestamp FROM blocks WHERE hash = $blockhash) WHERE tx = (SELECT id FROM transactions WHERE hash = $txhash)";
						command.Parameters.AddWithValue("$blockhash", blockhash.ToBytes(true));
						command.Parameters.AddWithValue("$txhash", txhash.ToBytes(true));
						command.ExecuteNonQuery();
					}
				}
			}
		}

		/// <summary>
		/// Three outcomes: -2 when the hash is unknown, -1 when known but not in a block, otherwise
		/// the block height.
		/// </summary>
		public int GetTransactionHeight(uint256 hash)
		{
			lock (db)
			{
				// find the tx
				using (var command = db.CreateCommand())
				{
					command.CommandText = "SELECT block FROM transactions WHERE hash = $hash";
					command.Parameters.AddWithValue("$hash", hash.ToBytes(true));
					using (var r = command.ExecuteReader())
					{
						if (!r.Read())
							return -2;
						if (r.IsDBNull(0))
							return -1;
						return r.GetInt32(0);
					}
				}
			}
		}

		/// <summary>
		/// The transaction and address are resolved to row ids by subqueries, so AddTransaction and
		/// AddAddress must run first; a missing one yields NULL for that column. OR REPLACE
		/// overwrites a row that conflicts on a constraint, such as the same output recorded again.
		/// </summary>
		public void AddCoin(uint256 tx, uint n, string address, long value)
		{
			lock (db)
			{
				using (var command = db.CreateCommand())
				{
					command.Transaction = transaction;
					command.CommandText = "INSERT OR REPLACE INTO coins (out_tx, out_idx, address, value) VALUES ((SELECT id FROM transactions WHERE hash = $txhash), $n, (SELECT id FROM addresses WHERE address = $address), $value)";
					command.Parameters.AddWithValue("$txhash", tx.ToBytes(true));
					command.Parameters.AddWithValue("$n", n);
					command.Parameters.AddWithValue("$address", address);
					command.Parameters.AddWithValue("$value", value);
					command.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Returns false with address_id 0 for an unknown coin. Otherwise address_id receives the
		/// coin's coins.address value, any conflicting unconfirmed spender is removed, the spending
		/// transaction is recorded under blockhash (null keeps it unconfirmed), and in_tx is set.
		/// </summary>
		public bool SpendCoin(uint256 txout, uint n, uint256 txin, uint256 blockhash, out int address_id)
		{
			address_id = 0;
			lock (db)
			{
				long? spender_tx;
				using (var command = db.CreateCommand())
				{
					command.Transaction = transaction;
					command.CommandText = "SELECT address, in_tx FROM coins WHERE out_tx = (SELECT id FROM transactions WHERE hash = $txout) AND out_idx = $outn";
					command.Parameters.AddWithValue("$txout", txout.ToBytes(true));
					command.Parameters.AddWithValue("$outn", n);
					using (var reader = command.ExecuteReader())
					{
						if (!reader.Read())
							return false; // unknown coin

						address_id = reader.GetInt32(0);
						spender_tx = reader.IsDBNull(1) ? (long?)null : reader.GetInt64(1);
					}
				}

				// drop a dependent mempool transaction to avoid double-spending
				if (spender_tx != null)
				{
					using (var command = db.CreateCommand())
					{
						command.Transaction = transaction;
						// Only a different, unconfirmed spender is deleted; a confirmed spender or
						// the same transaction seen again is kept.
						command.CommandText = "DELETE FROM transactions WHERE id = $id AND hash != $hash AND block IS NULL";
						command.Parameters.AddWithValue("$id", spender_tx.Value);
						command.Parameters.AddWithValue("$hash", txin.ToBytes(true));
						command.ExecuteNonQuery();
					}
				}

				// Must come before the UPDATE below, whose subquery needs the spending
				// transaction's row id.
				AddTransaction(blockhash, txin, false);

				// mark coin as spent
				using (var command = db.CreateCommand())
				{
					command.Transaction = transaction;
					command.CommandText = "UPDATE coins SET in_tx = (SELECT id FROM transactions WHERE hash = $txin) WHERE out_tx = (SELECT id FROM transactions WHERE hash = $txout) AND out_idx = $outn";
					command.Parameters.AddWithValue("$txin", txin.ToBytes(true));
					command.Parameters.AddWithValue("$txout", txout.ToBytes(true));
					command.Parameters.AddWithValue("$outn", n);
					// Zero updated rows means the coin row was not matched, which is reported as
					// failure.
					if (command.ExecuteNonQuery() == 0)
						return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Builds history rows from coins already stored, so it must follow AddCoin and SpendCoin
		/// for this transaction. Rows are summed per transaction and address: two outputs of 3 and
		/// 4 to one address become a single row of 7. Unconfirmed transactions get the current time
		/// via COALESCE.
		/// </summary>
		public void AddMutations(uint256 txhash)
		{
			lock (db)
			{
				using (var command = db.CreateCommand())
				{
					command.Transaction = transaction;
					// Parameters are bound once and reused by both statements below, which only
					// swap CommandText.
					command.Parameters.AddWithValue("$txhash", txhash.ToBytes(true));
					command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeSeconds());

					// add mutations for received outputs
					command.CommandText = "INSERT OR REPLACE INTO mutations " +
						"SELECT c.out_tx, c.address, SUM(c.value), " +
						"COALESCE(b.timestamp, $now), IIF(t.coinbase, 2, 1) FROM coins c " +
						"LEFT JOIN transactions t ON t.id = c.out_tx " +
						"LEFT JOIN blocks b ON t.block = b.height " +
						"WHERE t.hash = $txhash " +
						"GROUP BY c.out_tx, c.address";
					command.ExecuteNonQuery();

					// add mutations for send inputs
					command.CommandText = "INSERT OR REPLACE INTO mutations " +
						"SELECT c.in_tx, c.address, SUM(c.value), " +
						"COALESCE(b.timestamp, $now), 0 FROM coins c " +
						"LEFT JOIN transactions t ON t.id = c.in_tx " +
						"LEFT JOIN blocks b ON t.block = b.height " +
						"WHERE t.hash = $txhash AND c.in_tx IS NOT NULL " +
						"GROUP BY c.in_tx, c.address";
					command.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// The block is copied from the transaction's row at call time, so a vote from an
		/// unconfirmed transaction is stored with a NULL block. A null script is stored as an empty
		/// array, which GetAddressVotes reads as no vote target.
		/// </summary>
		public void AddVote(int voting_address_id, uint256 txhash, bool isCandidate, byte[] voteForScript)
		{
			lock (db)
			{
				using (var command = db.CreateCommand())
				{
					command.Transaction = transaction;
					command.CommandText = "INSERT OR REPLACE INTO votes (address, tx, block, vote_for, is_candidate) VALUES ($address, (SELECT id FROM transactions WHERE hash = $txhash), (SELECT block FROM transactions WHERE hash = $txhash), $votefor, $iscandidate)";
					command.Parameters.AddWithValue("$address", voting_address_id);
					command.Parameters.AddWithValue("txhash", txhash.ToBytes(true));
					command.Parameters.AddWithValue("$votefor", voteForScript ?? new byte[0]);
					command.Parameters.AddWithValue("$iscandidate", isCandidate ? 1 : 0);
					command.ExecuteNonQuery();
				}
			}
		}
		/// <summary>
		/// Matches by hash; a hash not in blocks updates nothing.
		/// </summary>
		public void SetBlockStatus(uint256 hash, int relevant, int scanned)
		{
			lock (db)
			{
				using (var command = db.CreateCommand())
				{
					command.Transaction = transaction;
					command.CommandText = "UPDATE blocks SET relevant = $relevant, scanned = $scanned WHERE hash = $hash";
					command.Parameters.AddWithValue("$hash", hash.ToBytes(true));
					command.Parameters.AddWithValue("$relevant", relevant);
					command.Parameters.AddWithValue("$scanned", scanned);
					command.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Only one transaction may be open at a time; a second call throws until EndTransaction
		/// runs.
		/// </summary>
		public void BeginTransaction()
		{
			lock (db)
			{
				// use a single global transaction
				if (transaction != null)
					throw new InvalidOperationException("Another transaction is in progress");
				transaction = db.BeginTransaction();
			}
		}

		/// <summary>
		/// The field is cleared whether committing or rolling back, so BeginTransaction can be
		/// called again.
		/// </summary>
		public void EndTransaction(bool commit = true)
		{
			lock (db)
			{
				if (commit)
					transaction.Commit();
				else if (transaction != null)
					transaction.Rollback();
				transaction = null;
			}
		}

		/// <summary>
		/// Unconfirmed transactions are always dropped. With dropDb the blocks from
		/// startBlockHeight up are deleted and the file is vacuumed; otherwise those blocks are
		/// kept but reset to relevant 2 and unscanned so they are scanned again. SQLite refuses
		/// VACUUM inside an open transaction.
		/// </summary>
		public void Reset(bool dropDb, int startBlockHeight)
		{
			lock (db)
			{
				// remove any previously cached mempool transactions
				DropMempoolTransactions();

				// drop all data
				using (var command = db.CreateCommand())
				{
					command.Transaction = transaction;
					if (dropDb)
						command.CommandText = "DELETE FROM blocks WHERE height >= $height";
					else
						command.CommandText = "UPDATE blocks SET relevant = 2, scanned = 0 WHERE height >= $height";
					command.Parameters.AddWithValue("$height", startBlockHeight);
					command.ExecuteNonQuery();
				}

				if (dropDb)
					ExecuteNonQuery("VACUUM");
			}
		}

		/// <summary>
		/// Left joins keep addresses without unspent coins as one row with NULL sum and zero count.
		/// Grouping by spendable can give an address two rows, merged into one record here. A coin
		/// is spendable when height plus 100 (coinbase) or minconf is at most the scan height: at
		/// height 500 with minconf 1 it is spendable once the scan height reaches 501, and a
		/// coinbase from 600.
		/// </summary>
		public AddressBalance[] GetAddressBalances(int minconf, bool showzerobalance)
		{
			Dictionary<string, AddressBalance> recs = new Dictionary<string, AddressBalance>();
			lock (db)
			{
				using (var command = db.CreateCommand())
				{
					command.CommandText = "SELECT a.address, SUM(c.value), COUNT(c.address), b.height + IIF(t.coinbase, 100, $minconf) <= $tip AS spendable FROM addresses a " +
						"LEFT JOIN coins c ON c.address = a.id AND c.in_tx IS NULL " +
						"LEFT JOIN transactions t ON t.id = c.out_tx " +
						"LEFT JOIN blocks b ON t.block = b.height " +
						"GROUP BY a.id, spendable";
					command.Parameters.AddWithValue("$tip", GetScanHeight());
					command.Parameters.AddWithValue("$minconf", minconf);
					using (var r = command.ExecuteReader())
					{
						while (r.Read())
						{
							string address = r.GetString(0);
							long value = r.IsDBNull(1) ? 0 : r.GetInt64(1);
							int count = r.IsDBNull(2) ? 0 : r.GetInt32(2);
							// An unconfirmed coin has no block height, so spendable is NULL and is
							// counted as unconfirmed.
							int spendable = r.IsDBNull(3) ? 0 : r.GetInt32(3);

							// When showzerobalance is false, only groups holding coins are kept. An
							// address without coins is then left out completely.
							if (showzerobalance || value != 0)
							{
								// Stored values are integer base units; dividing by SatoshiPerPKT
								// gives whole coins.
								decimal fvalue = (decimal)value / NativeWalletBase.SatoshiPerPKT;
								if (!recs.TryGetValue(address, out var rec))
									recs[address] = rec = new AddressBalance { Address = address };

								rec.OutputCount += count;
								if (spendable == 0)
									rec.Unconfirmed += fvalue;
								else
									rec.Spendable += fvalue;
								rec.Total += fvalue;
							}
						}
					}
				}
			}
			return recs.Values.ToArray();
		}

		public AddressVote[] GetAddressVotes()
		{
			Dictionary<string, AddressVote> recs = new Dictionary<string, AddressVote>();
			lock (db)
			{
				// Uses minconf 0 and includes zero balances so every address gets a record;
				// CanVote needs some spendable balance.
				foreach (var r in GetAddressBalances(0, true))
					recs[r.Address] = new AddressVote { Address = r.Address, Balance = r.Total, CanVote = r.Spendable > 0 };

				// Defaults apply when there are no blocks or the highest is height 0.
				int currentHeight = 1;
				long currentTime = 1566269808;
				using (var command = db.CreateCommand())
				{
					command.CommandText = "SELECT height, timestamp FROM blocks WHERE height = (SELECT MAX(height) FROM blocks) AND height > 0";
					using (var r = command.ExecuteReader())
					{
						if (r.Read())
						{
							currentHeight = r.GetInt32(0);
							currentTime = r.GetInt64(1);
						}
					}
				}

				using (var command = db.CreateCommand())
				{
					// Confirmed votes come first by block and transaction, unconfirmed last, so
					// each later row overwrites the earlier one and the last vote per address, an
					// unconfirmed one if present, is kept. Addresses without a balance record are
					// skipped.
					command.CommandText = "SELECT a.address, v.vote_for, v.is_candidate, v.block FROM votes v " +
						"LEFT JOIN addresses a ON a.id = v.address " +
						"ORDER BY block IS NULL ASC, block ASC, tx ASC";
					using (var r = command.ExecuteReader())
					{
						while (r.Read())
						{
							string address = r.GetString(0);
							if (recs.TryGetValue(address, out var rec))
							{
								var voteFor = r.GetFieldValue<byte[]>(1);
								// A script of at most one byte is read as no vote target.
								var voteForAddress = voteFor.Length > 1 ? new Script(voteFor).GetDestinationAddress(network) : null;
								rec.NSVoteFor = voteForAddress?.ToString();

								rec.NSCandidate = r.GetInt32(2) != 0;

								long expiresAt = r.IsDBNull(3) ? 0 : r.GetInt64(3);
								if (expiresAt > 0)
								{
									// Remaining blocks are counted as 60 seconds each from the
									// newest block's time. Example: vote in block 1000, current
									// height 2000 gives (1000 + 524160 - 2000) * 60 = 31389600
									// seconds after the current block time.
									expiresAt += 524160;
									expiresAt -= currentHeight;
									expiresAt *= 60;
									expiresAt += currentTime;
									rec.NSVoteExpires = DateTimeOffset.FromUnixTimeSeconds(expiresAt);
								}
								else
								{
									rec.NSVoteExpires = DateTimeOffset.UtcNow.AddSeconds(31449600);
								}
							}
						}
					}
				}
			}
			return recs.Values.ToArray();
		}

		/// <summary>
		/// Pages through history newest first; within one timestamp the higher types come first,
		/// coinbase (2), then receipts (1), then spends (0). SQLite reads LIMIT a, b as offset a,
		/// count b.
		/// </summary>
		public List<Transaction> GetTransactions(int offset, int count)
		{
			List<Transaction> r = new List<Transaction>();
			lock (db)
			{
				using (var command = db.CreateCommand())
				{
					command.CommandText = "SELECT a.address, t.hash, m.timestamp, m.value, m.type FROM mutations m " +
						"LEFT JOIN addresses a ON a.id = m.address " +
						"LEFT JOIN transactions t ON t.id = m.tx " +
						"LEFT JOIN blocks b ON t.block = b.height " +
						"ORDER BY m.timestamp DESC, m.type DESC " +
						"LIMIT $offset, $limit";
					command.Parameters.AddWithValue("$offset", offset);
					command.Parameters.AddWithValue("$limit", count);
					using (var reader = command.ExecuteReader())
					{
						while (reader.Read())
						{
							string address = reader.GetString(0);
							byte[] txid = reader.GetFieldValue<byte[]>(1);
							long timestamp = reader.IsDBNull(2) ? 0 : reader.GetInt64(2);
							long value = reader.GetInt64(3);
							int type = reader.GetInt32(4);

							r.Add(new Transaction
							{
								Address = address,
								Amount = (decimal)((type == 0 ? -1 : 1) * value) / NativeWalletBase.SatoshiPerPKT,
								BlockTime = timestamp == 0 ? DateTime.MaxValue : DateTimeOffset.FromUnixTimeSeconds(timestamp).UtcDateTime,
								Confirmed = timestamp != 0,
								Generated = type == 2,
								Received = type == 1,
								Sent = type == 0,
								TransactionID = new uint256(txid).ToString()
							});
						}
					}
				}
			}
			return r;
		}

		/// <summary>
		/// An iterator, so the query runs only when the result is enumerated, and the lock is held
		/// until enumeration ends or the enumerator is disposed. Coins with no block fail the
		/// height test because the comparison is NULL; coinbase coins need 100 blocks above their
		/// height.
		/// </summary>
		public IEnumerable<object> GetSpendableCoins(string[] addresses)
		{
			lock (db)
			{
				int tip = GetScanHeight();
				using (var command = db.CreateCommand())
				{
					command.CommandText = "SELECT t.hash, c.out_idx, c.value, a.address FROM coins c " +
						"LEFT JOIN addresses a ON a.id = c.address " +
						"LEFT JOIN transactions t ON t.id = c.out_tx " +
						"LEFT JOIN blocks b ON t.block = b.height " +
						"WHERE c.in_tx IS NULL AND b.height + IIF(t.coinbase, 100, 0) <= $tip";
					command.Parameters.AddWithValue("$tip", tip);
					// An empty array applies no address filter; otherwise each address is bound to
					// its own parameter $addr0, $addr1, and so on.
					if (addresses.Length > 0)
					{
						command.CommandText += " AND a.address IN (";
						for (int i = 0; i < addresses.Length; ++i)
						{
							if (i > 0)
								command.CommandText += ", ";
							command.CommandText += "$addr" + i;
							command.Parameters.AddWithValue("$addr" + i, addresses[i]);
						}
						command.CommandText += ")";
					}
					command.CommandText += " ORDER BY b.height ASC";
					using (var reader = command.ExecuteReader())
					{
						while (reader.Read())
						{
							// Each item is a boxed Tuple of transaction hash, output index, value
							// in base units and address, oldest block first.
							yield return new Tuple<uint256, uint, long, string>(
								new uint256(reader.GetFieldValue<byte[]>(0)),
								(uint)reader.GetInt32(1),
								reader.GetInt64(2),
								reader.GetString(3));
						}
					}
				}
			}
		}

		// drop a mempool transaction when we learn about a block transaction
		public void DropMempoolTransaction(uint256 hash)
		{
			// The block IS NULL test leaves confirmed transactions untouched.
			lock (db)
			{
				using (var command = db.CreateCommand())
				{
					command.Transaction = transaction;
					command.CommandText = "DELETE FROM transactions WHERE hash = $hash AND block IS NULL";
					command.Parameters.AddWithValue("$hash", hash.ToBytes(true));
					command.ExecuteNonQuery();
				}
			}
		}

		// drop all mempool transactions
		public void DropMempoolTransactions()
		{
			// Runs outside the shared transaction, through ExecuteNonQuery.
			ExecuteNonQuery("DELETE FROM transactions WHERE block IS NULL");
		}

		// rebuild minimizes the database
		public void Rebuild()
		{
			lock (db)
			{
				// remove any previously cached mempool transactions
				ExecuteNonQuery("DELETE FROM transactions WHERE block IS NULL");

				// drop scanned blocks without relevant transactions
				using (var command = db.CreateCommand())
				{
					command.Transaction = transaction;
					// Only scanned blocks more than 1000 below the tip that no transaction refers
					// to are removed. Example: with tip 5000 the cut-off is 4000, so heights 3999
					// and lower qualify.
					command.CommandText = "DELETE FROM blocks WHERE height < $height AND scanned > 0 AND NOT height IN (SELECT block FROM transactions)";
					command.Parameters.AddWithValue("$height", GetTipHeight() - 1000);
					command.ExecuteNonQuery();
				}

				ExecuteNonQuery("VACUUM");
			}
		}
	}
}
