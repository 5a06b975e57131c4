/*
 * Checks the launcher's account list three ways: the Accounts type on its own in a temporary game
 * folder, its sync with the installed game's server, and the PLAY AS menu of a shown MainWindow.
 * Each check reloads or queries afterwards to see what was saved. Each one also removes the folder
 * or accounts file it wrote, so later tests start again from the one default account.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using DalteNor.Launcher;
using Xunit;

namespace ElvoBex.Tests;

/// <summary>The launcher's account list.</summary>
public class AccountsTests : IDisposable
{
    /// <summary>
    /// Each test gets its own folder, because xUnit makes a new instance per test; Dispose deletes
    /// it recursively.
    /// </summary>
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

        // Add and Rename return null on success and a sentence to show otherwise. Names are
        // trimmed and compared without case, so " Alt " is kept as "Alt" and "ALT" then clashes.
        // Logins are numbered apart from names: the second account gets player2 and becomes the
        // chosen one.
        Assert.Equal("Give the account a name.", accounts.Add("  "));
        Assert.Null(accounts.Add(" Alt "));
        Assert.Equal("There is already an account called ALT.", accounts.Add("ALT"));
        Account alt = accounts.Chosen;
        Assert.Equal(("player2", "Alt"), (alt.Login, alt.Name));

        Assert.Equal("There is already an account called player.", accounts.Rename(alt, "player"));
        // Its own name, in another case, is no clash; the login stays.
        Assert.Null(accounts.Rename(alt, "alt"));
        Assert.Null(accounts.Rename(alt, "Main"));

        // Reloading from the same folder shows that names, logins and the chosen account were all
        // written out.
        var again = Accounts.Load(m_folder);
        Assert.Equal(new[] { ("player", "player"), ("player2", "Main") }, again.List.Select(a => (a.Login, a.Name)));
        Assert.Equal("player2", again.Chosen.Login);

        // A deleted account's login isn't handed out again while the server may still have it.
        again.Delete(again.Chosen);
        Assert.Equal("player", again.Chosen.Login);
        // The name Main is free again once its account is deleted, but the new login is player3,
        // as the reload confirms.
        Assert.Null(again.Add("Main"));
        Assert.Equal("player3", Accounts.Load(m_folder).Chosen.Login);
    }
}

/// <summary>The server's accounts follow the list at Play.</summary>
[Collection("MariaDB")]
public class AccountsSyncTests(InstalledGame game)
{
    [Fact]
    public async Task PlayMakesNewAccountsAndRemovesDeletedOnes()
    {
        // This is the shared installed game's folder, so the finally block deletes the accounts
        // file to give the rest of the MariaDB collection the default list again.
        var accounts = Accounts.Load(game.Folder);
        accounts.Add("Alt");
        try
        {
            await game.Server.StartAsync(new Progress<string>(), CancellationToken.None);
            await accounts.SyncAsync(game.Server);
            Assert.Equal("1", await game.QueryAsync("realmd", "SELECT COUNT(*) FROM account WHERE username = 'PLAYER2'"));
            await game.Server.QueryAsync("characters",
                "INSERT INTO characters (guid, account, name) SELECT 5, id, 'Rexxar' FROM realmd.account WHERE username = 'PLAYER2'");
            await accounts.CountCharactersAsync(game.Server);
            // Counts follow list order: none for player and one, Rexxar, for player2.
            Assert.Equal(new int?[] { 0, 1 }, accounts.List.Select(a => a.Characters));

            accounts.Delete(accounts.Chosen);
            await accounts.SyncAsync(game.Server);
            Assert.Equal("0", await game.QueryAsync("realmd", "SELECT COUNT(*) FROM account WHERE username = 'PLAYER2'"));
            Assert.Equal("1", await game.QueryAsync("realmd", "SELECT COUNT(*) FROM account WHERE username = 'PLAYER'"));
            // Once the sync has removed the account on the server, the accounts file no longer
            // records the pending deletion.
            Assert.DoesNotContain("deleted=", File.ReadAllText(Path.Combine(game.Folder.LauncherData, Accounts.FileName)));
        }
        finally
        {
            await game.Server.QueryAsync("characters", "DELETE FROM characters");
            await game.Server.StopAsync();
            File.Delete(Path.Combine(game.Folder.LauncherData, Accounts.FileName));
        }
    }
}

/// <summary>The PLAY AS pill in the window.</summary>
public class AccountPillTests
{
    [AvaloniaFact]
    public void PillMenuAddsAnAccountAfterRefusingATakenName()
    {
        // The window uses the real game folder found at run time, so the accounts file it leaves
        // there is deleted at the end.
        string file = Path.Combine(GameFolder.Find().LauncherData, Accounts.FileName);
        var window = new MainWindow();
        window.Show();
        try
        {
            var items = window.FindControl<ContextMenu>("AccountMenu")!.Items.OfType<MenuItem>().ToList();
            // The menu lists the account, then Add, Rename and Delete for the chosen one; Delete
            // is disabled here, with just one account.
            Assert.Equal(new[] { "player", "Add an account…", "Rename player…", "Delete player…" }, items.Select(i => (string)i.Header!));
            Assert.False(items[3].IsEnabled);

            items[1].RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            // A taken name leaves a dialog open whose first text is the refusal. The next call
            // reads that text and accepts again without typing, and the third call gives a free
            // name.
            Answer(window, "Player");
            Assert.Equal("There is already an account called Player.", Answer(window, null));
            Answer(window, "Alt");
            Assert.Equal("Alt", window.FindControl<TextBlock>("AccountName")!.Text);
            Assert.Equal("player2", Accounts.Load(GameFolder.Find()).Chosen.Login);
        }
        finally
        {
            window.Close();
            File.Delete(file);
        }
    }

    /// <summary>Fills in the open dialog's name (when given) and accepts it; returns what it said.</summary>
    private static string Answer(Window owner, string? name)
    {
        // Runs queued UI work so the dialog the click opened is shown, and demands exactly one
        // owned window. It relies on the dialog's first TextBlock being its message and its first
        // Button accepting.
        Dispatcher.UIThread.RunJobs();
        var dialog = Assert.Single(owner.OwnedWindows);
        if (name != null)
            dialog.GetLogicalDescendants().OfType<TextBox>().Single().Text = name;
        string said = dialog.GetLogicalDescendants().OfType<TextBlock>().First().Text!;
        dialog.GetLogicalDescendants().OfType<Button>().First().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        return said;
    }
}
