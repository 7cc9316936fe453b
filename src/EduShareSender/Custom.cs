/*
 * Defines two owner-drawn controls: a collapsible panel and a small icon-only push button. The
 * panel's header is D(44) tall; its body holds an address field, a connect button and a warning
 * note that starts hidden. Fit sets the panel's height from the open state and the note's
 * visibility, raises Resized when that height changes, then lays out and repaints. The
 * constructor, Open, Fail, Refit and changes to the note's size all go through Fit.
 */
using System.Drawing.Drawing2D;

namespace EduShareEmisor;

internal sealed class Expander : Painted
{
	private bool open;
	/// <summary>
	/// Set on mouse-down when the press is at or below the header, so OnClick toggles only from the
	/// header; cleared after each click.
	/// </summary>
	private bool inBody;

	public readonly Field Address = new("192.168.1.120");
	public readonly FlatButton Go = new("Conectar", FlatButton.Kind.Accent, null);
	public readonly Note Problem = new() { Visible = false };
	public event EventHandler? Resized;

	public Expander()
	{
		Cursor = Cursors.Hand;
		TabStop = true;
		Text = "¿No aparece tu pizarra?";
		Controls.AddRange([Address, Go, Problem]);
		// Children get the default cursor so the hand cursor marks only the header.
		foreach (Control c in Controls) c.Cursor = Cursors.Default;
		Address.Cursor = Cursors.IBeam;
		Go.Cursor = Cursors.Hand;
		Problem.SizeChanged += (_, _) => Fit();
		// Editing the address after an error calls Fail(null), which hides the note and refits.
		Address.Box.TextChanged += (_, _) => { if (Address.Error) Fail(null); };
		Fit();
	}

	protected override void Refit() => Fit();

	public bool Open
	{
		get => open;
		set
		{
			// An unchanged value returns early, so there is no refit and focus is not moved.
			if (open == value) return;
			open = value;
			Fit();
			if (open) Address.Box.Focus();
		}
	}

	public void Fail(string? text)
	{
		Address.Error = text is not null;
		Problem.Visible = text is not null;
		// The note's text is set only for a real message; a null message just hides it.
		if (text is not null) Problem.Set(Glyph.Warning, text, t => t.Warn);
		Fit();
	}

	private void Fit()
	{
		int head = D(44);
		// Children show only while the panel is open, and the note also needs the address to be in
		// error, so this overrides the visibility Fail set.
		foreach (Control c in Controls) c.Visible = open && (c != Problem || Address.Error);
		// Example: open with a 20-high note gives D(44) + D(46) + 20 + D(6).
		if (open) head += D(46) + (Problem.Visible ? Problem.Height + D(6) : 0);
		// Resized fires only when the height really changes.
		if (Height != head) { Height = head; Resized?.Invoke(this, EventArgs.Empty); }
		PerformLayout();
		Invalidate();
	}

	protected override void OnLayout(LayoutEventArgs e)
	{
		int head = D(44), go = D(84);
		Go.SetBounds(Width - D(14) - go, head, go, D(32));
		// The address fills from the left margin up to D(8) before the button.
		Address.SetBounds(D(14), head, Go.Left - D(8) - D(14), D(32));
		Problem.SetBounds(D(16), head + D(38), Width - D(32), Problem.Height);
		base.OnLayout(e);
	}

	protected override void OnMouseDown(MouseEventArgs e) { inBody = e.Y >= D(44); base.OnMouseDown(e); }
	/// <summary>
	/// The click event is still raised for body clicks; only the toggle is skipped.
	/// </summary>
	protected override void OnClick(EventArgs e) { if (!inBody) Open = !Open; inBody = false; base.OnClick(e); }
	protected override void OnMouseMove(MouseEventArgs e) { Cursor = e.Y < D(44) ? Cursors.Hand : Cursors.Default; base.OnMouseMove(e); }

	protected override void OnPaint(PaintEventArgs e)
	{
		var t = Theme.Current;
		var g = e.Graphics;
		Draw.Card(g, ClientRectangle, t.Card, t.Stroke, D(6), Draw.Under(this));
		if (Hover && !open)
		{
			g.SmoothingMode = SmoothingMode.AntiAlias;
			using GraphicsPath p = Draw.Round(new RectangleF(1, 1, Width - 3, D(44) - 3), D(5));
			using Brush fill = new SolidBrush(t.CardHover);
			g.FillPath(fill, p);
		}
		Draw.Icon(g, this, Glyph.Globe, 12, new Rectangle(D(14), 0, D(22), D(44)), t.Text1);
		Draw.Text(g, Text, Font, new Rectangle(D(48), 0, Width - D(90), D(44)), t.Text1, TextFormatFlags.Default);
		Draw.Icon(g, this, open ? Glyph.Up : Glyph.Down, 9, new Rectangle(Width - D(34), 0, D(20), D(44)), t.Text2);
		FocusCue(g, new RectangleF(D(3), D(3), Width - D(6) - 1, D(38)));
	}
	/// <summary>
	/// No separate background pass runs; OnPaint draws the whole surface.
	/// </summary>
	protected override void OnPaintBackground(PaintEventArgs e) { }
}

internal sealed class IconButton : Painted
{
	public string Glyph { get; }

	public IconButton(string glyph, string name)
	{
		Glyph = glyph;
		AccessibleName = name;
		AccessibleRole = AccessibleRole.PushButton;
		Cursor = Cursors.Hand;
		TabStop = true;
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		var t = Theme.Current;
		Color bg = Draw.Under(this);
		// Hover on an enabled button draws a neutral rounded card; otherwise the button is cleared
		// to the color beneath it.
		if (Hover && Enabled) Draw.Card(e.Graphics, ClientRectangle, t.Neutral, t.Neutral, D(4), bg);
		else e.Graphics.Clear(bg);
		Draw.Icon(e.Graphics, this, Glyph, 10, ClientRectangle, Enabled ? t.Text1 : t.Text3);
		FocusCue(e.Graphics, new RectangleF(1, 1, Width - 3, Height - 3));
	}
}
