-- Stands in for the game server's server/sql/characters.sql: the characters database.
CREATE TABLE characters (
  guid INT UNSIGNED NOT NULL PRIMARY KEY,
  account INT UNSIGNED NOT NULL,
  name VARCHAR(12) NOT NULL,
  level TINYINT UNSIGNED NOT NULL DEFAULT 1,
  online TINYINT UNSIGNED NOT NULL DEFAULT 0
);
CREATE TABLE migrations (id VARCHAR(32) NOT NULL PRIMARY KEY);
