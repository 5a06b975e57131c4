// Stands in for the game's server's config reading: the "Key = "value"" lines of mangosd.conf and
// realmd.conf, as the launcher's LocalServer writes them.
using MySqlConnector;

namespace DalteNor.StandIns;

internal sealed class Config
{
    private readonly Dictionary<string, string> m_values = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Reads the file named after -c, in the working folder.</summary>
    public static Config Read(string[] args)
    {
        int at = Array.IndexOf(args, "-c");
        string file = at >= 0 && at + 1 < args.Length ? args[at + 1] : "mangosd.conf";
        var config = new Config();
        foreach (string line in File.ReadAllLines(file))
        {
            string[] pair = line.Split('=', 2);
            if (pair.Length == 2 && !line.TrimStart().StartsWith('#'))
                config.m_values[pair[0].Trim()] = pair[1].Trim().Trim('"');
        }
        return config;
    }

    public string Get(string key, string fallback) => m_values.TryGetValue(key, out string value) ? value : fallback;

    /// <summary>A connection from a "host;port;user;password;database" setting.</summary>
    public MySqlConnection Database(string key)
    {
        string[] info = Get(key, "").Split(';');
        if (info.Length != 5)
            throw new InvalidDataException($"{key} isn't set in the config.");
        return new MySqlConnection(new MySqlConnectionStringBuilder
        {
            Server = info[0], Port = uint.Parse(info[1]), UserID = info[2], Password = info[3], Database = info[4],
            SslMode = MySqlSslMode.None,
        }.ConnectionString);
    }

    /// <summary>Appends a stamped line to a log in the logs folder.</summary>
    public void Log(string file, string text)
    {
        string folder = Get("LogsDir", Path.Combine("..", "logs"));
        Directory.CreateDirectory(folder);
        File.AppendAllText(Path.Combine(folder, file), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}\n");
    }
}
