/*
 * Collects icon glyphs as one-character strings of private-use code points. Controls pass them to
 * Draw.Icon and Note.Set instead of repeating the literals. Each is a const, so its value is
 * compiled into every use.
 */
namespace EduShareEmisor;

internal static class Glyph
{
	public const string Monitor = "\uE7F4"; public const string Refresh = "\uE72C"; public const string Globe = "\uE774";
	public const string Volume = "\uE767"; public const string Right = "\uE76C"; public const string Down = "\uE70D";
	public const string Up = "\uE70E"; public const string Lock = "\uE72E"; public const string Warning = "\uE7BA";
	public const string Error = "\uEA39"; public const string Close = "\uE711"; public const string Stop = "\uE71A";
	public const string View = "\uE890"; public const string Check = "\uE73E"; public const string Info = "\uE946";
	public const string Touch = "\uE815";
}
