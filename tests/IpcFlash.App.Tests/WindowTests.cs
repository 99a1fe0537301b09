using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using CPEdit.Core;
using IpcFlash.Core;
using IpcFlash.Core.Tests;

namespace IpcFlash.App.Tests;

/// <summary>The real MainWindow and MainViewModel: pages, the EEPROM editor's code-built fields, connect.</summary>
public class WindowTests
{
    /// <summary>
    /// English is set first because later asserts compare English texts such as "Not connected" and
    /// "cannot read: ".
    /// </summary>
    static (MainViewModel Vm, MainWindow W) Open()
    {
        Lang.Set("en");
        var vm = new MainViewModel { LogToFile = false };
        var w = new MainWindow { DataContext = vm };
        w.Show();
        Settle(w);
        return (vm, w);
    }

    /// <summary>
    /// Runs queued UI jobs, forces a layout pass, then runs jobs again, because layout and binding
    /// updates can post further work that the first pass would miss.
    /// </summary>
    static void Settle(MainWindow w)
    {
        Dispatcher.UIThread.RunJobs();
        w.UpdateLayout();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>A page's controls are shown when no logical ancestor is hidden.</summary>
    static bool Shown(Control c) => c.GetLogicalAncestors().OfType<Control>().All(a => a.IsVisible);

    [AvaloniaFact]
    public void Window_OpensOnFirmwareAndSwitchesPages()
    {
        // The window opens on the firmware page, where the hex grid is hidden; page "1" shows the
        // EEPROM editor and page "2" the log.
        var (vm, w) = Open();
        var hex = w.FindControl<ItemsControl>("HexGrid")!;
        var log = w.FindControl<TextBox>("LogLabel")!;
        Assert.False(Shown(hex));
        vm.SetPageCommand.Execute("1");
        Settle(w);
        Assert.True(Shown(hex));
        // One cell per byte: 128 × 16 = 2048 cells, the 0x800 bytes of an EEPROM image.
        Assert.Equal(128 * 16, hex.All<Border>().Count(b => b.Classes.Contains("cell")));
        vm.SetPageCommand.Execute("2");
        Settle(w);
        Assert.True(Shown(log));
        Assert.False(Shown(hex));
        Assert.StartsWith("IpcFlash", log.Text);
    }

    /// <summary>An image with a value for every field kind: flag, number, enum (radio and list), bits, curve, CCC list, hex.</summary>
    static string EepromFile()
    {
        // Bytes left unset stay 0xFF, which is why the hex field's last two bytes and the 0x157
        // field in the filter test read FF.
        var ee = new byte[EepromMap.Size];
        Array.Fill(ee, (byte)0xFF);
        ee[0x00A] = 0x14; ee[0x00B] = 0x12;
        ee[0x150] = 0x01; ee[0x0C0] = 10; ee[0x151] = 5; ee[0x16C] = 2; ee[0x134] = 0x18;
        ee[0x02A] = 0x07; ee[0x02B] = 0xD0;                     // curve point 2: x = 2000 → 20.00 km/h
        ee[0x37F] = 2; ee[0x380] = 3; ee[0x381] = 9;            // two CCC entries
        ee[0x5F6] = 0xA0; ee[0x5F7] = 0x02;
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, ee);
        return path;
    }

    /// <summary>The window on the EEPROM page with the image opened through the view model's file command.</summary>
    static async Task<(MainViewModel Vm, MainWindow W)> OpenEeprom()
    {
        var (vm, w) = Open();
        var path = EepromFile();
        // The file dialog is replaced by a delegate that returns the temp path, so the open
        // command needs no user input.
        vm.PickOpenAsync = (_, _) => Task.FromResult<string?>(path);
        await vm.OpenEepromFileCommand.ExecuteAsync(null);
        vm.SetPageCommand.Execute("1");
        return (vm, w);
    }

    /// <summary>
    /// Takes the first matching control anywhere in the window; if none matches, First throws and
    /// the test fails.
    /// </summary>
    static T Field<T>(MainWindow w, Func<T, bool> pick) where T : Control => w.All<T>().First(pick);
    static string Cell(MainWindow w, int addr) =>
        w.FindControl<ItemsControl>("HexGrid")!.All<TextBlock>().First(t => t.DataContext is HexCell c && c.Addr == addr).Text!;

    [AvaloniaFact]
    public async Task Eeprom_EveryFieldKindShowsTheImageAndWritesItsBytes()
    {
        var (vm, w) = await OpenEeprom();
        Settle(w);
        Assert.Equal(EepromView.GroupOrder.Length, vm.Ee.Groups.Count);
        // Every group is expanded so the fields inside are shown and laid out before they are
        // searched.
        foreach (var e in w.All<Expander>().ToList()) e.IsExpanded = true;
        Settle(w);
        var ee = vm.Ee;

        // The flag at 0x150 holds 0x01, so its "km" radio starts checked; checking the field's
        // other radio writes 0x00.
        var kmRadio = Field<RadioButton>(w, r => r.DataContext is FlagFieldVm f && f.Field.Addr == 0x150 && Equals(r.Content, "km"));
        Assert.True(kmRadio.IsChecked);
        Field<RadioButton>(w, r => r.DataContext is FlagFieldVm f && f.Field.Addr == 0x150 && r != kmRadio).IsChecked = true;
        Assert.Equal(0x00, ee.Cur[0x150]);

        var number = Field<NumericUpDown>(w, n => n.DataContext is NumberFieldVm f && f.Field.Addr == 0x0C0);
        Assert.Equal(10m, number.Value);
        number.Value = 200;
        Assert.Equal(200, ee.Cur[0x0C0]);

        // The enum at 0x151 shows as radios grouped by "ee151": option 5 starts checked, and
        // choosing 6 writes 6.
        Assert.True(Field<RadioButton>(w, r => r.DataContext is EnumOption { Value: 5, Group: "ee151" }).IsChecked);
        Field<RadioButton>(w, r => r.DataContext is EnumOption { Value: 6, Group: "ee151" }).IsChecked = true;
        Assert.Equal(6, ee.Cur[0x151]);

        // The enum at 0x16C shows as a list instead; picking option 0x13 writes that value.
        var combo = Field<ComboBox>(w, c => c.DataContext is EnumFieldVm f && f.Field.Addr == 0x16C);
        Assert.Equal(2, ((EnumOption)combo.SelectedItem!).Value);
        combo.SelectedItem = combo.Items.OfType<EnumOption>().First(o => o.Value == 0x13);
        Assert.Equal(0x13, ee.Cur[0x16C]);

        // 0x134 starts at 0x18, so bits 3 and 4 are set; clearing bit 3 (0x08) leaves 0x10.
        var bit3 = Field<CheckBox>(w, c => c.DataContext is BitVm { Bit: 3 } b && b.Readers.Contains("can_mm"));
        Assert.True(bit3.IsChecked);
        bit3.IsChecked = false;
        Assert.Equal(0x10, ee.Cur[0x134]);

        // Points[1] is the second curve point, stored big-endian at 0x02A; 25.5 is stored as 2550,
        // the same ×100 scale as 20.00 for 2000.
        var point2 = ee.Groups.SelectMany(g => g.Fields).OfType<CurveFieldVm>().First(c => c.Field.Addr == 0x026).Points[1];
        var x2 = Field<NumericUpDown>(w, n => n.DataContext == point2);
        Assert.Equal(20.00m, x2.Value);
        x2.Value = 25.5m;
        Assert.Equal(2550, ee.Be16(0x02A));

        // The count box is told apart by its maximum of 10, while entry boxes allow 255. Raising
        // the count from 2 to 3 adds a third entry with two boxes, hence the division by two.
        var count = Field<NumericUpDown>(w, n => n.DataContext is CccListFieldVm && n.Maximum == 10);
        Assert.Equal(2m, count.Value);
        count.Value = 3;
        Settle(w);
        Assert.Equal(3, ee.Cur[0x37F]);
        Assert.Equal(3, w.All<NumericUpDown>().Count(n => n.DataContext is CccEntry && n.Maximum == 255) / 2);
        // The first entry still shows 3, the byte at 0x380.
        Assert.Equal(3m, Field<NumericUpDown>(w, n => n.DataContext is CccEntry { Number: "1." }).Value);

        // The four bytes from 0x5F6 show as one hex string. The new text writes 0x5F8 = 0x00 and
        // 0x5F9 = 0x21.
        var hex = Field<TextBox>(w, t => t.DataContext is HexFieldVm f && f.Field.Addr == 0x5F6);
        Assert.Equal("A002FFFF", hex.Text);
        hex.Text = "A0020021";
        Assert.Equal(0x21, ee.Cur[0x5F9]);

        Settle(w);
        Assert.Equal("06", Cell(w, 0x151));
        // Ten bytes changed: one each at 0x150, 0x0C0, 0x151, 0x16C, 0x134 and 0x37F, two for the
        // curve point (0x07D0 to 0x09F6) and two at 0x5F8 and 0x5F9; the added CCC entry leaves
        // its bytes as they were.
        Assert.Equal(10, ee.ChangedBytes);

        ee.RevertCommand.Execute(null);
        Settle(w);
        Assert.Equal(0, ee.ChangedBytes);
        Assert.Equal(10m, number.Value);
        Assert.Equal("05", Cell(w, 0x151));
        Assert.True(kmRadio.IsChecked);
        Assert.Equal("A002FFFF", hex.Text);

        // Saving where no file can be made leaves the reason in the status line.
        vm.PickSaveAsync = _ => Task.FromResult<string?>(Path.Combine(Path.GetTempPath(), "no-such-folder", "ee.bin"));
        await vm.SaveEepromFileCommand.ExecuteAsync(null);
        Assert.Contains("no-such-folder", vm.Status);
    }

    [AvaloniaFact]
    public async Task Eeprom_FilterNarrowsTheGroupsAndAnAddressShowsItsBytes()
    {
        var (vm, w) = await OpenEeprom();
        // "tank" is meant to leave one group holding the single field at 0x157; the sleep and
        // settle come before that is checked.
        vm.Ee.Filter = "tank";
        Thread.Sleep(400);
        Settle(w);
        var field = Assert.Single(Assert.Single(vm.Ee.Groups).Fields);
        Assert.Equal(0x157, field.Field.Addr);
        // Each field has an address button. Its command selects that byte, so the selection line
        // names the address, label and current value FF, and the matching hex cell gains the "hl"
        // class.
        var address = Field<Button>(w, b => b.DataContext == field && Equals(b.Content, "0x157"));
        address.Command!.Execute(null);
        Settle(w);
        Assert.StartsWith("0x157  CCC: tank variant  = FF", vm.Ee.Selection);
        var cell = w.FindControl<ItemsControl>("HexGrid")!.All<Border>().First(b => b.DataContext is HexCell { Addr: 0x157 });
        Assert.Contains("hl", cell.Classes);
    }

    [AvaloniaFact]
    public async Task Connect_AgainstTheStandIn_FillsTheConnectionText()
    {
        using var s = new StandIn();
        var (vm, _) = Open();
        vm.SelectedPort = s.Port;
        // The connect command toggles: the first run connects and fills the adapter text, the
        // second disconnects.
        await vm.ConnectCommand.ExecuteAsync(null);
        Assert.True(vm.Connected, vm.Status);
        Assert.Contains("STN2120", vm.ConnectionText);
        Assert.True(vm.CanToggleSleep);
        await vm.ConnectCommand.ExecuteAsync(null);
        Assert.False(vm.Connected);
        Assert.Equal("Not connected", vm.ConnectionText);
    }

    [AvaloniaFact]
    public async Task WriteMain_DeltaWithAnUnreadableBase_SaysSoInTheStatus()
    {
        var (vm, _) = Open();
        var vbf = Path.GetTempFileName();
        File.WriteAllBytes(vbf, VbfFile.Build(VbfFile.DefaultHeader("TEST-EXE", "EXE"), [(0x5000u, new byte[Firmware.MainSize])], []));
        vm.SblPath = vbf;
        vm.MainPath = vbf;
        // Main and SBL are the same built file of Firmware.MainSize bytes at 0x5000. Delta mode
        // uses the baseline, and a path in a missing folder makes the status begin with "cannot
        // read: ".
        vm.BaselinePath = Path.Combine(Path.GetTempPath(), "no-such-folder", "base.bin");
        vm.DeltaMode = true;
        await vm.WriteMainCommand.ExecuteAsync(null);
        Assert.StartsWith("cannot read: ", vm.Status);
    }
}
