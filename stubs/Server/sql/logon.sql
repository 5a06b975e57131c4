-- Stands in for the game server's server/sql/logon.sql: the login database (realmd), with the
-- tables and columns the launcher and the stand-in servers use.
CREATE TABLE account (
  id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  username VARCHAR(32) NOT NULL UNIQUE,
  gmlevel TINYINT UNSIGNED NOT NULL DEFAULT 0,
  v VARCHAR(255) NOT NULL DEFAULT '',
  s VARCHAR(255) NOT NULL DEFAULT '',
  joindate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);
CREATE TABLE account_access (
  id INT UNSIGNED NOT NULL,
  gmlevel TINYINT UNSIGNED NOT NULL,
  RealmID INT NOT NULL DEFAULT -1,
  PRIMARY KEY (id, RealmID)
);
CREATE TABLE realmlist (
  id INT UNSIGNED NOT NULL PRIMARY KEY,
  name VARCHAR(32) NOT NULL,
  address VARCHAR(255) NOT NULL,
  port INT NOT NULL
);
CREATE TABLE realmcharacters (
  realmid INT UNSIGNED NOT NULL,
  acctid INT UNSIGNED NOT NULL,
  numchars TINYINT UNSIGNED NOT NULL DEFAULT 0,
  PRIMARY KEY (realmid, acctid)
);
CREATE TABLE migrations (id VARCHAR(32) NOT NULL PRIMARY KEY);
