using Avalonia.Controls;

namespace DalteNor.Launcher;

// The account pill (PLAY AS): the chosen account, and a menu of the accounts and what can be done with them.
public partial class MainWindow
{
    private Accounts? m_accounts;

    /// <summary>Shows the chosen account on the pill and fills its menu: each account with its characters, then add, rename and delete.</summary>
    private void ShowAccounts()
    {
        m_accounts ??= Accounts.Load(m_folder);
        Account chosen = m_accounts.Chosen;
        AccountName.Text = chosen.Name;
        AccountInitial.Text = chosen.Name[..1].ToUpperInvariant();

        AccountMenu.Items.Clear();
        foreach (Account account in m_accounts.List)
        {
            var item = new MenuItem
            {
                Header = account.Characters is int count ? account.Name + "  ·  " + Accounts.CountText(count) : account.Name,
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = account == chosen,
            };
            item.Click += (_, _) =>
            {
                m_accounts.Choose(account);
                ShowAccounts();
            };
            AccountMenu.Items.Add(item);
        }
        AccountMenu.Items.Add(new Separator());
        AccountMenu.Items.Add(AccountAction(Loc.T("Add an account…"), () => AskAccountNameAsync(
            "Name the new account. It starts with no characters, gold or unlocks.", "", "Add", m_accounts.Add)));
        AccountMenu.Items.Add(AccountAction(Loc.T("Rename {0}…", chosen.Name), () => AskAccountNameAsync(
            "Rename this account. Only its name in the launcher changes.", chosen.Name, "Rename", name => m_accounts.Rename(chosen, name))));
        // The last account stays: the game needs one to sign in with.
        MenuItem delete = AccountAction(Loc.T("Delete {0}…", chosen.Name), () => DeleteAccountAsync(chosen));
        delete.IsEnabled = m_accounts.List.Count > 1;
        AccountMenu.Items.Add(delete);
    }

    private static MenuItem AccountAction(string header, Func<Task> act)
    {
        var item = new MenuItem { Header = header };
        item.Click += async (_, _) => await act();
        return item;
    }

    /// <summary>Asks for a name until one is taken or the player cancels; a refused name is explained first.</summary>
    private async Task AskAccountNameAsync(string question, string name, string accept, Func<string, string?> apply)
    {
        while ((name = await AskWindow.AskTextAsync(this, Loc.T(question), name, accept)) != null)
        {
            string? refused = apply(name);
            if (refused == null)
                break;
            await AskWindow.TellAsync(this, refused);
        }
        ShowAccounts();
    }

    private async Task DeleteAccountAsync(Account account)
    {
        if (await AskWindow.AskAsync(this, Loc.T("Delete the account {0}?\n\nIts characters, gold and unlocks are deleted the next time you press Play. Back up your save data first if you might want them back.", account.Name), "Delete", "Cancel"))
            m_accounts!.Delete(account);
        ShowAccounts();
    }

    /// <summary>Before the game starts: the server's accounts follow the list, and the game signs in as the chosen one.</summary>
    private async Task SyncAccountsAsync()
    {
        await m_accounts!.SyncAsync(m_server);
        await CountCharactersAsync();
        GameConfig.WriteAccount(m_folder, m_accounts.Chosen.Login);
    }

    /// <summary>After a restore, while the database runs: the list as the backup held it.</summary>
    private async Task ReloadAccountsAsync()
    {
        m_accounts = Accounts.Load(m_folder);
        await CountCharactersAsync();
    }

    /// <summary>While the database runs (after the game, before it stops): the characters each account now has.</summary>
    private async Task CountCharactersAsync()
    {
        // Only the menu's counts hang on it, so a failure doesn't keep the server from stopping.
        try { await m_accounts!.CountCharactersAsync(m_server); }
        catch (Exception e) when (e is InvalidOperationException or TimeoutException or IOException)
        {
            LauncherLog.Write(m_folder, "Counting characters: " + e.Message);
        }
        ShowAccounts();
    }
}
