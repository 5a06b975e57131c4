/*
 * Streams a database dump line by line and records the name from each CREATE TABLE line, so
 * LastTable ends up as the final table created. It also collects every quoted digit run inside the
 * migrations INSERT, which may continue across lines until one ends with a semicolon.
 */
using System.Text.RegularExpressions;

namespace DalteNor.Launcher;

// Reads a world database dump: the migration IDs it inserts and the last table it creates.
internal sealed class WorldDump
{
    private const string CreateTable = "CREATE TABLE `";
    private const string MigrationRows = "INSERT INTO `migrations` VALUES";

    private static readonly Regex MigrationId = new(@"'(\d+)'");

    public HashSet<string> Migrations { get; } = new();

    public string? LastTable { get; private set; }

    public static WorldDump Read(string file)
    {
        var dump = new WorldDump();
        bool inMigrations = false;

        foreach (string line in File.ReadLines(file))
        {
            if (line.StartsWith(CreateTable, StringComparison.Ordinal))
            {
                // The closing backtick is searched for after the prefix. Both a missing backtick
                // (-1) and an empty name fail the check, and LastTable keeps its earlier value.
                int end = line.IndexOf('`', CreateTable.Length);
                if (end > CreateTable.Length)
                    dump.LastTable = line.Substring(CreateTable.Length, end - CreateTable.Length);
                continue;
            }

            if (line.StartsWith(MigrationRows, StringComparison.Ordinal))
                inMigrations = true;

            if (inMigrations)
            {
                // The INSERT line itself is scanned too, along with any continuation lines.
                foreach (Match match in MigrationId.Matches(line))
                    dump.Migrations.Add(match.Groups[1].Value);

                if (line.TrimEnd().EndsWith(";"))
                    inMigrations = false;
            }
        }

        return dump;
    }
}
