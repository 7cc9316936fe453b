using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace EduShareEmisor;

/// <summary>
/// Shows the board's picture: decodes with Decoder the access units handed to it and draws the
/// last frame, letterboxed.
/// </summary>
internal sealed class BoardView : Control
{
	private Decoder? decoder;
	private Bitmap? picture;

	public BoardView()
	{
		SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
			| ControlStyles.ResizeRedraw, true);
	}

	/// <summary>Decodes one access unit (Annex-B, on the UI thread) and shows what it yields.</summary>
	public void Show(byte[] unit)
	{
		decoder ??= new Decoder(Frame);
		decoder.Decode(unit);
		Invalidate();
	}

	/// <summary>
	/// Turns one NV12 frame into a bitmap (BT.601, limited range) that replaces the last one.
	/// </summary>
	private void Frame(nint nv12, int stride, int rows, int width, int height)
	{
		var data = new byte[stride * rows * 3 / 2];
		Marshal.Copy(nv12, data, 0, data.Length);
		var bitmap = new Bitmap(width, height, PixelFormat.Format32bppRgb);
		var bits = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
		var line = new int[width];
		for (int r = 0; r < height; r++)
		{
			for (int c = 0; c < width; c++)
			{
				int uv = stride * (rows + r / 2) + (c & ~1);
				int y = (data[r * stride + c] - 16) * 298, u = data[uv] - 128, v = data[uv + 1] - 128;
				line[c] = Byte(y + 409 * v) << 16 | Byte(y - 100 * u - 208 * v) << 8 | Byte(y + 516 * u);
			}
			Marshal.Copy(line, 0, bits.Scan0 + r * bits.Stride, width);
		}
		bitmap.UnlockBits(bits);
		picture?.Dispose();
		picture = bitmap;
	}

	private static int Byte(int value) => Math.Clamp((value + 128) >> 8, 0, 255);

	protected override void OnPaint(PaintEventArgs e)
	{
		e.Graphics.Clear(Color.Black);
		if (picture is null) return;
		float k = Math.Min((float)Width / picture.Width, (float)Height / picture.Height);
		float w = picture.Width * k, h = picture.Height * k;
		e.Graphics.DrawImage(picture, (Width - w) / 2, (Height - h) / 2, w, h);
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			decoder?.Dispose();
			picture?.Dispose();
		}
		base.Dispose(disposing);
	}
}
