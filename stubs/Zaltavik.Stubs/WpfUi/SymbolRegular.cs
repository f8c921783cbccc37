// Stand-in for the WPF-UI package: the icon names the App uses.
namespace Wpf.Ui.Controls;

/// <summary>
/// Icon glyphs by name. Each value is the glyph's code point in the icon font's private-use
/// range, so raw code points can be cast to this type too; the stand-in's named values are
/// placeholders in that range, not the real font's code points.
/// </summary>
public enum SymbolRegular
{
    Archive24 = 0xE000,
    ArrowDown24 = 0xE001,
    ArrowUp24 = 0xE002,
    BotSparkle24 = 0xE003,
    Checkmark24 = 0xE004,
    CheckmarkCircle16 = 0xE005,
    ChevronDown20 = 0xE006,
    ChevronUp20 = 0xE007,
    Circle20 = 0xE008,
    ClipboardText24 = 0xE009,
    Clock24 = 0xE00A,
    Dismiss24 = 0xE00B,
    Document20 = 0xE00C,
    Document24 = 0xE00D,
    DocumentEdit24 = 0xE00E,
    Edit24 = 0xE00F,
    Eye24 = 0xE010,
    Flag24 = 0xE011,
    Folder24 = 0xE012,
    Grid24 = 0xE013,
    Info24 = 0xE014,
    Info28 = 0xE015,
    Lock24 = 0xE016,
    LockClosed24 = 0xE017,
    Open24 = 0xE018,
    Person24 = 0xE019,
    Pin24 = 0xE01A,
    PowerOff20 = 0xE01B,
    Search20 = 0xE01C,
    Settings20 = 0xE01D,
    ShieldKeyhole24 = 0xE01E,
    TextBullet20 = 0xE01F,
    TextColumnSettings24 = 0xE020,
    TextT24 = 0xE021,
    Window20 = 0xE022,
}
