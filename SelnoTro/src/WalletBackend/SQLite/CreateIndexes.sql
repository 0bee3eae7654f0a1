CREATE INDEX IF NOT EXISTS blocks_hash ON blocks (hash);
CREATE INDEX IF NOT EXISTS blocks_scanned ON blocks (scanned, height);
CREATE INDEX IF NOT EXISTS transactions_block ON transactions (block);
CREATE INDEX IF NOT EXISTS coins_address ON coins (address, in_tx);
CREATE INDEX IF NOT EXISTS coins_in_tx ON coins (in_tx);
