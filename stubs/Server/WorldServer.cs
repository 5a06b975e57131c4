// Stands in for the game's world server, mangosd: checks its databases, listens on 8085, and runs
// its console on standard input and output ("mangos>" prompt, no newline) for the commands the
// launcher gives it: account create NAME PASSWORD, account delete NAME, server shutdown; and the
// co-op request files in its run folder's coop/ (CoopFiles.cs).
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using MySqlConnector;

namespace DalteNor.StandIns;

internal static class WorldServer
{
    private const int Port = 8085;
    private const string Prompt = "mangos>";

    /// <summary>The world's last migration this server is built for; world.sql's migrations row.</summary>
    public const string WorldMigration = "20261201";

    // SRP6's modulus and generator, which the account's verifier is made with.
    private const string Modulus = "894B645E89E1535BBDAD5B8B290650530801B18EBFBF5E8FAB3C82872A3E9BB7";
    private const int Generator = 7;

    public static async Task<int> RunAsync(string[] args)
    {
        var config = Config.Read(args);
        config.Log("Server.log", "World server starting");
        using var login = config.Database("LoginDatabaseInfo");
        using var characters = config.Database("CharacterDatabaseInfo");
        await login.OpenAsync();
        await characters.OpenAsync();

        if (!await WorldMatchesAsync(config))
        {
            string refusal = $"The world database doesn't have migration {WorldMigration}, which this server needs.";
            config.Log("Server.log", refusal);
            Console.WriteLine(refusal);
            return 1;
        }

        // WorldServerPort moves it, so two game folders' servers can run on one machine.
        int port = int.Parse(config.Get("WorldServerPort", Port.ToString()));
        var listener = new TcpListener(IPAddress.Any, port);
        listener.Start();
        _ = AcceptAsync(listener);
        _ = CoopFiles.RunAsync(config);
        config.Log("Server.log", $"World server ready on port {port}");

        while (true)
        {
            Console.Write(Prompt);
            string? line = Console.ReadLine();
            if (line == null)
                return 0;   // the console was closed
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string command = string.Join(' ', words.Take(2)).ToLowerInvariant();
            if (command == "account create" && words.Length == 4)
                Console.WriteLine(await CreateAccountAsync(login, words[2].ToUpperInvariant(), words[3].ToUpperInvariant()));
            else if (command == "account delete" && words.Length == 3)
                Console.WriteLine(await DeleteAccountAsync(login, words[2].ToUpperInvariant()));
            else if (command == "server shutdown")
            {
                // What the characters hold is already in their database; saving marks them offline.
                await new MySqlCommand("UPDATE characters SET online = 0", characters).ExecuteNonQueryAsync();
                config.Log("Server.log", "Characters saved; world server stopped");
                return 0;
            }
            else if (words.Length > 0)
                Console.WriteLine("There is no such command.");
        }
    }

    private static async Task<bool> WorldMatchesAsync(Config config)
    {
        try
        {
            using var world = config.Database("WorldDatabaseInfo");
            await world.OpenAsync();
            var command = new MySqlCommand("SELECT COUNT(*) FROM migrations WHERE id = @id", world);
            command.Parameters.AddWithValue("@id", WorldMigration);
            return Convert.ToInt64(await command.ExecuteScalarAsync()) > 0;
        }
        catch (MySqlException)
        {
            return false;   // no world database or no migrations table: not a world this server can load
        }
    }

    private static async Task<string> CreateAccountAsync(MySqlConnection login, string name, string password)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(32);
        byte[] credentials = SHA1.HashData(Encoding.ASCII.GetBytes(name + ":" + password));
        // x comes from the salt (little-endian) and the credentials, read as a little-endian number.
        var x = new BigInteger(SHA1.HashData(salt.Reverse().Concat(credentials).ToArray()), isUnsigned: true);
        var n = new BigInteger(Convert.FromHexString(Modulus), isUnsigned: true, isBigEndian: true);
        string verifier = Convert.ToHexString(BigInteger.ModPow(Generator, x, n).ToByteArray(isUnsigned: true, isBigEndian: true));

        var insert = new MySqlCommand(
            "INSERT IGNORE INTO account (username, v, s, joindate) VALUES (@name, @v, @s, NOW())", login);
        insert.Parameters.AddWithValue("@name", name);
        insert.Parameters.AddWithValue("@v", verifier);
        insert.Parameters.AddWithValue("@s", Convert.ToHexString(salt));
        return await insert.ExecuteNonQueryAsync() == 1
            ? $"Account created: {name}"
            : $"Account {name} already exists.";
    }

    private static async Task<string> DeleteAccountAsync(MySqlConnection login, string name)
    {
        var delete = new MySqlCommand(
            "DELETE r, x FROM account a LEFT JOIN realmcharacters r ON r.acctid = a.id " +
            "LEFT JOIN account_access x ON x.id = a.id WHERE a.username = @name; " +
            "DELETE FROM account WHERE username = @name", login);
        delete.Parameters.AddWithValue("@name", name);
        await delete.ExecuteNonQueryAsync();
        return $"Account deleted: {name}";
    }

    /// <summary>Takes connections and lets them go: the game's own traffic is beyond a stand-in.</summary>
    internal static async Task AcceptAsync(TcpListener listener)
    {
        while (true)
            (await listener.AcceptTcpClientAsync()).Dispose();
    }
}
