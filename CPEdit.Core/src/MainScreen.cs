using SkiaSharp;

namespace CPEdit.Core;

/// <summary>
/// Opcje ekranu głównego. Wskazania tekstowe (czas, temperaturę, przebieg) można wyłączyć
/// lub wpisać własne.
/// </summary>
public sealed class MainScreenOptions
{
  public bool VehicleView { get; set; }
  public bool Clock { get; set; } = true;
  public string ClockText { get; set; } = "12:34";
  public bool OutsideTemp { get; set; } = true;
  public string OutsideTempText { get; set; } = " 12°C";
  public bool Trip { get; set; } = true;
  public string TripText { get; set; } = "123.4 km";
  public bool Odometer { get; set; } = true;
  public string OdometerText { get; set; } = "123456 km";

  /// <summary>Wskaźnik biegu (0–11); -1 = nie pokazuj.</summary>
  public int Gear { get; set; } = -1;

  /// <summary>
  /// Indeksy kolejnych ikon statusu od prawej: [0] najbardziej na prawo
  /// (FUN_18164 z param_1 = 0..3).
  /// </summary>
  public List<int> StatusIcons { get; set; } = new();
}

/// <summary>
/// Ekran główny: do 4 ikon statusu, temperatura zewnętrzna, trip, licznik całkowity,
/// wskaźnik biegu, zegar oraz opcjonalny widok auta.
/// </summary>
public static class MainScreen
{
  private const uint IconTable = 0x76B50;
  private const int IconCount = 19;

  /// <summary>Widok auta (FUN_1B398, deskryptory 0x3006E418 i 0x30002558).</summary>
  private const uint VehicleBg = 0x3006E418;
  private const uint VehicleCar = 0x30002558;

  private const int TextColour = 0x7C;

  /// <summary>Deskryptory ikon stanu w kolejności ze wskaźnika tablicy 0x76B50.</summary>
  public static List<uint> Icons(ScreenCatalog cat) =>
    Enumerable.Range(0, IconCount).Select(i => cat.Fw.Main.U32((uint)(IconTable + 4 * i))).ToList();

  public static int GearCount => GearImages.Length;
  public static uint GearImage(int i) => GearImages[i];

  /// <summary>Wskaźnik biegu (FUN_18B6C, 12 biegów).</summary>
  private static readonly uint[] GearImages =
  [
    0x30006B8C, 0x30023350, 0x30023438, 0x300234FC, 0x30023584, 0x30023638, 0x30023728, 0x300237E8,
    0x300238AC, 0x30023984, 0x30023A40, 0x30023B50,
  ];

  /// <summary>
  /// Characters up to U+00FF become their single Latin-1 byte (° becomes 0xB0). Anything higher
  /// becomes '?'.
  /// </summary>
  private static byte[] Enc(string s) => s.Select(c => c <= 0xFF ? (byte)c : (byte)'?').ToArray();

  public static void Draw(ScreenCatalog cat, MainScreenOptions o, ScreenCanvas cv)
  {
    var big = cat.FontA;                          // czcionka tekstów dolnego paska
    var clock = cat.FontB ?? cat.FontA;           // zegar (rozmiar czcionki 26 px)

    // The default -1, or any index past the table, leaves the gear hidden and the right-hand texts
    // at 394.
    var gear = o.Gear >= 0 && o.Gear < GearImages.Length;
    // Right edge for the right-aligned trip and odometer. 366 keeps them clear of the gear
    // backing, which starts at 370.
    var right = gear ? 366 : 394;                  // wskaźnik biegu przesuwa teksty prawej strony

    if (o.VehicleView)
    {
      cv.Image(VehicleBg, 0, 0, "widok auta – tło (FUN_1B398)");
      cv.Image(VehicleCar, 50, 38, "widok auta – sylwetka (FUN_1B398)");
    }

    // Filled before the icons and texts so they are drawn over it.
    cv.Fill(0, 198, 143, 239, 2);                   // pasek pod ikonami statusu

    var icons = Icons(cat);
    var shown = Math.Min(4, o.StatusIcons.Count);
    // Slots 0..3 sit at x = 18, 51, 84, 117. The temperature at x = 4 shares the area of slot 0,
    // so it is drawn only while fewer than four icons are shown.
    if (o.OutsideTemp && shown < 4)
      cv.Text(Enc(o.OutsideTempText), 4, 207, big, TextColour, TextAlign.Left,
        "temperatura zewn. (cb_outside_temp 0x17C98)");
    for (var i = 0; i < shown; i++)
    {
      var icon = o.StatusIcons[i];
      var slot = 3 - i;                             // param_1 = 0 najbliżej prawej krawędzi
      // An out-of-range icon index draws nothing, and its slot stays empty.
      if (icon >= 0 && icon < icons.Count)
        cv.Image(icons[icon], 18 + 33 * slot, 203, $"ikona statusu {icon}, slot {slot} (tablica 0x76B50, FUN_18164)");
    }
    if (o.Trip)
      cv.Text(Enc(o.TripText), right, 198, big, TextColour, TextAlign.Right, "trip (FUN_184E6)");
    if (o.Odometer)
      cv.Text(Enc(o.OdometerText), right, 217, big, TextColour, TextAlign.Right, "licznik całkowity (FUN_18362)");

    if (gear)
    {
      cv.Fill(370, 198, 400, 240, 2);                 // podkład pod wskaźnikiem biegu
      cv.Image(GearImages[o.Gear], 374, 208, $"wskaźnik biegu {o.Gear} (FUN_18B6C)");
    }
    if (o.Clock)
      cv.Text(Enc(o.ClockText), 338, 4, clock, 1, TextAlign.Left, "zegar (FUN_18A8E, font 26 px)");
  }
}
