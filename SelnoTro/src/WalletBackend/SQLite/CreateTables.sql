-- The wallet database's core tables. Run on a new (or untagged) database, so every statement
-- may run again. Deleting a block deletes the wallet transactions in it, their coins, mutations
-- and votes, and makes the coins they spent unspent again (a fork or a dropped database).
PRAGMA application_id = 0x504B5457;

CREATE TABLE IF NOT EXISTS blocks (
	height INTEGER PRIMARY KEY,
	hash BLOB NOT NULL,
	timestamp INTEGER NOT NULL,
	scanned INTEGER NOT NULL DEFAULT 0,
	relevant INTEGER NOT NULL DEFAULT 2
);

CREATE TABLE IF NOT EXISTS addresses (
	id INTEGER PRIMARY KEY,
	address TEXT NOT NULL UNIQUE
);

-- block is NULL for a transaction still in the mempool.
CREATE TABLE IF NOT EXISTS transactions (
	id INTEGER PRIMARY KEY,
	hash BLOB NOT NULL UNIQUE,
	coinbase INTEGER NOT NULL DEFAULT 0,
	block INTEGER REFERENCES blocks (height) ON DELETE CASCADE
);

-- in_tx is the spending transaction, NULL while the coin is unspent.
CREATE TABLE IF NOT EXISTS coins (
	out_tx INTEGER NOT NULL REFERENCES transactions (id) ON DELETE CASCADE,
	out_idx INTEGER NOT NULL,
	address INTEGER NOT NULL REFERENCES addresses (id),
	value INTEGER NOT NULL,
	in_tx INTEGER REFERENCES transactions (id) ON DELETE SET NULL,
	PRIMARY KEY (out_tx, out_idx)
);
