// Hace las veces de Windows.Graphics.Capture (WinRT), que en esta máquina no existe.
namespace Windows.Graphics.Capture;

public static class GraphicsCaptureSession {
    // Sin Windows.Graphics.Capture no se puede capturar por ese camino.
    public static bool IsSupported() => false;
}
