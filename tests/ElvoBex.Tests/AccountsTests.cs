using DalteNor.Launcher;
using Xunit;

namespace ElvoBex.Tests;

/// <summary>The launcher's account list (issue 7).</summary>
public class AccountsTests : IDisposable
{
    private readonly string m_root = Path.Combine(Path.GetTempPath(), "elvobex-accounts-" + Guid.NewGuid().ToString("N"));
    private readonly GameFolder m_folder;

    public AccountsTests()
    {
        Directory.CreateDirectory(m_root);
        m_folder = ReportsTests.NewFolder(m_root);
    }

    public void Dispose() => Directory.Delete(m_root, true);

    [Fact]
    public void ListKeepsLoginsApartFromNames()
    {
        var accounts = Accounts.Load(m_folder);
        Account player = Assert.Single(accounts.List);
        Assert.Equal("player", player.Login);

        Assert.Equal("Give the account a name.", accounts.Add("  "));
        Assert.Null(accounts.Add(" Alt "));
        Assert.Equal("There is already an account called ALT.", accounts.Add("ALT"));
        Account alt = accounts.Chosen;
        Assert.Equal(("player2", "Alt"), (alt.Login, alt.Name));

        Assert.Equal("There is already an account called player.", accounts.Rename(alt, "player"));
        // Its own name, in another case, is no clash; the login stays.
        Assert.Null(accounts.Rename(alt, "alt"));
        Assert.Null(accounts.Rename(alt, "Main"));

        var again = Accounts.Load(m_folder);
        Assert.Equal(new[] { ("player", "player"), ("player2", "Main") }, again.List.Select(a => (a.Login, a.Name)));
        Assert.Equal("player2", again.Chosen.Login);

        // A deleted account's login isn't handed out again while the server may still have it.
        again.Delete(again.Chosen);
        Assert.Equal("player", again.Chosen.Login);
        Assert.Null(again.Add("Main"));
        Assert.Equal("player3", Accounts.Load(m_folder).Chosen.Login);
    }
}
