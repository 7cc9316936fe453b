namespace EduShareEmisor;

/// <summary>
/// How a session ended.
/// </summary>
internal enum Outcome
{
	/// <summary>The user ended it.</summary>
	Stopped,
	/// <summary>The board went away.</summary>
	Lost,
	/// <summary>Something threw.</summary>
	Failed,
	/// <summary>The board came back with another key.</summary>
	KeyChanged,
	/// <summary>The board turned encryption off mid-session.</summary>
	NoLongerEncrypted,
	/// <summary>Wanted private, the board only offers plain frames.</summary>
	PlainOnly,
	/// <summary>The window was closed.</summary>
	Closed,
}
