/*
 * Builds two data-bound Avalonia field controls in code for the window: a choice field and a bits
 * field. Neither keeps state in the window; every child binds by property name to whatever data
 * context the returned panel inherits, so the view model supplies Options, Selected, UseRadio,
 * UseCombo, ActiveFlags, Bits and HexByte. Both fields take their header look from the
 * "FieldHeader" resource, and their per-item templates are created fresh for each bound item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace IpcFlash.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds a choice field with a header, a radio-button row and a drop-down, both fed from
    /// Options; the UseRadio and UseCombo bindings decide which of them shows.
    /// </summary>
    private Control BuildEnumField()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 6, 0, 6) };

        var header = new ContentControl();
        panel.Children.Add(header);
        // The "as" cast means a missing resource, or one that is not a control template, leaves
        // Template null, so the header shows nothing instead of throwing.
        header.Template = this.FindResource("FieldHeader") as IControlTemplate;

        var options = new ItemsControl();
        panel.Children.Add(options);
        options.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options"));
        options.Bind(Visual.IsVisibleProperty, new Binding("UseRadio"));
        options.Margin = new Thickness(8, 4, 0, 0);
        // A horizontal WrapPanel lets the radio buttons flow onto extra rows when the field is
        // narrow.
        options.ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal });
        // Each item gets a new RadioButton, and its bindings resolve against that EnumOption as
        // data context.
        options.ItemTemplate = new FuncDataTemplate<EnumOption>((_, _) => CreateEnumOptionButton());

        var combo = new ComboBox();
        panel.Children.Add(combo);
        combo.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options"));
        // Only the combo binds to Selected, while the radio buttons bind each option's IsChecked,
        // so the two views agree only through the view model.
        combo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Selected"));
        combo.MinWidth = 280;
        combo.Bind(Visual.IsVisibleProperty, new Binding("UseCombo"));
        combo.Margin = new Thickness(8, 4, 0, 0);
        combo.ItemTemplate = new FuncDataTemplate<EnumOption>((_, _) => CreateEnumOptionText());

        return panel;
    }

    private static Control CreateEnumOptionButton()
    {
        var button = new RadioButton();
        // Options that share a Group value exclude one another, which keeps this field's buttons
        // apart from other radio groups in the window.
        button.Bind(RadioButton.GroupNameProperty, new Binding("Group"));
        button.Bind(ContentControl.ContentProperty, new Binding("Label"));
        button.Bind(ToggleButton.IsCheckedProperty, new Binding("IsChecked"));
        button.Margin = new Thickness(0, 0, 16, 0);
        return button;
    }

    private static Control CreateEnumOptionText()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Label"));
        return text;
    }

    /// <summary>
    /// Builds a bits field with a header, the list of active flags and a "byte = bits   hex"
    /// summary line.
    /// </summary>
    private Control BuildBitsField()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 6, 0, 6) };

        var header = new ContentControl();
        panel.Children.Add(header);
        header.Template = this.FindResource("FieldHeader") as IControlTemplate;

        var flags = new ItemsControl();
        panel.Children.Add(flags);
        flags.Bind(ItemsControl.ItemsSourceProperty, new Binding("ActiveFlags"));
        flags.Margin = new Thickness(8, 2, 0, 0);
        flags.ItemTemplate = new FuncDataTemplate<BitVm>((_, _) => CreateBitItem());

        var summary = new TextBlock();
        panel.Children.Add(summary);
        summary.Classes.Add("support");
        summary.Margin = new Thickness(8, 2, 0, 0);

        var prefix = new Run();
        // ProvideValue runs here outside XAML with no service provider, and the result is either a
        // binding, which is attached so the prefix follows it, or a plain string.
        var prefixValue = new LExtension { Pl = "bajt = ", En = "byte = " }.ProvideValue(null!);
        if (prefixValue is BindingBase prefixBinding)
            prefix.Bind(Run.TextProperty, prefixBinding);
        else
            prefix.Text = prefixValue as string;
        // The order of the Add calls sets the summary text: prefix, Bits, three spaces, then
        // HexByte.
        summary.Inlines!.Add(prefix);

        var bits = new Run();
        bits.Bind(Run.TextProperty, new Binding("Bits"));
        // Font names are tried in order, and a monospaced face keeps the bit digits evenly spaced.
        bits.FontFamily = new FontFamily("Cascadia Mono,Consolas,monospace");
        summary.Inlines.Add(bits);

        var gap = new Run { Text = "   " };
        summary.Inlines.Add(gap);

        var hex = new Run();
        hex.Bind(Run.TextProperty, new Binding("HexByte"));
        summary.Inlines.Add(hex);

        return panel;
    }

    /// <summary>One bit the firmware reads: a check box with its meaning and readers.</summary>
    private static Control CreateBitItem()
    {
        var box = new CheckBox();
        box.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSet"));
        // Hovering the check box shows the bit's Readers value as its tooltip.
        box.Bind(ToolTip.TipProperty, new Binding("Readers"));
        var label = new TextBlock { TextWrapping = TextWrapping.Wrap };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        box.Content = label;
        return box;
    }
}
