using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace EduShareEmisor;

/// <summary>
/// Toma la pantalla con GDI+ a la velocidad pedida, la achica para que su lado largo no pase del
/// pedido (nunca la agranda; ancho y alto pares) y la convierte a NV12 con el procesador.
/// </summary>
internal sealed class ScreenCapture : IDisposable
{
    private readonly Rectangle source;
    private readonly int fps;
    private readonly Action<byte[]> frame;
    private readonly Action failed;
    private readonly Thread thread;
    private volatile bool closed;

    public int Width { get; }
    public int Height { get; }
    public bool Software { get; }
    /// <summary>Aquí la tarjeta nunca convierte: el procesador pasa cada cuadro a NV12.</summary>
    public bool CardConverts => false;
    public string Mode => "GDI+, NV12 en el procesador" + (Software ? ", sin tarjeta" : "");
    /// <summary>Lo que la tarjeta rechazó; sin tarjeta en juego, nada.</summary>
    public string Refused => "";

    /// <param name="frame">Recibe cada cuadro en NV12.</param>
    /// <param name="failed">Se llama una vez si la captura deja de funcionar.</param>
    public ScreenCapture(Screen screen, int longSide, int fps, Action<byte[]> frame, Action failed, bool software)
    {
        source = screen.Bounds;
        this.fps = fps;
        this.frame = frame;
        this.failed = failed;
        Software = software;
        var scale = Math.Min(1.0, (double)longSide / Math.Max(source.Width, source.Height));
        Width = (int)(source.Width * scale) & ~1;
        Height = (int)(source.Height * scale) & ~1;
        thread = new Thread(Run) { IsBackground = true, Name = "captura" };
    }

    public void Start() => thread.Start();

    private void Run()
    {
        try
        {
            using var screen = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
            using var scaled = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
            using var take = Graphics.FromImage(screen);
            using var shrink = Graphics.FromImage(scaled);
            shrink.InterpolationMode = InterpolationMode.Bilinear;
            var pixels = new int[Width * Height];
            var next = Environment.TickCount64;
            while (!closed)
            {
                take.CopyFromScreen(source.Location, Point.Empty, source.Size);
                shrink.DrawImage(screen, 0, 0, Width, Height);
                var data = scaled.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    for (var y = 0; y < Height; y++)
                    {
                        Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * Width, Width);
                    }
                }
                finally
                {
                    scaled.UnlockBits(data);
                }
                frame(Nv12(pixels, Width, Height));
                // Si un cuadro tardó más de la cuenta, el siguiente sale enseguida sin acumular atraso.
                next = Math.Max(next + 1000 / fps, Environment.TickCount64);
                Thread.Sleep((int)(next - Environment.TickCount64));
            }
        }
        catch (Exception ex) when (!closed)
        {
            Session.Note("captura: " + ex);
            failed();
        }
    }

    /// <summary>
    /// BT.601 de rango limitado: el plano Y entero y después U y V intercalados, un par por cada
    /// bloque de 2x2 píxeles (se toma el de arriba a la izquierda).
    /// </summary>
    private static byte[] Nv12(int[] argb, int width, int height)
    {
        var nv12 = new byte[width * height * 3 / 2];
        for (var i = 0; i < width * height; i++)
        {
            int r = (argb[i] >> 16) & 0xFF, g = (argb[i] >> 8) & 0xFF, b = argb[i] & 0xFF;
            nv12[i] = (byte)(((66 * r + 129 * g + 25 * b + 128) >> 8) + 16);
        }
        var uv = width * height;
        for (var y = 0; y < height; y += 2)
        {
            for (var x = 0; x < width; x += 2)
            {
                var p = argb[y * width + x];
                int r = (p >> 16) & 0xFF, g = (p >> 8) & 0xFF, b = p & 0xFF;
                nv12[uv++] = (byte)(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128);
                nv12[uv++] = (byte)(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128);
            }
        }
        return nv12;
    }

    public void Dispose()
    {
        closed = true;
        if (thread.IsAlive)
        {
            thread.Join(1000);
        }
    }
}
