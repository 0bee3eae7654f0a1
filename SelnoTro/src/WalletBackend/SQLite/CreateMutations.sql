-- The wallet's history: per transaction and address the value sent (type 0), received (1) or
-- mined (2).
CREATE TABLE IF NOT EXISTS mutations (
	tx INTEGER NOT NULL REFERENCES transactions (id) ON DELETE CASCADE,
	address INTEGER NOT NULL REFERENCES addresses (id),
	value INTEGER NOT NULL,
	timestamp INTEGER,
	type INTEGER NOT NULL,
	PRIMARY KEY (tx, address, type)
);
CREATE INDEX IF NOT EXISTS mutations_timestamp ON mutations (timestamp);
