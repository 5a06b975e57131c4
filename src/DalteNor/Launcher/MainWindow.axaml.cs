using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;

namespace DalteNor.Launcher;

/// <summary>
/// The launcher's one window: the game's state and the Play button, the ••• menu, the patch
/// notes, and the links of the bottom bar. It works on the game folder the launcher sits in.
/// </summary>
public partial class MainWindow : Window
{
    // Where the Discord and coffee buttons lead; set when the launcher is built, like MirrorUrl.
    private static readonly string DiscordUrl = Metadata("DiscordUrl");
    private static readonly string CoffeeUrl = Metadata("CoffeeUrl");

    private readonly GameFolder m_folder;
    private readonly LauncherSettings m_settings;
    private TrayIcon? m_tray;
    // Set once the player really quits, so closing the window no longer only hides it.
    private bool m_quitting;

    public MainWindow()
    {
        InitializeComponent();
        m_folder = GameFolder.Find();
        m_settings = LauncherSettings.Load(m_folder);
        Loc.Use(GameConfig.ReadLanguage(m_folder));

        ClientFonts.Load(m_folder);
        GameTitle.FontFamily = ClientFonts.Title;
        Tagline.FontFamily = ClientFonts.Body;

        DiscordButton.IsVisible = DiscordUrl.Length > 0;
        CoffeeButton.IsVisible = CoffeeUrl.Length > 0;
        KeepInTrayItem.IsVisible = Platform.HasTray;
        BuildWhilePlayingItem.IsChecked = m_settings.BuildWhilePlaying;
        KeepInTrayItem.IsChecked = m_settings.KeepInTray;
        SendRunDataItem.IsChecked = m_settings.SendRunData;
        AskToSendCrashesItem.IsChecked = m_settings.AskToSendCrashes;
        foreach (var (code, name) in GameConfig.Languages)
        {
            var item = new MenuItem { Header = name };
            item.Click += (_, _) => ChooseLanguage(code);
            LanguageMenu.Items.Add(item);
        }

        Program.ShowRequested += () => Dispatcher.UIThread.Post(BringForward);
        if (Platform.HasTray)
            MakeTray();

        Loc.Apply(this);
        ShowTexts();
        StartCoop();
    }

    private static string Metadata(string key) =>
        typeof(MainWindow).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == key)?.Value ?? "";

    /// <summary>
    /// Sets every text made in code; called again after the language changes, since
    /// Loc.Apply only translates what the window was built with.
    /// </summary>
    private void ShowTexts()
    {
        LanguageButton.Content = GameConfig.LanguageName(GameConfig.ReadLanguage(m_folder));
        ShowState();
        if (m_tray?.Menu is { } trayMenu)
        {
            ((NativeMenuItem)trayMenu.Items[0]).Header = Loc.T("Open launcher");
            ((NativeMenuItem)trayMenu.Items[1]).Header = Loc.T("Quit");
        }
    }

    // ---- The state line and the Play button ----

    /// <summary>The state of the game folder, first match wins.</summary>
    private void ShowState()
    {
        if (!m_folder.HasClient)
        {
            SetState(Loc.T("Can't find World of Warcraft"),
                Loc.T("Put the launcher in your World of Warcraft 1.12.1 folder, next to WoW.exe."),
                Loc.T("Play"), problem: true, enabled: false);
            return;
        }
        SetState(Loc.T("DalteNor"), Loc.T("checking…"), Loc.T("Play"), problem: false, enabled: false);
    }

    private void SetState(string title, string detail, string button, bool problem, bool enabled)
    {
        StatusTitle.Text = title;
        StatusTitle.Foreground = Brush(problem ? "Problem" : "Text");
        StatusDetail.Text = detail;
        PlayButton.Content = button;
        PlayButton.IsEnabled = enabled;
    }

    private IBrush Brush(string key) =>
        this.TryFindResource(key, ActualThemeVariant, out var brush) && brush is IBrush found ? found : Brushes.White;

    private void Play_Click(object? sender, RoutedEventArgs e)
    {
    }

    // ---- The ••• menu ----

    private void More_Click(object? sender, RoutedEventArgs e) => Menu.Open(MoreButton);

    private void BuildWhilePlaying_Click(object? sender, RoutedEventArgs e) =>
        Toggle(BuildWhilePlayingItem, ref m_settings.BuildWhilePlaying);

    private void KeepInTray_Click(object? sender, RoutedEventArgs e) => Toggle(KeepInTrayItem, ref m_settings.KeepInTray);

    private void SendRunData_Click(object? sender, RoutedEventArgs e) => Toggle(SendRunDataItem, ref m_settings.SendRunData);

    private void AskToSendCrashes_Click(object? sender, RoutedEventArgs e) =>
        Toggle(AskToSendCrashesItem, ref m_settings.AskToSendCrashes);

    /// <summary>Flips one of the menu's settings and saves it at once.</summary>
    private void Toggle(MenuItem item, ref bool setting)
    {
        setting = !setting;
        item.IsChecked = setting;
        m_settings.Save();
    }

    private async void BuildSpeed_Click(object? sender, RoutedEventArgs e) =>
        await BuildSpeedWindow.AskAsync(this, m_settings);

    private void BackUp_Click(object? sender, RoutedEventArgs e)
    {
    }

    private void Restore_Click(object? sender, RoutedEventArgs e)
    {
    }

    private void Repair_Click(object? sender, RoutedEventArgs e)
    {
    }

    private void OpenAddOns_Click(object? sender, RoutedEventArgs e) => OpenFolder(m_folder.AddOns);

    private void OpenLogs_Click(object? sender, RoutedEventArgs e) => OpenFolder(m_folder.ServerLogs);

    private void OpenGameFolder_Click(object? sender, RoutedEventArgs e) => OpenFolder(m_folder.Root);

    private static void OpenFolder(string path)
    {
        // A folder the game hasn't made yet is made, so the file manager has something to open.
        System.IO.Directory.CreateDirectory(path);
        Platform.OpenFolder(path);
    }

    // ---- The account pill, the language chooser and the bottom bar ----

    private void AccountPill_Click(object? sender, RoutedEventArgs e)
    {
        if (AccountMenu.Items.Count > 0)
            AccountMenu.Open(AccountPill);
    }

    private void Language_Click(object? sender, RoutedEventArgs e) => LanguageMenu.Open(LanguageButton);

    private void ChooseLanguage(string code)
    {
        GameConfig.WriteLanguage(m_folder, code);
        Loc.Use(code);
        Loc.Apply(this);
        ShowTexts();
    }

    private void CheckForUpdates_Click(object? sender, RoutedEventArgs e)
    {
    }

    private void Discord_Click(object? sender, RoutedEventArgs e) => Platform.OpenUrl(DiscordUrl);

    private void Coffee_Click(object? sender, RoutedEventArgs e) => Platform.OpenUrl(CoffeeUrl);

    private void Older_Click(object? sender, RoutedEventArgs e)
    {
    }

    private void Newer_Click(object? sender, RoutedEventArgs e)
    {
    }

    // ---- Showing, hiding and quitting ----

    private void BringForward()
    {
        Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
    }

    private void MakeTray()
    {
        var open = new NativeMenuItem(Loc.T("Open launcher"));
        open.Click += (_, _) => BringForward();
        var quit = new NativeMenuItem(Loc.T("Quit"));
        quit.Click += (_, _) => Quit();
        m_tray = new TrayIcon
        {
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://ElvoBex/art/icon.ico"))),
            ToolTipText = "DalteNor",
            Menu = new NativeMenu { open, quit },
        };
        m_tray.Clicked += (_, _) => BringForward();
        TrayIcon.SetIcons(Application.Current!, new TrayIcons { m_tray });
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        if (m_quitting)
            return;
        // The app runs until it is shut down explicitly: closing the window either leaves the
        // launcher in the tray or quits.
        e.Cancel = true;
        if (Platform.HasTray && m_settings.KeepInTray)
            Hide();
        else
            Quit();
    }

    /// <summary>Ends the launcher.</summary>
    private void Quit()
    {
        m_quitting = true;
        m_tray?.Dispose();
        StopCoop();
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.Shutdown();
        else
            Close();
    }
}
