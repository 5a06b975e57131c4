using System;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace DalteNor.Launcher;

// Creates the accounts joining players log in with, directly in the realmd database, and checks
// accounts for game-master rights
internal sealed class CoopAccounts
{
    // All-caps letters: the login screen uppercases the name before sending it
    private const string NamePrefix = "HOAC";

    private const int NameLetters = 8;

    private const int PasswordLength = 12;

    private const string Letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";

    // No 0/O or 1/I, so a password copied down is read one way only
    private const string PasswordCharacters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(20);

    // SRP6's N and g
    private const string PrimeHex =
        "894B645E89E1535BBDAD5B8B290650530801B18EBFBF5E8FAB3C82872A3E9BB7";

    private const int Generator = 7;

    private const int SaltBytes = 32;

    private readonly string m_mariaDb;

    private readonly GameFolder m_folder;

    public CoopAccounts(GameFolder folder)
    {
        var custom = Environment.GetEnvironmentVariable("HOA_MARIADB_DIR");
        m_mariaDb = string.IsNullOrEmpty(custom) ? folder.MariaDb : custom;
        m_folder = folder;
    }

    public async Task<CoopLogin> CreateAsync()
    {
        string user;
        string password;
        byte[] hash;
        byte[] salt;
        while (true)
        {
            // Names are the prefix plus eight capitals, e.g. "HOACQWERTYUI"; a name that already
            // exists makes the INSERT fail with a database error instead of a retry.
            user = NamePrefix + Random(Letters, NameLetters);
            password = Random(PasswordCharacters, PasswordLength);
            // The hash covers "USER:PASSWORD" as ASCII, with the name already uppercase and the
            // password made only of capitals and digits.
            hash = SHA1.HashData(Encoding.ASCII.GetBytes(user + ":" + password));

            // Draws again while the hash or the salt starts with a zero byte
            if (hash[0] == 0)
            {
                continue;
            }

            // Drawn only after the hash passes, so each retry draws a fresh name, password and
            // salt.
            salt = RandomNumberGenerator.GetBytes(SaltBytes);
            if (salt[0] != 0)
            {
                break;
            }
        }

        var verifier = Verifier(salt, hash);
        var saltHex = Convert.ToHexString(salt);

        // One statement, one connection
        await QueryAsync(
            "realmd",
            $"INSERT INTO account (username, v, s, joindate) VALUES ('{user}', '{verifier}', '{saltHex}', NOW()); " +
            $"REPLACE INTO realmcharacters (realmid, acctid, numchars) " +
            $"SELECT realmlist.id, account.id, 0 FROM realmlist, account " +
            $"WHERE account.username = '{user}'");

        // Checked separately, since a successful exit code doesn't show the row was written.
        if ((await QueryAsync("realmd", $"SELECT id FROM account WHERE username = '{user}'")).Trim().Length == 0)
        {
            throw new InvalidOperationException("The joining player's account couldn't be created.");
        }

        return new CoopLogin {User = user, Password = password};
    }

    public async Task<bool> IsGameMasterAsync(string username)
    {
        // Only letters and digits of the name reach the query
        var safe = new string((username ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (safe.Length == 0)
        {
            return false;
        }

        // The higher of the account's own level and its highest account_access entry, 0 when there
        // are none.
        var level = await QueryAsync(
            "realmd",
            $"SELECT GREATEST(a.gmlevel, COALESCE(MAX(aa.gmlevel), 0)) " +
            $"FROM account a LEFT JOIN account_access aa ON aa.id = a.id WHERE a.username = '{safe}' GROUP BY a.id");
        // No row, or output that isn't a number, counts as not a game master.
        return int.TryParse(level.Trim(), out var value) && value > 0;
    }

    // SRP6 joins the reversed salt before the password hash and reads the result little-endian
    private static string Verifier(byte[] saltBigEndian, byte[] passHash)
    {
        // Salt reversed to little-endian, e.g. bytes 01 02 become 02 01, before the 20-byte hash
        // is appended.
        var joined = SHA1.HashData(Enumerable.Reverse(saltBigEndian).Concat(passHash).ToArray());
        var x = new BigInteger(joined, isUnsigned: true, isBigEndian: false);
        // The leading "0" keeps the parse from reading the high bit of 0x89 as a negative sign.
        var n = BigInteger.Parse("0" + PrimeHex, System.Globalization.NumberStyles.HexNumber);
        // Printed big-endian without a sign byte, g^x mod N.
        return Convert.ToHexString(BigInteger.ModPow(Generator, x, n).ToByteArray(isUnsigned: true, isBigEndian: true));
    }

    // Drawn from the cryptographic generator
    private static string Random(string alphabet, int length)
    {
        // GetInt32 gives each character of the alphabet an equal chance.
        return new string(Enumerable.Range(0, length)
                                    .Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)])
                                    .ToArray());
    }

    // Runs one statement through the bundled mariadb client
    private async Task<string> QueryAsync(string database, string sql)
    {
        var result = await LocalServer.RunClientAsync(
            m_mariaDb, "mariadb", DatabasePorts.Saved(m_folder), ["-N", "-B", database, "-e", sql], null, QueryTimeout);
        if (!result.Finished)
        {
            throw new InvalidOperationException("The game's database didn't answer. Is the game running?");
        }

        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException("Database error: " + result.Error.Trim());
        }

        return result.Output;
    }
}

internal sealed class CoopLogin
{
    public string User { get; init; }

    public string Password { get; init; }
}
