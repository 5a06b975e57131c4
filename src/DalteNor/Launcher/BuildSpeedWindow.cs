using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;

namespace DalteNor.Launcher;

/// <summary>
/// Asks how hard the PC should work while the launcher builds the maps of
/// where monsters can walk.
///
/// There are two choices, each between all cores and half of them: one for
/// the first zones that are built before the player can play, and one for
/// the harder zones that are built in the background afterwards.
/// </summary>
public partial class BuildSpeedWindow : Window
{
    private readonly LauncherSettings m_settings;

    public BuildSpeedWindow()
    {
        InitializeComponent();
        Loc.Apply(this);
    }

    /// <summary>
    /// Settings are only bound through this constructor; the parameterless one exists for the XAML
    /// loader and leaves m_settings null, so Continue would throw if that instance were shown.
    /// </summary>
    private BuildSpeedWindow(LauncherSettings settings)
        : this()
    {
        m_settings = settings;
        DescribeChoices(InstallAll, InstallHalf, Loc.T("Done sooner, but the PC may feel slow until then."));
        DescribeChoices(BackgroundAll, BackgroundHalf,
            Loc.T("Finishes sooner while the launcher is open."));

        Select(InstallAll, InstallHalf, settings.InstallCores);
        Select(BackgroundAll, BackgroundHalf, settings.BackgroundCores);
    }

    internal static Task AskAsync(Window? owner, LauncherSettings settings) => ShowAsync(new BuildSpeedWindow(settings), owner);

    /// <summary>Shows a dialog over the owner; the launcher's other dialog (AskWindow) is shown the same way.</summary>
    internal static Task ShowAsync(Window window, Window? owner)
    {
        // A dialog needs a visible, non-minimized owner; otherwise the window opens on its own and
        // the returned task still completes only on close.
        if (owner is { IsVisible: true, WindowState: not WindowState.Minimized })
            return window.ShowDialog(owner);

        // There is no window to wait on, so hand back a task that ends when
        // this one is closed instead.
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var closed = new TaskCompletionSource<bool>();
        // TrySetResult, because Closed must complete the task once and no second completion should
        // throw.
        window.Closed += (_, _) => closed.TrySetResult(true);
        window.Show();
        return closed.Task;
    }

    private static void DescribeChoices(RadioButton all, RadioButton half, string allDetail)
    {
        all.Content = Choice(Loc.T("All {0} cores", Environment.ProcessorCount), Loc.T("Fastest. {0}", allDetail));
        half.Content = Choice(
            Loc.T("Half: {0} cores", LauncherSettings.HalfOfCores),
            Loc.T("Slower, and the PC stays easy to use."));
    }

    private static StackPanel Choice(string title, string detail)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 13.5,
            FontWeight = FontWeight.SemiBold,
        });
        panel.Children.Add(new TextBlock
        {
            Text = detail,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.75,
            Margin = new Avalonia.Thickness(0, 3, 0, 0),
        });
        return panel;
    }

    private static void Select(RadioButton all, RadioButton half, CoreShare share)
    {
        // Each button is set from the saved value on its own; a share that is neither All nor Half
        // leaves both unchecked, and Chosen then reads that as Half.
        all.IsChecked = share == CoreShare.All;
        half.IsChecked = share == CoreShare.Half;
    }

    /// <summary>
    /// Only the All button is read: anything not explicitly checked, including null, counts as
    /// Half.
    /// </summary>
    private static CoreShare Chosen(RadioButton all) =>
        all.IsChecked == true ? CoreShare.All : CoreShare.Half;

    private void Continue_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        m_settings.InstallCores = Chosen(InstallAll);
        m_settings.BackgroundCores = Chosen(BackgroundAll);

        // Marks that the player has answered, so this is recorded only on Continue and not when
        // the window is closed another way.
        m_settings.BuildSpeedChosen = true;

        m_settings.Save();
        Close();
    }
}
