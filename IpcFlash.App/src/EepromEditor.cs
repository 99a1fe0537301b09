/*
 * Keeps a working copy and a baseline copy of an EEPROM image and shows them in an Avalonia UI.
 * The UI has a 16-column hex grid and a filtered, grouped list of typed field editors built from
 * EepromMap.ConfigFields. Load copies the image into both Orig and Cur. After that, every edit,
 * whether from a hex cell or a field editor, goes through EepromEditor.Set. Set writes Cur,
 * redraws that one cell, recounts the changed bytes and tells overlapping fields to refresh their
 * change marks. Field view models hold no bytes: they read Cur through the editor on every get,
 * Reload re-raises their bindings after Commit or Revert, and a byte counts as changed while it
 * differs from Orig.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IpcFlash.Core;

namespace IpcFlash.App;

/// <summary>Edytor EEPROM: heks + lista nazwanych pól.</summary>
public partial class EepromEditor : ObservableObject
{
    /// <summary>
    /// Becomes true after the first successful Load and never goes back to false here.
    /// </summary>
    [ObservableProperty] private bool _loaded;
    /// <summary>
    /// Number of addresses where Cur differs from Orig; Count recomputes it by a full scan.
    /// </summary>
    [ObservableProperty] private int _changedBytes;
    /// <summary>
    /// The field whose byte range the grid paints as highlighted; null until Highlight is first
    /// called.
    /// </summary>
    private EeFieldVm? _highlighted;
    private DispatcherTimer? _filterTimer;

    /// <summary>
    /// Cur is the edited image and Orig the baseline it is compared against; Load, Commit and
    /// Revert replace these arrays rather than writing into them.
    /// </summary>
    public byte[] Cur { get; private set; } = new byte[EepromMap.Size];
    public byte[] Orig { get; private set; } = new byte[EepromMap.Size];
    public ObservableCollection<HexRow> Rows { get; } = new();          // 128 wierszy × 16
    public ObservableCollection<FieldGroup> Groups { get; } = new();    // pola, pogrupowane

    [ObservableProperty] private string _source = "";
    [ObservableProperty] private string _layout = "";
    [ObservableProperty] private string _filter = "";
    [ObservableProperty] private string _selection = "";

    /// <summary>
    /// One cell per address, so Set and Highlight can notify a single address directly instead of
    /// searching Rows.
    /// </summary>
    private readonly HexCell[] _cells = new HexCell[EepromMap.Size];

    public EepromEditor()
    {
        // Cell index is r * 16 + c, so row 2, column 5 is address 0x025 in the row labelled "020";
        // this fills exactly 128 × 16 = 2048 cells of _cells.
        for (int r = 0; r < 128; r++)
        {
            var row = new HexRow($"{r * 16:X3}");
            for (int c = 0; c < 16; c++)
            {
                var cell = new HexCell(this, r * 16 + c);
                _cells[r * 16 + c] = cell;
                row.Cells.Add(cell);
            }
            Rows.Add(row);
        }
    }

    public void Load(byte[] data, string source)
    {
        // A wrong-sized image is refused before any state changes, so a failed Load leaves the
        // previous image, source and Loaded flag untouched.
        if (data.Length != EepromMap.Size)
            throw new InvalidDataException(Lang.L($"Obraz EEPROM musi mieć {EepromMap.Size} B, a ma {data.Length} B",
                                                  $"EEPROM image must be {EepromMap.Size} B, but it is {data.Length} B"));
        // Two separate clones, so edits to Cur leave Orig intact and the caller's array is never
        // written.
        Orig = (byte[])data.Clone();
        Cur = (byte[])data.Clone();
        Source = source;
        // Shows bytes 0x00A and 0x00B as hex, for example "14 12". Any other pair gets a warning
        // appended, because the field map describes that layout.
        Layout = $"{Cur[0x00A]:X2} {Cur[0x00B]:X2}" +
                 (Cur[0x00A] == 0x14 && Cur[0x00B] == 0x12 ? "" : Lang.L("  (mapa jest dla układu 14 12 – pola mogą się nie zgadzać!)", "  (the map is for layout 14 12 – fields may not match!)"));
        // Groups are rebuilt before Refresh so the new field view models read the newly loaded Cur
        // in their constructors.
        BuildGroups();
        Refresh();
        Loaded = true;
    }

    public void Commit()
    {
        // After this, Count returns 0 and every cell and field loses its change mark until the
        // next edit.
        Orig = (byte[])Cur.Clone();
        Refresh();
        RefreshFields();
    }

    [RelayCommand]
    private void Revert()
    {
        // Cur is replaced by a fresh copy, so later edits cannot reach Orig through a shared
        // array.
        Cur = (byte[])Orig.Clone();
        Refresh();
        RefreshFields();
    }

    private void BuildGroups()
    {
        // Throws away all field view models and creates new ones, so any per-field state is
        // rebuilt from the current bytes.
        Groups.Clear();
        // An empty or whitespace-only filter matches every field. Otherwise the text is searched,
        // ignoring case, in the name, localized group, note, "0x" address, bit meanings and value
        // labels.
        var q = Filter.Trim();
        foreach (var g in EepromMap.ConfigFields
                     .Where(f => q.Length == 0
                                 || f.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                                 || Lang.Map(f.Group).Contains(q, StringComparison.OrdinalIgnoreCase)
                                 || f.Note.Contains(q, StringComparison.OrdinalIgnoreCase)
                                 || $"0x{f.Addr:X3}".Contains(q, StringComparison.OrdinalIgnoreCase)
                                 || f.BitMeaning.Values.Any(m => m.Contains(q, StringComparison.OrdinalIgnoreCase))
                                 || f.ValueLabels.Values.Any(m => m.Contains(q, StringComparison.OrdinalIgnoreCase)))
                     .GroupBy(f => f.Group)
                     .OrderBy(g => { int i = Array.IndexOf(EepromView.GroupOrder, g.Key); return i < 0 ? int.MaxValue : i; }))
            Groups.Add(new FieldGroup(g.Key, g.Select(f => EeFieldVm.Create(this, f)).ToList(),
                       expanded: q.Length > 0));
    }

    /// <summary>
    /// Used after the whole of Cur or Orig changes: Reload refreshes each editor's value and
    /// NotifyChanged refreshes its change text.
    /// </summary>
    private void RefreshFields()
    {
        foreach (var g in Groups)
            foreach (var f in g.Fields)
            {
                f.Reload();
                f.NotifyChanged();
            }
    }

    // ---------------------------------------------------------------- dostęp do bajtów

    public byte Get(int a) => Cur[a];

    public void Set(int a, byte v)
    {
        // Writing an equal value returns early, so there is no notification and no rescan of the
        // image.
        if (Cur[a] == v) return;
        Cur[a] = v;
        _cells[a].Notify();
        // Count rescans the whole image on every real write, so a 16-byte hex paste costs up to 16
        // full scans.
        ChangedBytes = Count();
        // Only fields whose half-open range [Addr, End) covers the address are told; for example a
        // field at 0x100 with End 0x104 reacts to 0x100–0x103, not to 0x104.
        foreach (var g in Groups)
            foreach (var f in g.Fields)
                if (a >= f.Field.Addr && a < f.Field.End)
                    f.NotifyChanged();
    }

    /// <summary>
    /// Big-endian: v = 0x1234 writes 0x12 at a and 0x34 at a + 1, through two separate Set calls;
    /// the cast keeps only the low 16 bits.
    /// </summary>
    public void SetBe16(int a, int v) { Set(a, (byte)(v >> 8)); Set(a + 1, (byte)v); }
    public int Be16(int a) => (Cur[a] << 8) | Cur[a + 1];
    public bool IsChanged(int a) => Cur[a] != Orig[a];
    public bool IsHighlighted(int a) => _highlighted is { } f && a >= f.Field.Addr && a < f.Field.End;

    /// <summary>
    /// The previous range is notified after _highlighted moves, so its cells re-read Highlighted as
    /// false while the new range re-reads it as true.
    /// </summary>
    public void Highlight(EeFieldVm f)
    {
        var prev = _highlighted;
        _highlighted = f;
        if (prev != null)
            for (int a = prev.Field.Addr; a < prev.Field.End; a++) _cells[a].Notify();
        for (int a = f.Field.Addr; a < f.Field.End; a++) _cells[a].Notify();
        // Shows at most the first 16 bytes of the field and adds "…" when it is longer; the
        // field's note, if any, goes on a second line.
        Selection = $"{f.Address}  {f.Field.Name}  = {Hex.S(Cur.AsSpan(f.Field.Addr, Math.Min(f.Field.Len, 16)))}{(f.Field.Len > 16 ? "…" : "")}"
                    + (f.Field.Note.Length > 0 ? "\n" + f.Field.Note : "");
    }

    private int Count()
    {
        int n = 0;
        for (int i = 0; i < Cur.Length; i++) if (Cur[i] != Orig[i]) n++;
        return n;
    }

    private void Refresh()
    {
        foreach (var c in _cells) c.Notify();
        ChangedBytes = Count();
    }

    /// <summary>
    /// Debounce: every change restarts a 300 ms timer, so BuildGroups runs once after typing pauses
    /// rather than on each keystroke.
    /// </summary>
    partial void OnFilterChanged(string value)
    {
        // filtr ma kosztować mniej niż wpisanie znaku
        if (_filterTimer == null)
        {
            // Created on first use and reused afterwards; it runs on the UI thread, so BuildGroups
            // can touch the bound collections.
            _filterTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _filterTimer.Tick += (_, _) =>
            {
                // Stopping inside Tick makes the timer fire once per pause instead of every 300
                // ms.
                _filterTimer.Stop();
                BuildGroups();
            };
        }
        _filterTimer.Stop();
        _filterTimer.Start();
    }
}

// ===================================================================== siatka

public sealed class HexRow
{
    public HexRow(string address)
    {
        Address = address;
        Cells = [];
    }

    public string Address { get; }
    public ObservableCollection<HexCell> Cells { get; }
}

/// <summary>Komórka EEPROM: hex + jej nazwa z mapy + kolor zmiany.</summary>
public sealed class HexCell : ObservableObject
{
    private readonly EepromEditor _ed;

    public HexCell(EepromEditor ed, int addr) { _ed = ed; Addr = addr; }

    public int Addr { get; }
    /// <summary>
    /// The text is read from the editor on each get, so it stays correct only while Notify is
    /// raised after writes.
    /// </summary>
    public string Text => _ed.Get(Addr).ToString("X2");
    public bool Changed => _ed.IsChanged(Addr);
    public bool Highlighted => _ed.IsHighlighted(Addr);

    /// <summary>
    /// For example "0x025 = 0x1F (31)", followed by ", was 0x00" when the byte differs from the
    /// baseline.
    /// </summary>
    public string Tip =>
        $"0x{Addr:X3} = 0x{_ed.Get(Addr):X2} ({_ed.Get(Addr)})"
        + (_ed.IsChanged(Addr) ? Lang.L($", było 0x{_ed.Orig[Addr]:X2}", $", was 0x{_ed.Orig[Addr]:X2}") : "");

    /// <summary>
    /// Raises all four properties because a write, a highlight move, a commit and a revert can each
    /// change any of them.
    /// </summary>
    public void Notify()
    {
        OnPropertyChanged(nameof(Text));
        OnPropertyChanged(nameof(Changed));
        OnPropertyChanged(nameof(Highlighted));
        OnPropertyChanged(nameof(Tip));
    }
}

// ===================================================================== lista pól

public sealed class FieldGroup
{
    public FieldGroup(string key, List<EeFieldVm> fields, bool expanded)
    {
        Key = key;
        Fields = fields;
        // Opens when a filter is active; the two named groups are always open.
        Expanded = expanded || key is "Ustawienia" or "Konfiguracja CCC";
    }

    public string Key { get; }
    public string Name => Lang.Map(Key);
    public string Header => $"{Name} ({Fields.Count})";
    /// <summary>
    /// Empty when EepromView.GroupNotes has no entry for this key.
    /// </summary>
    public string Note => EepromView.GroupNotes.TryGetValue(Key, out var n) ? n : "";
    public List<EeFieldVm> Fields { get; }
    public bool Expanded { get; set; }
}

/// <summary>Jedno pole: edytor zależny od typu + komórki heks objęte polem.</summary>
public abstract partial class EeFieldVm : ObservableObject
{
    public abstract void Reload();

    protected EeFieldVm(EepromEditor ed, EeField f) { Field = f; Ed = ed; }

    public EeField Field { get; }
    protected EepromEditor Ed { get; }

    /// <summary>
    /// Single bytes show as "0x0A0"; a field at 0x100 with Len 4 shows as "0x100–103", using End −
    /// 1 as the last address.
    /// </summary>
    public string Address => $"0x{Field.Addr:X3}" + (Field.Len > 1 ? $"–{Field.End - 1:X3}" : "");
    public string Name => Field.Name;
    public string Note => Field.Note;
    public bool HasNote => Field.Note.Length > 0;

    public string ChangeText
    {
        get
        {
            bool changed = false;
            // Any differing byte in [Addr, End) marks the whole field as changed.
            for (int a = Field.Addr; a < Field.End; a++) changed |= Ed.IsChanged(a);
            if (!changed) return "";
            // Fields of one or two bytes show their original bytes; longer fields show only the
            // word "changed" to keep the line short.
            if (Field.Len <= 2) return Lang.L("zmienione (było " + Hex.S(Ed.Orig.AsSpan(Field.Addr, Field.Len)) + ")", "changed (was " + Hex.S(Ed.Orig.AsSpan(Field.Addr, Field.Len)) + ")");
            return Lang.L("zmienione", "changed");
        }
    }
    public bool IsChanged => ChangeText.Length > 0;
    public void NotifyChanged()
    {
        OnPropertyChanged(nameof(ChangeText));
        OnPropertyChanged(nameof(IsChanged));
    }

    [RelayCommand]
    private void Show() => Ed.Highlight(this);

    /// <summary>
    /// Picks the editor by Field.Type; "u8" and "u16" share NumberFieldVm and differ only in byte
    /// count.
    /// </summary>
    public static EeFieldVm Create(EepromEditor ed, EeField f) =>
        // nieznane typy → bezpieczne: edycja jako tekst heks, nie liczba
        f.Type switch
        {
            "u8"      => new NumberFieldVm(ed, f, 1),
            "u16"     => new NumberFieldVm(ed, f, 2),
            "enum"    => new EnumFieldVm(ed, f),
            "bits"    => new BitsFieldVm(ed, f),
            "curve"   => new CurveFieldVm(ed, f),
            "flag"    => new FlagFieldVm(ed, f),
            "ccclist" => new CccListFieldVm(ed, f),
            _         => new HexFieldVm(ed, f),
        };
}

public sealed partial class NumberFieldVm : EeFieldVm
{
    private readonly int _size;
    private bool _loading;
    /// <summary>
    /// Nullable because the number box can be empty; a null value is never written back.
    /// </summary>
    [ObservableProperty] private decimal? _value;

    public NumberFieldVm(EepromEditor ed, EeField f, int size) : base(ed, f)
    {
        _size = size;
        // Reads the current bytes once when the field is built; later outside writes reach this
        // editor only through Reload.
        Reload();
    }

    /// <summary>
    /// Upper limit for the number box and for clamping: 255 for one byte, 65535 for two.
    /// </summary>
    public decimal Max => _size == 1 ? 0xFF : 0xFFFF;
    public string Unit => Field.Unit;
    public string HexValue => Value is { } v
        ? $"0x{(int)v:X}" + (Field.ValueHint is { } h ? "   " + h((int)v) : "")
        : "";

    public override void Reload()
    {
        // _loading stops OnValueChanged from writing the value it just read back into the editor.
        _loading = true;
        Value = _size == 1 ? Ed.Get(Field.Addr) : Ed.Be16(Field.Addr);
        _loading = false;
    }

    partial void OnValueChanged(decimal? value)
    {
        OnPropertyChanged(nameof(HexValue));
        if (_loading || value is not { } v) return;
        // Out-of-range input is clamped, then the decimal is truncated by the int cast: 300 on a
        // u8 stores 0xFF, and 12.7 stores 12.
        var b = (int)Math.Clamp(v, 0, Max);
        if (_size == 1) Ed.Set(Field.Addr, (byte)b);
        else Ed.SetBe16(Field.Addr, b);
    }
}

/// <summary>Lista wartości. Mało wyborów — kropki, reszta rozwijana.</summary>
public sealed partial class EnumFieldVm : EeFieldVm
{
    /// <summary>
    /// Bound to the combo box; setting it through the UI calls Select via OnSelectedChanged.
    /// </summary>
    [ObservableProperty] private EnumOption? _selected;
    private bool _loading;

    /// <summary>
    /// Radio buttons are grouped by this name, which is derived from the address so that fields at
    /// different addresses never share a group.
    /// </summary>
    public string Group => $"ee{Field.Addr:X3}";   // unikalna grupa radio-buttonów

    public ObservableCollection<EnumOption> Options { get; } = new();

    public EnumFieldVm(EepromEditor ed, EeField f) : base(ed, f) => Reload();

    public int Current => Ed.Get(Field.Addr);

    public override void Reload()
    {
        _loading = true;
        byte cur = Ed.Get(Field.Addr);
        byte orig = Ed.Orig[Field.Addr];
        Options.Clear();
        // The list is Allowed plus the current and original bytes, without duplicates and in
        // ascending order, so the present value is always selectable even when unsupported. For
        // example, Allowed {0, 1} with current 5 gives 0x00, 0x01, 0x05, and 0x05 is flagged.
        foreach (var v in Field.Allowed.Append((int)cur).Append(orig).Distinct().Order())
        {
            string label = $"0x{v:X2}";
            if (Field.ValueLabels.TryGetValue(v, out var lab)) label += " – " + lab;
            if (!Field.Allowed.Contains(v)) label += Lang.L("  (licznik tego nie przyjmuje)", "  (the cluster does not accept this)");
            Options.Add(new EnumOption(this, v, label));
        }
        // First cannot fail, because the current byte was appended to the list above.
        Selected = Options.First(x => x.Value == cur);
        // The option count can change on each Reload, so the choice between radio buttons and
        // combo box is raised again.
        OnPropertyChanged(nameof(UseRadio));
        OnPropertyChanged(nameof(UseCombo));
        foreach (var o in Options) o.Notify();
        _loading = false;
    }

    // więcej niż 3 wartości w wierszu kropek wygląda jak bałagan — tam jest combo
    public bool UseRadio => Options.Count <= 3;
    public bool UseCombo => !UseRadio;

    public void Select(int value)
    {
        // Ignores calls while loading and when the value is already stored, which ends the loop
        // Select → Selected → OnSelectedChanged → Select.
        if (_loading || value == Current) return;
        // The byte is written first, so Current already returns the new value when the radio
        // buttons re-read IsChecked.
        Ed.Set(Field.Addr, (byte)value);
        _loading = true;
        Selected = Options.FirstOrDefault(x => x.Value == value);
        foreach (var o in Options) o.Notify();
        _loading = false;
    }

    partial void OnSelectedChanged(EnumOption? value)
    {
        if (value != null) Select(value.Value);
    }
}

public sealed class EnumOption : ObservableObject
{
    private readonly EnumFieldVm _owner;

    public EnumOption(EnumFieldVm owner, int value, string label) { _owner = owner; Value = value; Label = label; }

    public int Value { get; }
    public string Label { get; }
    public string Group => _owner.Group;

    /// <summary>
    /// Read from the stored byte instead of being kept, so only the option that matches the byte
    /// shows as checked.
    /// </summary>
    public bool IsChecked
    {
        get => _owner.Current == Value;
        // Only a true value acts, because a radio button being unchecked as another is checked
        // must not write anything.
        set { if (value) _owner.Select(Value); }
    }

    public void Notify() => OnPropertyChanged(nameof(IsChecked));
    /// <summary>
    /// The combo box shows options through ToString, so it displays the same label as the radio
    /// button.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>Pole jednobitowe z własną parą etykiet.</summary>
public sealed class FlagFieldVm : EeFieldVm
{
    public FlagFieldVm(EepromEditor ed, EeField f) : base(ed, f) { }

    public string Group => $"ee{Field.Addr:X3}";
    public string OnLabel => Field.OnLabel;
    public string OffLabel => Field.OffLabel;
    /// <summary>
    /// For example, FlagBit 3 gives mask 0x08.
    /// </summary>
    private int Mask => 1 << Field.FlagBit;

    /// <summary>
    /// As with radio buttons, only setting true writes; IsOn and IsOff are two views of one bit.
    /// </summary>
    public bool IsOn { get => (Ed.Get(Field.Addr) & Mask) != 0; set { if (value) Set(true); } }
    public bool IsOff { get => (Ed.Get(Field.Addr) & Mask) == 0; set { if (value) Set(false); } }
    public string BitText => Lang.L($"bit {Field.FlagBit} bajtu 0x{Field.Addr:X3} = 0x{Ed.Get(Field.Addr):X2}", $"bit {Field.FlagBit} of byte 0x{Field.Addr:X3} = 0x{Ed.Get(Field.Addr):X2}");

    private void Set(bool on)
    {
        var b = Ed.Get(Field.Addr);
        // Changes only the flag bit: byte 0x05 with bit 1 set becomes 0x07, and clearing bit 0 of
        // 0x05 gives 0x04.
        Ed.Set(Field.Addr, (byte)(on ? b | Mask : b & ~Mask));
        // Reload is needed here because Set only refreshes the change marks, not IsOn, IsOff or
        // BitText.
        Reload();
    }

    public override void Reload()
    {
        OnPropertyChanged(nameof(IsOn));
        OnPropertyChanged(nameof(IsOff));
        OnPropertyChanged(nameof(BitText));
    }
}

/// <summary>As-Built byte: only the bits the firmware reads, each with its meaning or readers.</summary>
public sealed class BitsFieldVm : EeFieldVm
{
    public BitsFieldVm(EepromEditor ed, EeField f) : base(ed, f)
        => ActiveFlags = f.Bits.Keys.Order().Select(b => new BitVm(this, b)).ToList();

    public List<BitVm> ActiveFlags { get; }
    public byte Value => Ed.Get(Field.Addr);
    /// <summary>
    /// Eight binary digits, most significant first, with a space after the high nibble: 0x2C shows
    /// as "0010 1100".
    /// </summary>
    public string Bits => Convert.ToString(Value, 2).PadLeft(8, '0').Insert(4, " ");
    public string HexByte => $"0x{Value:X2}";

    public void SetBit(int bit, bool on)
    {
        // Shift binds tighter than | and &, so this is Value | (1 << bit) or Value & ~(1 << bit);
        // the other bits are kept.
        Ed.Set(Field.Addr, (byte)(on ? Value | 1 << bit : Value & ~(1 << bit)));
        Reload();
    }

    public override void Reload()
    {
        OnPropertyChanged(nameof(Bits));
        OnPropertyChanged(nameof(HexByte));
        foreach (var b in ActiveFlags) b.Notify();
    }
}

public sealed class BitVm : ObservableObject
{
    private readonly BitsFieldVm _owner;

    public BitVm(BitsFieldVm owner, int bit) { _owner = owner; Bit = bit; }

    public int Bit { get; }
    public string Readers => _owner.Field.Bits[Bit];
    /// <summary>
    /// Uses the meaning from Field.BitMeaning when there is one, and otherwise lists the readers
    /// from Field.Bits.
    /// </summary>
    public string Label => $"bit {Bit}: " + (_owner.Field.BitMeaning.TryGetValue(Bit, out var m) ? m : Lang.L("czyta ", "read by ") + Readers);
    /// <summary>
    /// Shift binds tighter than &amp;, so bit 2 of 0x2C reads (0x2C &gt;&gt; 2) &amp; 1 = 1.
    /// </summary>
    public bool IsSet { get => (_owner.Value >> Bit & 1) != 0; set => _owner.SetBit(Bit, value); }
    public void Notify() => OnPropertyChanged(nameof(IsSet));
}

/// <summary>Curve of big-endian (x, y) words; x 0xFFFF ends it.</summary>
public sealed class CurveFieldVm : EeFieldVm
{
    public CurveFieldVm(EepromEditor ed, EeField f) : base(ed, f)
        => Points = Enumerable.Range(0, f.Len / 4).Select(i => new CurvePointVm(this, i)).ToList();

    public List<CurvePointVm> Points { get; }
    public string XHeader => "x" + (Field.XUnit.Length > 0 ? $" ({Field.XUnit})" : "");
    public string YHeader => "y" + (Field.YUnit.Length > 0 ? $" ({Field.YUnit})" : "");
    /// <summary>
    /// Gives the points access to the protected Ed of their curve.
    /// </summary>
    internal EepromEditor Editor => Ed;

    public override void Reload()
    {
        foreach (var p in Points) p.Notify();
    }
}

/// <summary>One support point of a curve: raw words shown through the field's XScale / YScale.</summary>
public sealed class CurvePointVm : ObservableObject
{
    private readonly CurveFieldVm _curve;
    private readonly int _addr;

    /// <summary>
    /// Point i starts 4·i bytes after the field's address; its x word is at _addr and its y word at
    /// _addr + 2.
    /// </summary>
    public CurvePointVm(CurveFieldVm curve, int index) { _curve = curve; _addr = curve.Field.Addr + 4 * index; Label = Lang.L($"punkt {index + 1}", $"point {index + 1}"); }

    public string Label { get; }
    private decimal XScale => _curve.Field.XScale;
    private decimal YScale => _curve.Field.YScale;
    /// <summary>
    /// The shown value is the raw word times the scale: raw 123 with XScale 0.1 shows as 12.3.
    /// </summary>
    public decimal? InputValue { get => _curve.Editor.Be16(_addr) * XScale; set => Write(_addr, value, XScale); }
    public decimal? OutputValue { get => _curve.Editor.Be16(_addr + 2) * YScale; set => Write(_addr + 2, value, YScale); }
    /// <summary>
    /// Limits and steps follow the scale, so the box only offers values that map onto a whole raw
    /// word.
    /// </summary>
    public decimal InputMaximum => 0xFFFF * XScale;
    public decimal OutputMaximum => 0xFFFF * YScale;
    public string InputFormat => Format(XScale);
    public string OutputFormat => Format(YScale);
    public decimal InputIncrement => XScale;
    public decimal OutputIncrement => YScale;

    /// <summary>
    /// Shows as many decimals as the scale's own digits: 0.01 gives "0.00", and any scale of 1 or
    /// more gives "0".
    /// </summary>
    private static string Format(decimal scale) => scale < 1 ? "0." + new string('0', scale.Scale) : "0";

    private void Write(int addr, decimal? value, decimal scale)
    {
        // Divides by the scale, rounds (decimal Math.Round rounds halves to even) and clamps to a
        // word. With scale 0.1, 12.34 stores 123 and 12.35 stores 124; an empty box writes
        // nothing.
        if (value is { } v) _curve.Editor.SetBe16(addr, (int)Math.Clamp(Math.Round(v / scale), 0, 0xFFFF));
    }

    public void Notify()
    {
        OnPropertyChanged(nameof(InputValue));
        OnPropertyChanged(nameof(OutputValue));
    }
}

/// <summary>List of invalid CCC parameters: a count, then (id, value) pairs.</summary>
public sealed class CccListFieldVm : EeFieldVm
{
    public CccListFieldVm(EepromEditor ed, EeField f) : base(ed, f) => Reload();

    /// <summary>
    /// Byte 0 is the count and each entry takes 2 bytes, so Len 21 holds 10 entries; an odd spare
    /// byte is ignored.
    /// </summary>
    private int Capacity => (Field.Len - 1) / 2;
    public ObservableCollection<CccEntry> CccEntries { get; } = new();

    /// <summary>Shown at most as the list's capacity, so a blank byte (0xFF) is not rewritten by the box's limit.</summary>
    public decimal? CccCount
    {
        get => Math.Min(Ed.Get(Field.Addr), Capacity);
        set
        {
            if (value is not { } v) return;
            // The count is clamped to 0..Capacity and truncated, then Reload resizes the entry
            // list to match.
            Ed.Set(Field.Addr, (byte)Math.Clamp(v, 0, Capacity));
            Reload();
        }
    }

    public override void Reload()
    {
        // Trims or extends the list to the clamped count. Entries that are kept are notified
        // instead of rebuilt, so their bindings stay in place.
        int n = Math.Min(Ed.Get(Field.Addr), Capacity);
        while (CccEntries.Count > n) CccEntries.RemoveAt(CccEntries.Count - 1);
        while (CccEntries.Count < n) CccEntries.Add(new CccEntry(Ed, Field.Addr + 1 + 2 * CccEntries.Count, CccEntries.Count));
        foreach (var e in CccEntries) e.Notify();
        OnPropertyChanged(nameof(CccCount));
    }
}

public sealed class CccEntry : ObservableObject
{
    private readonly EepromEditor _ed;
    private readonly int _addr;

    public CccEntry(EepromEditor ed, int addr, int index) { _ed = ed; _addr = addr; Number = $"{index + 1}."; }

    public string Number { get; }
    /// <summary>
    /// The id byte is at _addr and the value byte at _addr + 1; Parameter is raised because it is
    /// derived from the id.
    /// </summary>
    public decimal? Id { get => _ed.Get(_addr); set { if (value is { } v) _ed.Set(_addr, (byte)v); OnPropertyChanged(nameof(Parameter)); } }
    public decimal? Value { get => _ed.Get(_addr + 1); set { if (value is { } v) _ed.Set(_addr + 1, (byte)v); } }
    /// <summary>id = CCC offset + 1; 0 is an empty entry.</summary>
    public string Parameter => _ed.Get(_addr) == 0 ? "" : Lang.L($"CCC, offset {_ed.Get(_addr) - 1}", $"CCC offset {_ed.Get(_addr) - 1}");

    public void Notify()
    {
        OnPropertyChanged(nameof(Id));
        OnPropertyChanged(nameof(Value));
        OnPropertyChanged(nameof(Parameter));
    }
}

/// <summary>Any other field: its bytes as hex text; text of another length or not hex is refused.</summary>
public sealed class HexFieldVm : EeFieldVm
{
    public HexFieldVm(EepromEditor ed, EeField f) : base(ed, f) { }

    public string HexText
    {
        // Shows exactly Len bytes of Cur as upper-case hex, with no separators.
        get => Convert.ToHexString(Ed.Cur, Field.Addr, Field.Len);
        set
        {
            var b = Hex.B(value);
            // The field's bytes are written only after the whole text has parsed to exactly Len
            // bytes; otherwise nothing is written.
            if (b.Length != Field.Len)
                throw new FormatException(Lang.L($"oczekiwano {Field.Len} B", $"{Field.Len} B expected"));
            // Byte by byte through Set, so unchanged bytes are skipped and each changed byte
            // updates its cell and the change count.
            for (int i = 0; i < b.Length; i++) Ed.Set(Field.Addr + i, b[i]);
        }
    }

    public override void Reload() => OnPropertyChanged(nameof(HexText));
}
