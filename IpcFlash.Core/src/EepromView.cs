/*
 * Turns raw EEPROM fields into what the configuration editor shows and never changes a field's
 * address or length. Apply is called once per field by EepromMap.ConfigFields. A few addresses get
 * fixed names, units and scales. Enum fields get cleaned-up names and value labels from CccLabels,
 * bits fields get reader lists resolved by Readers and bit meanings from BitDocs, and the rest get
 * a capitalised, translated name. Text from the Notes table is merged with the JSON note by the
 * local NoteText helper.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace IpcFlash.Core;

/// <summary>
/// Presentation layer for the configuration fields: names, descriptions and value lists.
/// No effect on what IpcFlash reads/writes.
/// </summary>
public static partial class EepromView
{
    // prefix of notes for bytes that are read as a whole
    const string WholeByte = "cały bajt czytają: ";

    // " (…)" fragments in CCC names repeat the list that is shown separately
    [GeneratedRegex(@"\s*\([^)]*\)")] private static partial Regex Parens();

    /// <summary>Addresses hidden from the editor.</summary>
    public static readonly HashSet<int> Hidden = [342, 359, 362, 1624];

    /// <summary>
    /// Keys are the untranslated group names from the JSON "group" property and
    /// EepromMap.ConfigGroups, so a lookup by a field's Group succeeds only on an exact string
    /// match; only the values are localised.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> GroupNotes = new Dictionary<string, string>
    {
        ["Ustawienia"] = Lang.L("Ustawienia lokalne licznika (nie przychodzą z CAN).", "Local cluster settings (not received over CAN)."),
        ["Konfiguracja CCC"] = Lang.L("Kopia konfiguracji pojazdu z BCM (ramka MS 0x400, docs/09). Gdy BCM jest podłączony, licznik sam nadpisuje te bajty wartościami z CAN. Nazwy wartości – z docs (mk4-wiki i kod licznika); kody bez opisu są pokazane jako sama liczba.", "Copy of the vehicle configuration from the BCM (frame MS 0x400, docs/09). When the BCM is connected, the cluster overwrites these bytes with the values from CAN. Value names from docs (mk4-wiki and the cluster code); codes without a description are shown as a plain number."),
        ["Konfiguracja bitowa (As-Built)"] = Lang.L("DID EE02–EE0B (docs/09). Pokazane są tylko bity, które firmware czyta. Opis tam, gdzie docs go potwierdzają; przy pozostałych – funkcja, która czyta bit.", "DID EE02–EE0B (docs/09). Only the bits the firmware reads are shown. A description where docs confirm it; for the others – the function that reads the bit."),
        ["Wskazówki"] = Lang.L("Krzywe i parametry wskazówek (docs/06, docs/07).", "Gauge pointer curves and parameters (docs/06, docs/07)."),
        ["Wyświetlacz"] = Lang.L("Krzywe cyfrowego wskazania prędkości (docs/07).", "Digital speed readout curves (docs/07)."),
    };

    /// <summary>
    /// Holds the same five group names as EepromMap.ConfigGroups, in a different order with
    /// "Ustawienia" first.
    /// </summary>
    public static readonly string[] GroupOrder = ["Ustawienia", "Konfiguracja CCC", "Konfiguracja bitowa (As-Built)", "Wskazówki", "Wyświetlacz"];

    /// <summary>Known meanings of As-Built bits, by (byte address, bit).</summary>
    private static readonly Dictionary<(int, int), string> BitDocs = new()
    {
        [(0x120, 5)] = Lang.L("alternatywne krzywe wskaźnika paliwa", "alternative fuel gauge curves"),
        [(0x120, 6)] = Lang.L("korekta prędkościomierza ×(EE 0x379)/255, gdy CCC 113 = 2", "speedometer correction ×(EE 0x379)/255 when CCC 113 = 2"),
        [(0x120, 7)] = Lang.L("alternatywne krzywe wskaźnika paliwa", "alternative fuel gauge curves"),
        [(0x125, 0)] = Lang.L("gong 03", "chime 03"),
        [(0x125, 1)] = Lang.L("gong 04", "chime 04"),
        [(0x125, 6)] = Lang.L("gong kierunkowskazów (tyk/tak 0B/0C, sygnał MS 0x06B)", "turn signal chime (tick/tock 0B/0C, signal MS 0x06B)"),
        [(0x129, 5)] = Lang.L("ACC: stan 7", "ACC: state 7"),
        [(0x12B, 2)] = Lang.L("komunikat 125 „oczyszczanie filtra cząstek – zakończone” (MS 0x220)", "message 125 “particulate filter cleaning – finished” (MS 0x220)"),
        [(0x12C, 0)] = Lang.L("komunikat 61 (MS 0x220 B1 bit 5)", "message 61 (MS 0x220 B1 bit 5)"),
        [(0x12C, 4)] = Lang.L("komunikat 60 (MS 0x220 B1 bit 3)", "message 60 (MS 0x220 B1 bit 3)"),
        [(0x133, 0)] = Lang.L("gong 02", "chime 02"),
        [(0x134, 3)] = Lang.L("obecność MM-CAN – bez tego bitu kanał MM jest usypiany", "MM-CAN present – without this bit the MM channel is put to sleep"),
        [(0x134, 4)] = Lang.L("gong komunikatów poziomu 1 (1A, razem z menu Chimes → General warn.)", "level 1 message chime (1A, together with the menu Chimes → General warn.)"),
        [(0x134, 5)] = Lang.L("gong 0A", "chime 0A"),
        [(0x134, 6)] = Lang.L("gong 0F", "chime 0F"),
        [(0x135, 2)] = Lang.L("gong komunikatów poziomu 2 (19)", "level 2 message chime (19)"),
        [(0x136, 7)] = Lang.L("jasność kontrolek LED – wartość domyślna przy braku sygnału", "LED warning lamp brightness – default value when the signal is missing"),
        [(0x137, 5)] = Lang.L("pozycja Radio w menu audio", "Radio item in the audio menu"),
        [(0x137, 6)] = Lang.L("telefon w menu audio (MM 0x4D4)", "phone in the audio menu (MM 0x4D4)"),
        [(0x139, 6)] = Lang.L("komunikat 124 „oczyszczanie filtra cząstek – w toku” (MS 0x220)", "message 124 “particulate filter cleaning – in progress” (MS 0x220)"),
        [(0x13B, 5)] = Lang.L("ACC: ostrzeżenie (stan 1)", "ACC: warning (state 1)"),
        [(0x13B, 6)] = Lang.L("ACC: stan 2 (MS 0x040 B2 bit 3)", "ACC: state 2 (MS 0x040 B2 bit 3)"),
    };

    /// <summary>
    /// Maps firmware code addresses to function names for Readers; an address missing here is
    /// printed as "0x" plus five hex digits instead.
    /// </summary>
    private static readonly Dictionary<int, string> ReaderNames = new()
    {
        [0x17F9A] = "status_icons_collect",
        [0x28914] = "can_mm_enable_by_cfg",
        [0x3CF0C] = "engine_warning_flags",
        [0x3D210] = "cruise_set_speed_calc",
        [0x3D3B0] = "door_warning_flags",
        [0x54742] = "get_time",
        [0x55CBC] = "trip_calc_avg_consumption",
        [0x5680C] = "trip_calc_range",
        [0x56896] = "trip_update_avg_consumption",
        [0x58774] = "chime_msg",
        [0x67C74] = "acc_set_speed_calc",
        [0x67D40] = "acc_gap_calc",
        [0x67E36] = "acc_new_target",
        [0x68070] = "acc_state_select",
        [0x682CE] = "acc_state_inputs",
        [0x68438] = "acc_enable",
        [0x6AB54] = "dpf_ss_status_task",
    };

    /// <summary>
    /// Per EEPROM address, value code → label for enum fields; codes absent from the inner map get
    /// no label, and at 0x15C both 3 and 6 read "ACC".
    /// </summary>
    private static readonly Dictionary<int, Dictionary<int, string>> CccLabels = new()
    {
        [0x151] = new() { [5] = "Galaxy", [6] = "Mondeo" },
        [0x153] = new() { [1] = Lang.L("benzyna", "petrol"), [2] = "diesel", [4] = "flex fuel" },
        [0x154] = new() { [1] = Lang.L("po lewej", "left"), [2] = Lang.L("po prawej", "right") },
        [0x15C] = new() { [2] = Lang.L("zwykły tempomat", "standard cruise control"), [3] = "ACC", [6] = "ACC" },
        [0x16E] = new() { [1] = Lang.L("bez skalowania", "no scaling"), [2] = Lang.L("skalowany współczynnikiem EE 0x379", "scaled by the factor in EE 0x379") },
        [0x173] = new() { [1] = Lang.L("temperatura z MS 0x220", "temperature from MS 0x220"), [2] = Lang.L("druga ścieżka (0x40007464)", "second path (0x40007464)") },
    };

    /// <summary>
    /// Extra note text per EEPROM address, merged by NoteText in Apply: for enum fields with a JSON
    /// note it is followed by that note, otherwise it replaces it.
    /// </summary>
    private static readonly Dictionary<int, string> Notes = new()
    {
        [0x152] = Lang.L("Wybiera krzywą wskaźnika temperatury (cfg_get_engine_code).", "Selects the temperature gauge curve (cfg_get_engine_code)."),
        [0x157] = Lang.L("Wariant 1 / 6 wybiera krzywe wskaźnika paliwa (cfg_get_tank_variant).", "Variant 1 / 6 selects the fuel gauge curves (cfg_get_tank_variant)."),
        [0x15C] = Lang.L("3 lub 6 = ACC (moduł ACC licznika), 2 = zwykły tempomat (docs/22).", "3 or 6 = ACC (the cluster's ACC module), 2 = standard cruise control (docs/22)."),
        [0x16C] = Lang.L("1 = brak radia → MM-CAN usypiany; 2…0x13 = MM-CAN aktywny (cfg_get_ice, can_mm_enable_by_cfg).", "1 = no radio → MM-CAN put to sleep; 2…0x13 = MM-CAN active (cfg_get_ice, can_mm_enable_by_cfg)."),
        [0x16E] = Lang.L("2 → prędkościomierz skalowany współczynnikiem EE 0x379 (cfg_speedo_scaled).", "2 → speedometer scaled by the factor in EE 0x379 (cfg_speedo_scaled)."),
        [0x379] = Lang.L("Działa, gdy CCC 113 = 2 i bit 6 bajtu 0x120 jest ustawiony.", "Active when CCC 113 = 2 and bit 6 of byte 0x120 is set."),
        [0x173] = Lang.L("2 i EE 0x14F bit 0 → temperatura zewnętrzna z 0x40007464 zamiast z MS 0x220 (0x33EA0, 0x74256, 0x31AD0).", "2 and EE 0x14F bit 0 → outside temperature from 0x40007464 instead of MS 0x220 (0x33EA0, 0x74256, 0x31AD0)."),
        [0x0C0] = Lang.L("Czyta gauges_update.", "Read by gauges_update."),
        [0x0C3] = Lang.L("Czyta gauges_update.", "Read by gauges_update."),
        [0x10E] = Lang.L("Czyta gdrv_init_full.", "Read by gdrv_init_full."),
        [0x37A] = Lang.L("Zakres obrotów uśrednianych przez obrotomierz (tacho_task).", "RPM range averaged by the tachometer (tacho_task)."),
        [0x37C] = Lang.L("Zakres obrotów uśrednianych przez obrotomierz (tacho_task).", "RPM range averaged by the tachometer (tacho_task)."),
        [0x5F6] = Lang.L("Słowa konfiguracji 0xA002 / 0xA021 wysyłane do obu układów drivera wskazówek (docs/18).", "Configuration words 0xA002 / 0xA021 sent to both gauge driver chips (docs/18)."),
    };

    /// <summary>
    /// Returns a copy made with a with-expression, leaving f itself unchanged. The address switch
    /// is checked first and returns at once, so those fields skip the type-based handling below
    /// whatever their Type is.
    /// </summary>
    public static EeField Apply(EeField f)
    {
        // Only this translated copy is shown; the raw f.Note is still used below for the emptiness
        // checks and the WholeByte prefix test.
        string note = Lang.Map(f.Note);
        // With a Notes entry, an enum field with a JSON note gets "entry Note." and any other
        // field gets the entry alone. Without one, the translated note is capitalised and its
        // trailing periods are replaced by one, e.g. "read by x.." → "Read by x."; an empty note
        // stays empty.
        string NoteText() => Notes.TryGetValue(f.Addr, out var e)
            ? (f.Type == "enum" && f.Note.Length > 0 ? e + " " + Cap(note) + "." : e)
            : (f.Note.Length > 0 ? Cap(note).TrimEnd('.') + "." : "");
        switch (f.Addr)
        {
            // Byte 0x150 is shown as a single flag on bit 0 with its own labels, whatever type the
            // JSON gives it.
            case 0x150:
                return f with
                {
                    Type = "flag",
                    Name = Lang.L("Jednostki komputera pokładowego (menu „Measure unit”)", "Trip computer units (menu “Measure unit”)"),
                    FlagBit = 0,
                    OnLabel = "km",
                    OffLabel = Lang.L("mile (zasięg w milach, spalanie w mpg)", "miles (range in miles, consumption in mpg)"),
                    Note = Lang.L("EEPROM 0x150 bit 0 (RAM 0x40000174). Dotyczy zasięgu, spalania, trip i prędkości zadanej ACC; nie zmienia tarczy prędkościomierza (0x097).", "EEPROM 0x150 bit 0 (RAM 0x40000174). Applies to range, consumption, trip and the ACC set speed; does not change the speedometer dial (0x097)."),
                };
            // XScale 0.01 shows a stored x value of 10000 as 100.00 km/h.
            case 0x026:
                return f with { Name = Lang.L("Krzywa prędkościomierza", "Speedometer curve"), XScale = 0.01m, XUnit = "km/h",
                    YUnit = Lang.L("kroki silnika", "stepper steps"), Note = Lang.L("≈12 kroków na stopień.", "≈12 steps per degree.") };
            case 0x04C:
                return f with { Name = Lang.L("Krzywa obrotomierza", "Tachometer curve"), XUnit = Lang.L("obr/min", "rpm"),
                    YUnit = Lang.L("kroki silnika", "stepper steps"), Note = "" };
            // Both axes are scaled by 0.01, so the default point named in the note corresponds to
            // raw values 10000 → 10455.
            case 0x56A:
                return f with { Name = Lang.L("Krzywa cyfrowej prędkości km/h", "Digital speed curve km/h"), XScale = 0.01m, XUnit = "km/h",
                    YScale = 0.01m, YUnit = Lang.L("km/h wyświetlane", "km/h displayed"), Note = Lang.L("Domyślnie 100,00 → 104,55.", "Default 100.00 → 104.55.") };
            // Same scaling as 0x56A; the x axis stays in km/h while y is the displayed mph value.
            case 0x58E:
                return f with { Name = Lang.L("Krzywa cyfrowej prędkości mph", "Digital speed curve mph"), XScale = 0.01m, XUnit = "km/h",
                    YScale = 0.01m, YUnit = Lang.L("mph wyświetlane", "mph displayed"), Note = "" };
            // ValueHint shows the stored byte as the factor v/255 with three decimals in
            // Lang.Culture, e.g. 255 → "× 1.000" and 128 → "× 0.502".
            case 0x379:
                return f with { Name = Lang.L("Współczynnik skalowania prędkościomierza", "Speedometer scaling factor"), Note = NoteText(), ValueHint = v => "× " + (v / 255.0).ToString("0.000", Lang.Culture) };
            // Both RPM bounds keep their JSON name, only translated and capitalised, and gain an
            // rpm unit.
            case 0x37A: case 0x37C:
                return f with { Name = Cap(Lang.Map(f.Name)), Unit = Lang.L("obr/min", "rpm"), Note = NoteText() };
            // Type becomes "ccclist" whatever the JSON says, and the name and note are replaced.
            case 0x37F:
                return f with { Type = "ccclist", Name = Lang.L("Lista niepoprawnych parametrów CCC", "List of invalid CCC parameters"),
                    Note = Lang.L("Wpisuje ją licznik (ccc_param_invalid), gdy BCM długo nadaje wartość spoza listy: liczba wpisów + do 10 par (id, wartość), id = offset CCC + 1.", "Written by the cluster (ccc_param_invalid) when the BCM keeps sending a value outside the list: number of entries + up to 10 pairs (id, value), id = CCC offset + 1.") };
        }
        // Reached only by addresses not handled in the switch above.
        if (f.Type == "enum")
        {
            // Other names are cleaned before translation: Parens removes each " (…)" group with
            // its leading spaces, e.g. "Name (1/2)" → "Name", then CapAfterColon adjusts the
            // letter after ": ". 0x16E and 0x173 get fixed names instead.
            string name = f.Addr switch
            {
                0x16E => Lang.L("CCC 113: skalowanie prędkościomierza", "CCC 113: speedometer scaling"),
                0x173 => Lang.L("CCC 221: źródło temperatury zewnętrznej", "CCC 221: outside temperature source"),
                _ => Lang.Map(CapAfterColon(Parens().Replace(f.Name, ""))),
            };
            var cv = CccLabels.TryGetValue(f.Addr, out var c) ? c : new Dictionary<int, string>();
            // Without an allowed list the field is downgraded to a plain u8 with no value labels;
            // with one, labels come from CccLabels or an empty map.
            return f.Allowed.Count > 0
                ? f with { Name = name, Note = NoteText(), ValueLabels = cv }
                : f with { Type = "u8", Name = name, Note = NoteText() };
        }
        if (f.Type == "bits")
        {
            var bm = new Dictionary<int, string>();
            var bits = new Dictionary<int, string>();
            // Readers turns tokens of four or more characters that parse as hex and contain a
            // digit into ReaderNames entries, or "0x" plus five hex digits when unknown; other
            // tokens stay. Tokens are rejoined with ", ", so "58774 MS 0x220" becomes "chime_msg,
            // MS, 0x220" ("0x220" fails the hex parse because of its prefix), and "1234" becomes
            // "0x01234".
            foreach (var (k, who) in f.Bits) bits[k] = Readers(who);
            // BitDocs is scanned in full for each bits field; every entry for this address
            // supplies the meaning of its bit, and bits without an entry get none.
            foreach (var ((addr, bit), t) in BitDocs)
                if (addr == f.Addr) bm[bit] = t;
            // The prefix test runs on the untranslated note, so only the JSON's original Polish
            // text matches; the rest after the prefix is a reader list resolved like the per-bit
            // ones.
            string bitNote = f.Note.StartsWith(WholeByte)
                ? Lang.L("Cały bajt czytają też: ", "Whole byte also read by: ") + Readers(f.Note[WholeByte.Length..])
                : NoteText();
            // The comma is inserted into the untranslated name, so Lang.Map receives the name with
            // the comma already added.
            return f with { Name = Lang.Map(f.Name.Replace(" bajt ", ", bajt ")), Note = bitNote, Bits = bits, BitMeaning = bm };
        }
        // All remaining types land here, including the 0x097 flag from EepromMap.Extra; on and off
        // labels are passed through Lang.Map as well.
        return f with { Name = Cap(Lang.Map(f.Name)), Note = NoteText(), OnLabel = Lang.Map(f.OnLabel), OffLabel = Lang.Map(f.OffLabel) };
    }

    /// <summary>Resolve a reader list: firmware addresses (four or five hex digits) → function names
    /// (numbers without a known name are shown in hex), other words (MS 0x06C bit 1, MS 0x220) are kept as-is.</summary>
    public static string Readers(string who) => string.Join(", ", who.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w =>
        w.Length >= 4 && int.TryParse(w, NumberStyles.HexNumber, null, out int a) && w.Any(char.IsDigit)
            ? ReaderNames.TryGetValue(a, out var n) ? n : $"0x{a:X5}"
            : w));

    /// <summary>
    /// Uppercases only the first character; an empty string is returned unchanged.
    /// </summary>
    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpper(s[0]) + s[1..];

    /// <summary>Lowercase the first letter after the colon when the next letter is lowercase too (acronyms stay as they are).</summary>
    private static string CapAfterColon(string s)
    {
        int i = s.IndexOf(": ", StringComparison.Ordinal);
        // The letter after ": " is lowercased when the letter after it is lowercase too: "X: Fuel
        // type" → "X: fuel type", while "X: ACC mode" stays as is. Strings without ": ", or with
        // fewer than two characters after it, are returned unchanged.
        return i < 0 || i + 3 >= s.Length || !char.IsLower(s[i + 3]) ? s : s[..(i + 2)] + char.ToLower(s[i + 2]) + s[(i + 3)..];
    }
}
