using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Media;

namespace IpcFlash.App;

public partial class MainWindow : Window
{
    private static CheckBox BuildOptionCheckBox()
    {
        var checkBox = new CheckBox();
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
        checkBox.Bind(ToolTip.TipProperty, new Binding("Description"));

        var label = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        label.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        label.BindClass("support", new Binding("!IsSupported"), null);

        checkBox.Content = label;
        return checkBox;
    }
}
