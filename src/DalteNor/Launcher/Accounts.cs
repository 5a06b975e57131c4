namespace DalteNor.Launcher;

/// <summary>
/// The launcher's accounts, kept in <see cref="GameFolder.LauncherData"/>.
/// </summary>
internal static class Accounts
{
    // Not a .txt name: LogBundle bundles every DalteNor/*.txt as a log.
    public const string FileName = "accounts.ini";
}
