-- Stands in for the game server's server/sql/logs.sql: the logs database.
CREATE TABLE logs_characters (
  time DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  guid INT UNSIGNED NOT NULL,
  account INT UNSIGNED NOT NULL,
  name VARCHAR(12) NOT NULL,
  type VARCHAR(16) NOT NULL
);
CREATE TABLE migrations (id VARCHAR(32) NOT NULL PRIMARY KEY);
