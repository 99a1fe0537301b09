using SkiaSharp;

namespace CPEdit.Core;

/// <summary>Stan łatki w obrazie pamięci.</summary>
public enum PatchState { Clean, Applied, Mismatch }

/// <summary>Sposób umieszczenia zmienionych danych.</summary>
public enum Placement { Unchanged, InPlace, Append, Impossible }

/// <summary>Kategoria operacji EnterScreen (do dopasowania GUI → operacja).</summary>
public enum ScreenOpKind { Flag, Param, Image, Text, DynText, Macro, Rect, Other }

/// <summary>Wyrównanie tekstu.</summary>
public enum TextAlign { Left, Center, Right }
