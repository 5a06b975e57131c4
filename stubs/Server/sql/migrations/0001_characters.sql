-- Stands in for one of the game server's migrations (server/sql/migrations/<id>_<set>.sql):
-- changes the characters database and records itself.
ALTER TABLE characters ADD COLUMN played_time INT UNSIGNED NOT NULL DEFAULT 0;
INSERT INTO migrations (id) VALUES ('0001');
