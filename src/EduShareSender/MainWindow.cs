/*
 * Builds a fixed-width, DPI-scaled window with two views, chosen by whether Running is null: a
 * picker (search results, manual address, screen and sound choices, last result) and a live view
 * (status, warning, touch toggle, stop). Arrange rebuilds the layout from PickRows or LiveRows,
 * skips controls in hidden, and fits the window height to the rows. Connect creates a Session,
 * subscribes to its Status, Warned and Ended events and brings each back to the UI thread through
 * Post. OnEnded clears Running, keeps the outcome, cause and key, and offers a retry that OnAgain
 * uses to trust a new key or allow plain frames.
 */
namespace EduShareEmisor;

/// <summary>
/// The program's window: finds the boards, connects to one with the chosen screen and sound,
/// shows the transmission while it runs and how it ended.
/// </summary>
internal sealed class MainWindow : Form
{
	/// <summary>
	/// Screen DPI divided by 96, measured once; D multiplies design units by it, so 36 units at 144
	/// DPI become 54 pixels.
	/// </summary>
	private readonly float scale;
	/// <summary>
	/// Controls that Arrange leaves out even when their row belongs to the current view; the
	/// handlers and Toggle add and remove members.
	/// </summary>
	private readonly HashSet<Control> hidden = [];
	/// <summary>
	/// Stops re-entry: SetBounds and ClientSize inside Arrange raise SizeChanged, which would call
	/// Arrange again.
	/// </summary>
	private bool arranging;
	/// <summary>
	/// Target and display name of the last Connect, kept so OnAgain can reconnect to the same
	/// board.
	/// </summary>
	private string address = "", name = "";
	/// <summary>
	/// Outcome, cause and key of the ended session are copied here because Running is null by the
	/// time Copy or Again is clicked.
	/// </summary>
	private Outcome outcome;
	private Cause? cause;
	private string? key;

	private readonly Label title = new() { Text = "Pizarras en la red", TextAlign = ContentAlignment.MiddleLeft };
	internal readonly IconButton Rescan = new(Glyph.Refresh, "Buscar de nuevo");
	internal readonly Note Searching = new();
	internal readonly List<FlatButton> Boards = [];
	internal readonly Expander Manual = new();
	private readonly Label screenLabel = new() { Text = "Pantalla que se envía", TextAlign = ContentAlignment.BottomLeft };
	internal readonly ComboBox Screens = new() { DropDownStyle = ComboBoxStyle.DropDownList };
	internal readonly CheckBox Sound = new() { Text = "Enviar el sonido" };
	internal readonly CheckBox Mute = new() { Text = "Silenciar esta PC", Enabled = false };
	internal readonly Note Result = new(), Fix = new();
	internal readonly FlatButton Copy = new("Copiar detalle", FlatButton.Kind.Neutral, null);
	internal readonly FlatButton Log = new("Ver registro", FlatButton.Kind.Neutral, null);
	internal readonly FlatButton Again = new("", FlatButton.Kind.Accent, null);
	internal readonly Note Status = new(), Warning = new();
	internal readonly IconButton TouchToggle = new(Glyph.Touch, "Toques de la pizarra");
	private readonly Label touchState = new() { TextAlign = ContentAlignment.MiddleLeft };
	internal readonly FlatButton Stop = new("Detener", FlatButton.Kind.Accent, Glyph.Stop);

	/// <summary>The transmission under way, if any.</summary>
	internal Session? Running { get; private set; }

	public MainWindow()
	{
		Text = "EduShare Emisor";
		Font = new Font("Segoe UI", 10f);
		BackColor = Theme.Current.Window;
		FormBorderStyle = FormBorderStyle.FixedSingle;
		MaximizeBox = false;
		StartPosition = FormStartPosition.CenterScreen;
		using (Graphics g = CreateGraphics()) scale = g.DpiX / 96f;
		title.Font = new Font(Font, FontStyle.Bold);
		foreach (Control c in new Control[] { title, screenLabel, Sound, Mute, touchState }) c.Height = D(c == title || c == touchState ? 36 : 28);
		// Each screen is listed with a 1-based number and the primary one is preselected; Connect
		// falls back to index 0 if nothing is selected.
		foreach (var (i, s) in Screen.AllScreens.Select((s, i) => (i, s)))
		{
			Screens.Items.Add($"Pantalla {i + 1} · {s.Bounds.Width} × {s.Bounds.Height}" + (s.Primary ? " (principal)" : ""));
			if (s.Primary) Screens.SelectedIndex = i;
		}
		// Every row control of both views is added once; Arrange decides which are visible. Board
		// buttons are added later by ShowBoards.
		foreach (Control c in PickRows().Concat(LiveRows()).SelectMany(r => r))
		{
			Controls.Add(c);
			c.SizeChanged += (_, _) => Arrange();
		}
		// Feedback notes and retry buttons start hidden until a search or an ended session needs
		// them.
		hidden.UnionWith([Searching, Result, Fix, Copy, Log, Again, Warning]);
		Rescan.Click += OnRescan;
		Manual.Go.Click += OnGo;
		Manual.Address.Box.KeyDown += OnAddressKey;
		Sound.CheckedChanged += OnSound;
		Copy.Click += OnCopy;
		Log.Click += OnLog;
		Again.Click += OnAgain;
		TouchToggle.Click += OnTouch;
		Stop.Click += OnStop;
		Arrange();
	}

	private int D(int units) => (int)Math.Round(units * scale);

	private IEnumerable<Control[]> PickRows()
	{
		yield return [Result];
		yield return [Fix];
		yield return [Copy, Log];
		yield return [Again];
		yield return [title, Rescan];
		yield return [Searching];
		foreach (var b in Boards) yield return [b];
		yield return [Manual];
		yield return [screenLabel];
		yield return [Screens];
		yield return [Sound, Mute];
	}

	private IEnumerable<Control[]> LiveRows()
	{
		yield return [Status];
		yield return [Warning];
		yield return [TouchToggle, touchState, Stop];
	}

	/// <summary>
	/// Stacks the rows of the current view; in a row, icon buttons are square and the rest share
	/// the width. The window's height follows.
	/// </summary>
	private void Arrange()
	{
		if (arranging) return;
		arranging = true;
		// Rows left empty after removing hidden controls are dropped, so they take no height.
		var rows = (Running is null ? PickRows() : LiveRows()).Select(r => r.Where(c => !hidden.Contains(c)).ToArray()).Where(r => r.Length > 0).ToList();
		var shown = rows.SelectMany(r => r).ToHashSet();
		foreach (Control c in Controls) c.Visible = shown.Contains(c);
		int pad = D(16), gap = D(8), width = D(420), y = pad;
		foreach (var row in rows)
		{
			int icons = row.Count(c => c is IconButton), x = pad, height = 0;
			// Non-icon controls share what square icons and gaps leave: the row TouchToggle,
			// touchState, Stop at scale 1 gives (420 - 36 - 16) / 2 = 184 pixels each.
			int share = (width - icons * D(36) - (row.Length - 1) * gap) / Math.Max(1, row.Length - icons);
			foreach (var c in row)
			{
				int w = c is IconButton ? D(36) : share;
				// Non-icon controls keep their own height; the row advances by its tallest
				// control.
				c.SetBounds(x, y, w, c is IconButton ? D(36) : c.Height);
				x += w + gap;
				height = Math.Max(height, c.Height);
			}
			y += height + gap;
		}
		// The height ends one pad below the last row, dropping the gap added after it.
		ClientSize = new Size(width + 2 * pad, y - gap + pad);
		arranging = false;
	}

	protected override void OnShown(EventArgs e)
	{
		base.OnShown(e);
		// Not awaited; Search only updates controls when it finishes.
		_ = Search();
	}

	/// <summary>Stops the transmission with the window.</summary>
	protected override void OnFormClosing(FormClosingEventArgs e)
	{
		Running?.Stop();
		base.OnFormClosing(e);
	}

	/// <summary>
	/// Runs Finder off the UI thread and lists a button for each board found.
	/// </summary>
	internal async Task Search()
	{
		Rescan.Enabled = false;
		Searching.Set(Glyph.Refresh, "Buscando pizarras…", t => t.Text2);
		hidden.Remove(Searching);
		// Clears the old board buttons while the new search runs.
		ShowBoards([]);
		var found = await Task.Run(Finder.Search);
		Rescan.Enabled = true;
		Searching.Set(Glyph.Info, "No se encontró ninguna pizarra. Revisa que esté encendida y en la misma red que esta PC, o escribe su dirección.", t => t.Warn);
		// The note stays visible, now with the not-found text, only when nothing was found.
		if (found.Count > 0) hidden.Add(Searching);
		ShowBoards(found);
	}

	private void ShowBoards(List<Finder.Panel> found)
	{
		// Disposing each old button also removes it from Controls before new ones are added.
		Boards.ForEach(b => b.Dispose());
		Boards.Clear();
		foreach (var panel in found)
		{
			var b = new FlatButton(panel.Name, FlatButton.Kind.Neutral, Glyph.Monitor) { Tag = panel };
			b.Click += OnBoard;
			Boards.Add(b);
			Controls.Add(b);
		}
		Arrange();
	}

	private void OnRescan(object? sender, EventArgs e) => _ = Search();

	private void OnBoard(object? sender, EventArgs e)
	{
		// Tag holds the Finder.Panel set in ShowBoards.
		var panel = (Finder.Panel)((Control)sender!).Tag;
		Connect(panel.Address.ToString(), panel.Name);
	}

	/// <summary>Connects to the typed address, or says why it cannot.</summary>
	internal void OnGo(object? sender, EventArgs e)
	{
		string text = Manual.Address.Box.Text.Trim();
		// Empty text, and text that CheckHostName rejects or sees only as a basic name, get a
		// message in Manual instead of a connection; a valid host serves as both address and name.
		if (text.Length == 0)
			Manual.Fail("Escribe la dirección de la pizarra, por ejemplo 192.168.1.120.");
		else if (Uri.CheckHostName(text) is UriHostNameType.Unknown or UriHostNameType.Basic)
			Manual.Fail("Esa dirección no es válida: escribe los números que muestra la pizarra, por ejemplo 192.168.1.120.");
		else
			Connect(text, text);
	}

	private void OnAddressKey(object? sender, KeyEventArgs e)
	{
		if (e.KeyCode != Keys.Enter) return;
		// Keeps Enter from reaching the text box as a key press.
		e.SuppressKeyPress = true;
		OnGo(sender, e);
	}

	private void OnSound(object? sender, EventArgs e) => Mute.Enabled = Sound.Checked;

	/// <summary>
	/// Starts a transmission to one board with the choices made; its events come back to this
	/// thread.
	/// </summary>
	internal void Connect(string address, string name, bool allowPlain = false)
	{
		// Only one session at a time; a Connect while one runs is ignored.
		if (Running is not null) return;
		(this.address, this.name) = (address, name);
		// Running is set before Start, so the next Arrange shows the live view; the PC is muted
		// only if sound is also sent.
		var session = Running = new Session(new Options(address, name, Screen.AllScreens[Math.Max(0, Screens.SelectedIndex)],
			Sound.Checked, Sound.Checked && Mute.Checked, allowPlain));
		// Session events can arrive off the UI thread, so each handler runs through Post.
		session.Status += text => Post(() => OnStatus(text));
		session.Warned += warning => Post(() => OnWarned(warning));
		session.Ended += (how, message) => Post(() => OnEnded(how, message));
		hidden.UnionWith([Result, Fix, Copy, Log, Again, Warning]);
		OnStatus("Conectando…");
		ShowTouch();
		session.Start();
	}

	/// <summary>Once the window is gone there is nothing left to show.</summary>
	private void Post(Action action)
	{
		try { BeginInvoke(action); }
		catch (InvalidOperationException) { }
	}

	internal void OnStatus(string text)
	{
		// The lock glyph and the encrypted note appear only once the session reports Encrypted.
		bool locked = Running?.Encrypted == true;
		Status.Set(locked ? Glyph.Lock : Glyph.Monitor, $"{name}: {text}" + (locked ? " · conexión cifrada" : ""), t => locked ? t.Good : t.Text2);
		Arrange();
	}

	internal void OnWarned(Cause? warning)
	{
		if (warning is null) hidden.Add(Warning);
		else
		{
			Warning.Set(Glyph.Warning, warning.What + " " + warning.Fix, t => t.Warn);
			hidden.Remove(Warning);
		}
		Arrange();
	}

	private void OnTouch(object? sender, EventArgs e)
	{
		if (Running is null) return;
		Running.Touching = !Running.Touching;
		ShowTouch();
	}

	private void ShowTouch() => touchState.Text = Running?.Touching == true ? "Toques activados" : "Toques desactivados";

	internal void OnStop(object? sender, EventArgs e) => Running?.Stop();

	/// <summary>
	/// Shows how the transmission ended and, where something can be done, what.
	/// </summary>
	internal void OnEnded(Outcome how, string message)
	{
		outcome = how;
		// Read before Running is cleared; cause is kept only for Failed, and it decides whether
		// Copy and Log appear.
		cause = how == Outcome.Failed ? Running?.Cause : null;
		key = Running?.Key;
		Running = null;
		// Stopped and Closed count as normal endings with the info glyph; every other outcome
		// shows as an error.
		bool bad = how is not (Outcome.Stopped or Outcome.Closed);
		Result.Set(bad ? Glyph.Error : Glyph.Info, message, t => bad ? t.Error : t.Text2);
		string? fix = how == Outcome.KeyChanged
			? $"Nueva huella: {key}. Confía en ella solo si sabes que la pizarra se reinstaló."
			: cause?.Fix;
		if (fix is not null) Fix.Set(Glyph.Info, fix, t => t.Text2);
		// Again's label follows the outcome, and Again is shown only for KeyChanged and PlainOnly.
		Again.Text = how == Outcome.KeyChanged ? "Confiar en la pizarra y conectar" : "Conectar sin cifrar";
		hidden.Remove(Result);
		Toggle(fix is not null, Fix);
		Toggle(cause is not null, Copy, Log);
		Toggle(how is Outcome.KeyChanged or Outcome.PlainOnly, Again);
		Arrange();
	}

	private void Toggle(bool on, params Control[] controls)
	{
		if (on) hidden.ExceptWith(controls);
		else hidden.UnionWith(controls);
	}

	/// <summary>
	/// Copy is visible only while cause is set, so cause is not null here.
	/// </summary>
	private void OnCopy(object? sender, EventArgs e) => Clipboard.SetText(cause!.Report());

	private void OnLog(object? sender, EventArgs e) => Session.OpenLog();

	/// <summary>Connects again, trusting the new key or allowing plain frames.</summary>
	internal void OnAgain(object? sender, EventArgs e)
	{
		// After KeyChanged the new fingerprint is saved under the board's name, replacing the old
		// one, before reconnecting; after PlainOnly the reconnect allows plain frames instead.
		if (outcome == Outcome.KeyChanged) Trust.Remember(key!, name);
		Connect(address, name, outcome == Outcome.PlainOnly);
	}
}
