using System.Globalization;

namespace IpcFlash.Core;

/// <summary>The program's two languages: every user text is given in Polish and English.</summary>
public static class Lang
{
    private static bool _polish = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "pl";

    /// <summary>Culture of the current language (number formats).</summary>
    public static CultureInfo Culture => CultureInfo.GetCultureInfo(_polish ? "pl-PL" : "en-US");

    /// <summary>Sets the language from "pl" or "en"; any other value keeps the current one.</summary>
    public static void Set(string lang)
    {
        if (lang.StartsWith("pl", StringComparison.OrdinalIgnoreCase)) _polish = true;
        else if (lang.StartsWith("en", StringComparison.OrdinalIgnoreCase)) _polish = false;
    }

    /// <summary>Picks the text of the current language.</summary>
    public static string L(string pl, string en) => _polish ? pl : en;

    /// <summary>Longest phrases first, so "bajt" does not break a longer phrase that holds it.</summary>
    private static readonly (string Pl, string En)[] Phrases = new (string, string)[]
    {
        ("Konfiguracja bitowa (As-Built)", "Bit configuration (As-Built)"),
        ("Konfiguracja CCC", "CCC configuration"),
        ("Ustawienia", "Settings"),
        ("Wskazówki", "Gauges"),
        ("Wyświetlacz", "Display"),
        ("model pojazdu", "vehicle model"),
        ("kod silnika", "engine code"),
        ("rodzaj paliwa", "fuel type"),
        ("strona kierownicy", "steering wheel side"),
        ("wariant zbiornika", "tank variant"),
        ("rodzaj tempomatu", "cruise control type"),
        ("system audio", "audio system"),
        ("tłumienie wskazówki prędkościomierza", "speedometer pointer damping"),
        ("tłumienie wskazówki obrotomierza", "tachometer pointer damping"),
        ("prąd silników wskazówek", "gauge stepper current"),
        ("dolna granica uśredniania obrotów", "lower limit of RPM averaging"),
        ("górna granica uśredniania obrotów", "upper limit of RPM averaging"),
        ("słowa drivera wskazówek", "gauge driver words"),
        ("bajt", "byte"),
    }.OrderByDescending(p => p.Item1.Length).ToArray();

    /// <summary>Turns the Polish texts of the EEPROM map (groups, names, notes, labels) into the current language, phrase by phrase.</summary>
    public static string Map(string s)
    {
        if (_polish || s.Length == 0) return s;
        foreach (var (pl, en) in Phrases) s = s.Replace(pl, en, StringComparison.Ordinal);
        return s;
    }
}
