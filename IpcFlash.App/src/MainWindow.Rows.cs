/*
 * Builds list-row controls in code rather than XAML. There is a field row with a clickable
 * address, a name, a "changed" chip and an optional note; a plain line of text; and a hex row with
 * an offset column followed by a horizontal strip of cells. Each control gets its data through
 * bindings to properties of its DataContext, looked up by name. Fixed styling is applied at
 * Template priority, so a local value set later on the same control still takes precedence.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO.Ports;
using Avalonia.Threading;
using Avalonia.Layout;
using Avalonia.Input.TextInput;
using Avalonia.Media;

namespace IpcFlash.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Both template arguments are ignored, and every templated ContentControl gets a fresh row
    /// whose bindings resolve against that control's DataContext.
    /// </summary>
    private IControlTemplate CreateFieldRowTemplate() =>
        new FuncControlTemplate<ContentControl>((_, _) => BuildFieldRow());

    private Control BuildFieldRow()
    {
        var root = new StackPanel();
        root.SetValue(StackPanel.SpacingProperty, 2d, BindingPriority.Template);

        var header = new StackPanel();
        root.Children.Add(header);
        header.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        header.SetValue(StackPanel.SpacingProperty, 6d, BindingPriority.Template);

        var addressButton = new Button();
        header.Children.Add(addressButton);
        addressButton.Classes.Add("text");
        addressButton.Classes.Add("small");
        addressButton.Bind(ContentControl.ContentProperty, new Binding("Address"));
        addressButton.Bind(Button.CommandProperty, new Binding("ShowCommand"));
        // The extension's result may be either a binding or a plain value, so SetOrBind chooses
        // whether to bind or set the tooltip.
        SetOrBind(addressButton, ToolTip.TipProperty,
            new LExtension("pokaż bajty w widoku hex", "show the bytes in the hex view").ProvideValue(null!));

        var name = new TextBlock();
        header.Children.Add(name);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
        name.SetValue(TextBlock.FontWeightProperty, FontWeight.SemiBold, BindingPriority.Template);
        name.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap, BindingPriority.Template);

        var changedChip = new Border();
        header.Children.Add(changedChip);
        changedChip.Classes.Add("chip");
        changedChip.Classes.Add("changed");
        // While IsChanged is false the chip is invisible and takes no space in the header.
        changedChip.Bind(Visual.IsVisibleProperty, new Binding("IsChanged"));
        changedChip.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);

        var changedText = new TextBlock();
        changedChip.Child = changedText;
        changedText.Bind(TextBlock.TextProperty, new Binding("ChangeText"));
        changedText.SetValue(TextBlock.FontSizeProperty, 11d, BindingPriority.Template);

        var description = new TextBlock();
        root.Children.Add(description);
        description.Classes.Add("support");
        description.Bind(TextBlock.TextProperty, new Binding("Note"));
        // When HasNote is false the note is hidden. Otherwise it sits under the header, indented 8
        // pixels.
        description.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));
        description.SetValue(Layoutable.MarginProperty, new Thickness(8, 0, 0, 0), BindingPriority.Template);

        return root;
    }

    /// <summary>
    /// A bare TextBlock showing the DataContext's Text property.
    /// </summary>
    private Control BuildLineText()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        return text;
    }

    private Control BuildHexRow()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };

        var offset = new TextBlock();
        row.Children.Add(offset);
        offset.Classes.Add("mono");
        offset.Bind(TextBlock.TextProperty, new Binding("Address"));
        // The fixed width of 34 keeps the offset column the same size in every row, so the cells
        // of all rows start at the same horizontal position.
        offset.Width = 34;
        // The brush follows the resource observable, so it updates whenever the resource seen from
        // this control changes.
        offset.Bind(TextBlock.ForegroundProperty, offset.GetResourceObservable("Md3OnSurfaceVariant"));

        var cells = new ItemsControl();
        row.Children.Add(cells);
        cells.Bind(ItemsControl.ItemsSourceProperty, new Binding("Cells"));
        // Replaces the default items panel so that the cells run left to right instead of stacking
        // vertically.
        cells.ItemsPanel = new FuncTemplate<Panel?>(BuildHexCellsPanel);
        // Each HexCell item in Cells gets its own control from BuildHexCell.
        cells.ItemTemplate = new FuncDataTemplate<HexCell>((_, _) => BuildHexCell());

        return row;
    }

    private Panel BuildHexCellsPanel()
    {
        var panel = new StackPanel();
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        return panel;
    }

    /// <summary>
    /// A BindingBase value is bound to the property. Any other value, including null, is set at
    /// Template priority.
    /// </summary>
    private static void SetOrBind(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value, BindingPriority.Template);
    }
}
