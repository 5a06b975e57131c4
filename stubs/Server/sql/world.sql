-- Stands in for the game server's world dump, server/sql/world.sql, in the dump's own form: the
-- world's migrations (the last is the one the stand-in world server checks for) and a table.
DROP TABLE IF EXISTS `migrations`;
CREATE TABLE `migrations` (
  `id` varchar(32) NOT NULL,
  PRIMARY KEY (`id`)
);
INSERT INTO `migrations` VALUES
('20261101'),
('20261201');
DROP TABLE IF EXISTS `creature_template`;
CREATE TABLE `creature_template` (
  `entry` int unsigned NOT NULL,
  `name` varchar(100) NOT NULL,
  PRIMARY KEY (`entry`)
);
INSERT INTO `creature_template` VALUES (1,'Wisp'),(2,'Kobold Vermin');
