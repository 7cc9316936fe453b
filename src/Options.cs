using System.Windows.Forms;

/// <summary>What to transmit and where.</summary>
internal record Options(string Address, string Name, Screen Screen, bool Sound, bool MutePc,
	bool AllowPlain);
