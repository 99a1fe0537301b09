/*
 * Builds the main window's field editors as Avalonia control trees in code: a two-option radio
 * pair, a number box with unit and hex text, and a hex text box. Each builder returns a new
 * vertical StackPanel that starts with a header ContentControl templated from the "FieldHeader"
 * resource. Every binding names only a path, so each control reads from whatever DataContext the
 * returned panel is given.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

namespace IpcFlash.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// No binding here names a source, so each resolves against the DataContext that the returned
    /// panel inherits. That object must offer Group, OnLabel, OffLabel, IsOn, IsOff and BitText.
    /// </summary>
    private Control BuildFlagField()
    {
        var root = new StackPanel { Margin = new Thickness(0, 6, 0, 6) };

        // The template is fetched with "as", so a missing or differently typed "FieldHeader"
        // resource leaves the header without a template instead of throwing.
        var header = new ContentControl
        {
            Template = this.FindResource("FieldHeader") as IControlTemplate
        };
        root.Children.Add(header);

        var options = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            Margin = new Thickness(8, 4, 0, 0)
        };
        root.Children.Add(options);

        var first = new RadioButton();
        options.Children.Add(first);
        // Both buttons bind GroupName to the same Group value, so they form one radio group and
        // checking one unchecks the other. A distinct Group per field keeps separate fields from
        // clearing each other.
        first.Bind(RadioButton.GroupNameProperty, new Binding("Group"));
        first.Bind(ContentControl.ContentProperty, new Binding("OnLabel"));
        first.Bind(ToggleButton.IsCheckedProperty, new Binding("IsOn"));

        var second = new RadioButton();
        options.Children.Add(second);
        second.Bind(RadioButton.GroupNameProperty, new Binding("Group"));
        second.Bind(ContentControl.ContentProperty, new Binding("OffLabel"));
        second.Bind(ToggleButton.IsCheckedProperty, new Binding("IsOff"));

        var support = new TextBlock();
        root.Children.Add(support);
        support.Classes.Add("support");
        support.Bind(TextBlock.TextProperty, new Binding("BitText"));
        support.Margin = new Thickness(8, 0, 0, 0);

        return root;
    }

    /// <summary>
    /// Expects the DataContext to offer Value, Max, Unit and HexValue, plus whatever the
    /// FieldHeader template binds.
    /// </summary>
    private Control BuildNumberField()
    {
        var root = new StackPanel { Margin = new Thickness(0, 6, 0, 6) };

        var header = new ContentControl
        {
            Template = this.FindResource("FieldHeader") as IControlTemplate
        };
        root.Children.Add(header);

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(8, 4, 0, 0)
        };
        root.Children.Add(row);

        var value = new NumericUpDown();
        row.Children.Add(value);
        value.Bind(NumericUpDown.ValueProperty, new Binding("Value"));
        // The lower bound is fixed at zero while the upper bound follows Max. FormatString "0"
        // shows whole numbers, so 12.0 displays as 12.
        value.Minimum = 0;
        value.Bind(NumericUpDown.MaximumProperty, new Binding("Max"));
        value.FormatString = "0";
        value.Width = 160;

        var unit = new TextBlock();
        row.Children.Add(unit);
        unit.Bind(TextBlock.TextProperty, new Binding("Unit"));
        unit.VerticalAlignment = VerticalAlignment.Center;

        var support = new TextBlock();
        // Unlike the flag field, where it sits below the options, the support text here sits in
        // the row to the right of the unit.
        row.Children.Add(support);
        support.Classes.Add("support");
        support.Bind(TextBlock.TextProperty, new Binding("HexValue"));
        support.VerticalAlignment = VerticalAlignment.Center;

        return root;
    }

    /// <summary>Any other field: its bytes as hex text.</summary>
    private Control BuildHexField()
    {
        var root = new StackPanel { Margin = new Thickness(0, 6, 0, 6) };
        root.Children.Add(new ContentControl { Template = this.FindResource("FieldHeader") as IControlTemplate });
        var text = new TextBox { Margin = new Thickness(8, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 160 };
        // The "mono" style class lets styles target this box apart from other text boxes.
        text.Classes.Add("mono");
        text.Bind(TextBox.TextProperty, new Binding("HexText"));
        root.Children.Add(text);
        return root;
    }
}
