using System.Windows.Forms;

namespace EduShareEmisor;

/// <summary>What to transmit and where.</summary>
internal record Options(string Address, string Name, Screen Screen, bool Sound, bool MutePc,
	bool AllowPlain);
