/*
 * Builds, in code, the Avalonia controls for two editors: a curve made of support points and a
 * list of entries with a count selector. Each section stacks a header drawn from the "FieldHeader"
 * resource, a heading row, and an ItemsControl whose ItemsSource is bound by path on the inherited
 * DataContext. A FuncDataTemplate builds a fresh row for each item, and that row's bindings
 * resolve against the item, so the view models must expose the property names used here. Heading
 * widths repeat the row widths so that the titles line up over their columns. Translated text goes
 * through SetLocalizedText.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

namespace IpcFlash.App;

public partial class MainWindow : Window
{
    // Row of a support point: caption followed by two bounded value fields.
    private Control BuildSupportPointRow()
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 1, 0, 1),
        };

        // The width of 70 matches the first, unbound heading cell in BuildCurveField.
        var caption = new TextBlock
        {
            Width = 70,
            VerticalAlignment = VerticalAlignment.Center,
        };
        caption.Classes.Add("support");
        // Label resolves against the row's DataContext, which the ItemsControl sets to the point
        // item.
        caption.Bind(TextBlock.TextProperty, new Binding("Label"));
        row.Children.Add(caption);

        row.Children.Add(CreateBoundValueField("InputValue", "InputMaximum", "InputFormat", "InputIncrement"));

        // This empty 6-wide block is a spacer, mirrored by the (6, "") cell in the curve heading
        // row.
        row.Children.Add(new TextBlock { Width = 6 });

        row.Children.Add(CreateBoundValueField("OutputValue", "OutputMaximum", "OutputFormat", "OutputIncrement"));

        return row;
    }

    /// <summary>
    /// The value, maximum, format and increment are all bound to the item by property name, so each
    /// point can carry its own range and step. Only the minimum is fixed. The width of 140 matches
    /// the X and Y headings.
    /// </summary>
    private static NumericUpDown CreateBoundValueField(string valuePath, string maximumPath, string formatPath, string incrementPath)
    {
        var field = new NumericUpDown { Width = 140 };
        field.Bind(NumericUpDown.ValueProperty, new Binding(valuePath));
        field.Minimum = 0m;
        field.Bind(NumericUpDown.MaximumProperty, new Binding(maximumPath));
        field.Bind(NumericUpDown.FormatStringProperty, new Binding(formatPath));
        field.Bind(NumericUpDown.IncrementProperty, new Binding(incrementPath));
        return field;
    }

    // Entry table: count selector, column headings and one row per entry.
    private Control BuildCccListField()
    {
        var section = new StackPanel
        {
            Margin = new Thickness(0, 6, 0, 6),
        };

        var header = new ContentControl();
        header.Template = this.FindResource("FieldHeader") as IControlTemplate;
        section.Children.Add(header);

        var countRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(8, 4, 0, 4),
        };

        var countLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        SetLocalizedText(countLabel, new LExtension("Liczba wpisów", "Number of entries"));
        countRow.Children.Add(countLabel);

        // The count is limited to whole numbers from 0 to 10, and the "0" format shows no
        // decimals.
        var countField = new NumericUpDown
        {
            Minimum = 0m,
            Maximum = 10m,
            FormatString = "0",
            Width = 120,
        };
        countField.Bind(NumericUpDown.ValueProperty, new Binding("CccCount"));
        countRow.Children.Add(countField);

        section.Children.Add(countRow);

        var headingRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(8, 0, 0, 0),
        };

        // This blank 30-wide cell sits over the Number column of BuildCccEntryRow, and the 110
        // widths that follow match its two fields.
        headingRow.Children.Add(new TextBlock { Width = 30 });

        var idHeading = new TextBlock { Text = "id", Width = 110 };
        idHeading.Classes.Add("label");
        headingRow.Children.Add(idHeading);

        var valueHeading = new TextBlock { Width = 110 };
        valueHeading.Classes.Add("label");
        SetLocalizedText(valueHeading, new LExtension("wartość", "value"));
        headingRow.Children.Add(valueHeading);

        // This heading has no width, so it spans whatever is left, like the parameter text in each
        // row.
        var parameterHeading = new TextBlock();
        parameterHeading.Classes.Add("label");
        SetLocalizedText(parameterHeading, new LExtension("parametr", "parameter"));
        headingRow.Children.Add(parameterHeading);

        section.Children.Add(headingRow);

        var entries = new ItemsControl
        {
            Margin = new Thickness(8, 2, 0, 0),
        };
        entries.Bind(ItemsControl.ItemsSourceProperty, new Binding("CccEntries"));
        // The factory ignores its arguments. Each row's bindings pick up the CccEntry through the
        // container's DataContext.
        entries.ItemTemplate = new FuncDataTemplate<CccEntry>((_, _) => BuildCccEntryRow());
        section.Children.Add(entries);

        return section;
    }

    private static void SetLocalizedText(TextBlock block, LExtension text)
    {
        // ProvideValue is called with a null service provider. A binding result is attached so the
        // text can change later. A string is set once. Any other result leaves Text null.
        object value = text.ProvideValue(null!);
        if (value is BindingBase binding)
            block.Bind(TextBlock.TextProperty, binding);
        else
            block.Text = value as string;
    }

    /// <summary>Curve: header, column headings, one row per support point, and the note on how the firmware reads it.</summary>
    private Control BuildCurveField()
    {
        var section = new StackPanel { Margin = new Thickness(0, 6, 0, 6) };
        section.Children.Add(new ContentControl { Template = this.FindResource("FieldHeader") as IControlTemplate });

        // Headings over the two value columns of BuildSupportPointRow, spaced the same way.
        var headingRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(8, 2, 0, 0) };
        // Each tuple is a column width and a binding path. An empty path yields an unbound spacer,
        // so 70, 140, 6 and 140 reproduce the caption, field, spacer, field layout of a point row.
        foreach (var (width, path) in new[] { (70, ""), (140, "XHeader"), (6, ""), (140, "YHeader") })
        {
            var heading = new TextBlock { Width = width };
            heading.Classes.Add("label");
            // XHeader and YHeader resolve against the section's DataContext, so each curve can
            // title its own axes.
            if (path.Length > 0) heading.Bind(TextBlock.TextProperty, new Binding(path));
            headingRow.Children.Add(heading);
        }
        section.Children.Add(headingRow);

        var points = new ItemsControl { Margin = new Thickness(8, 2, 0, 0) };
        points.Bind(ItemsControl.ItemsSourceProperty, new Binding("Points"));
        // Every point in Points gets its own newly built row, with bindings resolved against that
        // CurvePointVm.
        points.ItemTemplate = new FuncDataTemplate<CurvePointVm>((_, _) => BuildSupportPointRow());
        section.Children.Add(points);

        var note = new TextBlock { Margin = new Thickness(8, 2, 0, 0) };
        note.Classes.Add("support");
        SetLocalizedText(note, new LExtension("Punkty po ostatnim rosnącym x są pomijane (curve_interp); 0xFFFF = koniec.",
            "Points after the last rising x are ignored (curve_interp); 0xFFFF = end."));
        section.Children.Add(note);
        return section;
    }

    /// <summary>Entry of the CCC list: number, id, value and the parameter the id names.</summary>
    private static Control BuildCccEntryRow()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 1, 0, 1) };
        var number = new TextBlock { Width = 30, VerticalAlignment = VerticalAlignment.Center };
        number.Classes.Add("support");
        number.Bind(TextBlock.TextProperty, new Binding("Number"));
        row.Children.Add(number);
        // Id and Value get identical fields: whole numbers from 0 to 255, 110 wide to sit under
        // their headings.
        foreach (var path in new[] { "Id", "Value" })
        {
            var field = new NumericUpDown { Width = 110, Minimum = 0m, Maximum = 255m, FormatString = "0" };
            field.Bind(NumericUpDown.ValueProperty, new Binding(path));
            row.Children.Add(field);
        }
        var parameter = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        parameter.Classes.Add("support");
        // The parameter name is display-only text taken from the entry, not an editable field.
        parameter.Bind(TextBlock.TextProperty, new Binding("Parameter"));
        row.Children.Add(parameter);
        return row;
    }
}
