using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace IpcFlash.App;

public partial class MainWindow : Window
{
}
