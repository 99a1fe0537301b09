/*
 * Main window that hands its file pickers and a yes/no dialog to the view model as delegates, so
 * the view model can ask the user for paths and consent without using UI types. The delegates are
 * attached on Opened if the DataContext is a MainViewModel; each returns a Task that completes
 * when the user closes the picker or dialog.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Platform.Storage;
namespace IpcFlash.App;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // The EEPROM page is built in code: the field header every field builder looks up, and the
        // item templates of the hex grid and of the field groups.
        Resources["FieldHeader"] = CreateFieldRowTemplate();
        // The callback ignores both the item and the name scope, so each realized row gets an
        // identical, freshly built control.
        HexGrid.ItemTemplate = new FuncDataTemplate<HexRow>((_, _) => BuildHexRow());
        FieldGroups.ItemTemplate = new FuncDataTemplate<FieldGroup>((_, _) => BuildFieldGroup());
        Title = $"IpcFlash {Core.AppInfo.Version} — Convers+ (1412-vFL)";
        Opened += (_, _) =>
        {
            // This is checked at Opened rather than in the constructor, so a DataContext set after
            // construction is still seen; if it is not a MainViewModel by then, the delegates stay
            // unset.
            if (DataContext is MainViewModel vm)
            {
                vm.PickOpenAsync = PickOpen;
                vm.PickSaveAsync = PickSave;
                vm.ConfirmAsync = Confirm;
            }
        };
    }

    private async Task<string?> PickOpen(string title, string ext)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(Core.Lang.L("Obrazy VBF / BIN", "VBF / BIN images")) { Patterns = new[] { "*.vbf", "*.bin" } },
                new FilePickerFileType(Core.Lang.L("Wszystkie pliki", "All files")) { Patterns = new[] { "*" } }
            }
        });
        // Only the first pick is used; null comes back on cancel, and also when the chosen item
        // has no local path.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    private async Task<string?> PickSave(string suggested)
    {
        var f = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Core.Lang.L("Zapisz jako", "Save as"),
            SuggestedFileName = suggested,
            FileTypeChoices = new[] { new FilePickerFileType(Core.Lang.L("Plik binarny", "Binary file")) { Patterns = new[] { "*.bin" } } }
        });
        // f is null when the user cancels the dialog.
        return f?.TryGetLocalPath();
    }

    private async Task<bool> Confirm(string message)
    {
        var dlg = new Window { Title = "IpcFlash", Width = 480, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // Only the Continue button sets this, so Cancel or closing the window by other means
        // returns false.
        var ok = false;
        var yes = new Button { Content = Core.Lang.L("Kontynuuj", "Continue"), Margin = new Avalonia.Thickness(8, 0, 0, 0) };
        yes.Classes.Add("filled");
        // IsDefault binds Enter to Cancel, so a stray keypress does not confirm.
        var no = new Button { Content = Core.Lang.L("Anuluj", "Cancel"), IsDefault = true };
        no.Classes.Add("text");
        yes.Click += (_, _) => { ok = true; dlg.Close(); };
        no.Click += (_, _) => dlg.Close();
        dlg.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(24),
            Children =
            {
                new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Avalonia.Thickness(0,0,0,16) },
                new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Children = { no, yes } }
            }
        };
        // ShowDialog is modal to this window, and ok is read only after the dialog has closed.
        await dlg.ShowDialog(this);
        return ok;
    }
}
