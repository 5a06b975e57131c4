-- Stands in for the game server's config/create-databases.sql: its four databases, left alone
-- when they are already there.
CREATE DATABASE IF NOT EXISTS realmd DEFAULT CHARACTER SET utf8mb4;
CREATE DATABASE IF NOT EXISTS logs DEFAULT CHARACTER SET utf8mb4;
CREATE DATABASE IF NOT EXISTS characters DEFAULT CHARACTER SET utf8mb4;
CREATE DATABASE IF NOT EXISTS mangos DEFAULT CHARACTER SET utf8mb4;
