using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DalteNor.Launcher;

/// <summary>
/// The launcher's one small dialog: a message or question with OK, Yes/No or a named button and
/// Cancel, and a text field when a name is asked for. Buttons are given in English and translated
/// with the rest of the window.
/// </summary>
internal sealed class AskWindow : Window
{
    private readonly TextBox? m_field;
    private bool m_accepted;

    private AskWindow(string text, string accept, string? decline, string? field)
    {
        Title = "DalteNor";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Resource("Bar");
        Foreground = Resource("Text");

        var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 20), Spacing = 14 };
        panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13, LineHeight = 19 });
        if (field != null)
        {
            m_field = new TextBox { Text = field };
            panel.Children.Add(m_field);
        }

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        var yes = new Button { Content = accept, IsDefault = true, MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
        yes.Click += (_, _) => { m_accepted = true; Close(); };
        buttons.Children.Add(yes);
        if (decline != null)
        {
            var no = new Button { Content = decline, IsCancel = true, MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
            no.Click += (_, _) => Close();
            buttons.Children.Add(no);
        }
        panel.Children.Add(buttons);
        Content = panel;
        Loc.Apply(this);
    }

    private static IBrush? Resource(string key) =>
        Application.Current!.TryFindResource(key, out var value) ? value as IBrush : null;

    /// <summary>Asks a question: true when the player picks the first button.</summary>
    public static async Task<bool> AskAsync(Window? owner, string text, string yes = "Yes", string no = "No")
    {
        var window = new AskWindow(text, yes, no, null);
        await BuildSpeedWindow.ShowAsync(window, owner);
        return window.m_accepted;
    }

    /// <summary>Tells the player something, with an OK button.</summary>
    public static Task TellAsync(Window? owner, string text) => BuildSpeedWindow.ShowAsync(new AskWindow(text, "OK", null, null), owner);

    /// <summary>Asks for a name: what was typed, or null when cancelled.</summary>
    public static async Task<string?> AskTextAsync(Window? owner, string text, string value, string accept)
    {
        var window = new AskWindow(text, accept, "Cancel", value);
        await BuildSpeedWindow.ShowAsync(window, owner);
        return window.m_accepted ? window.m_field!.Text ?? "" : null;
    }
}
