/*
 * Builds two data-bound item views for MainWindow: a value cell and an expandable field group.
 * Both bind to properties of their DataContext rather than window state. The cell shows Text and
 * Tip and toggles style classes from two flags. The group wraps a Note line and a Fields list in
 * an Expander, choosing each field's editor from its view-model type through the Build…Field
 * methods.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IpcFlash.App.Controls;
using IpcFlash.Core;

namespace IpcFlash.App;

public partial class MainWindow : Window
{
    /// <summary>Value cell: marked when changed or highlighted, with a tooltip.</summary>
    static Control BuildHexCell()
    {
        var text = new TextBlock();
        text.Classes.Add("mono");
        // Paths resolve against the item that becomes the cell's DataContext, so that item
        // supplies Text, Changed, Highlighted and Tip.
        text.Bind(TextBlock.TextProperty, new Binding("Text"));

        var cell = new Border { Child = text };
        cell.Classes.Add("cell");
        // The "changed" and "hl" classes follow Changed and Highlighted, so styles can mark the cell for
        // either.
        cell.BindClass("changed", new Binding("Changed"), null);
        cell.BindClass("hl", new Binding("Highlighted"), null);
        cell.Bind(ToolTip.TipProperty, new Binding("Tip"));
        return cell;
    }

    /// <summary>Expandable group of fields, each shown by the editor for its kind.</summary>
    Control BuildFieldGroup()
    {
        var support = new TextBlock { Margin = new Thickness(0, 0, 0, 4) };
        support.Classes.Add("support");
        support.Bind(TextBlock.TextProperty, new Binding("Note"));

        var fields = new ItemsControl();
        fields.Bind(ItemsControl.ItemsSourceProperty, new Binding("Fields"));
        // Templates are matched against each item's type, so each field view-model kind gets its
        // own editor. A new kind needs its own template added here.
        fields.DataTemplates.Add(new FuncDataTemplate<FlagFieldVm>((_, _) => BuildFlagField()));
        fields.DataTemplates.Add(new FuncDataTemplate<NumberFieldVm>((_, _) => BuildNumberField()));
        fields.DataTemplates.Add(new FuncDataTemplate<EnumFieldVm>((_, _) => BuildEnumField()));
        fields.DataTemplates.Add(new FuncDataTemplate<BitsFieldVm>((_, _) => BuildBitsField()));
        fields.DataTemplates.Add(new FuncDataTemplate<CurveFieldVm>((_, _) => BuildCurveField()));
        fields.DataTemplates.Add(new FuncDataTemplate<CccListFieldVm>((_, _) => BuildCccListField()));
        fields.DataTemplates.Add(new FuncDataTemplate<HexFieldVm>((_, _) => BuildHexField()));

        var group = new Expander
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 6),
            Content = new StackPanel { Spacing = 4, Children = { support, fields } }
        };
        // Header text and expanded state come from the group's Name and Expanded.
        group.Bind(HeaderedContentControl.HeaderProperty, new Binding("Name"));
        group.Bind(Expander.IsExpandedProperty, new Binding("Expanded"));
        return group;
    }
}
