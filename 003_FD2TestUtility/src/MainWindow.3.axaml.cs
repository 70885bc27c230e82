using Avalonia.Controls;

namespace FD2TestUtility;

public partial class MainWindow : Window
{
}
