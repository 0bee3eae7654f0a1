-- The votes cast by the wallet's addresses; vote_for is the scriptPubKey voted for (empty for
-- none), block the vote's height (NULL in the mempool).
CREATE TABLE IF NOT EXISTS votes (
	address INTEGER NOT NULL REFERENCES addresses (id),
	tx INTEGER NOT NULL REFERENCES transactions (id) ON DELETE CASCADE,
	block INTEGER,
	vote_for BLOB NOT NULL,
	is_candidate INTEGER NOT NULL,
	PRIMARY KEY (address, tx)
);
