using Avalonia.Controls;

namespace DalteNor.Launcher;

public partial class MainWindow : Window
{
}
