/*
 * Turns a failure in the sender into a Cause for the user: what happened, what to do about it, and
 * a technical detail block. Each exception is expanded into a flat chain that includes its inner
 * exceptions and every member of an aggregate. The stack traces show which engine class threw, and
 * the HResults in the chain then narrow down the message. IsNetwork uses the same chain to tell a
 * connection failure apart from an engine fault or a missing library. Fallback and NoAnswer build
 * causes for degraded capture and for an unreachable board, and Report adds version lines so the
 * text can be copied.
 */
using System.Diagnostics;
using System.Net.Sockets;

namespace EduShareEmisor;

internal sealed record Cause(string What, string Fix, string Technical) {
    /// <summary>
    /// These are compared against every HResult in the chain. AccessDenied and the two interface
    /// codes only matter once the stage is screen capture.
    /// </summary>
    private const int ModuleNotFound = unchecked((int)0x8007007E);
    private const int NoInterface = unchecked((int)0x80004002);
    private const int ClassNotRegistered = unchecked((int)0x80040154);
    private const int AccessDenied = unchecked((int)0x80070005);

    private const string MediaPack =
        "Instala el «Media Feature Pack» de Windows (Configuración › Aplicaciones › " +
        "Características opcionales › Agregar una característica). Hace falta en las " +
        "ediciones N de Windows, que vienen sin él.";

    private const string Driver =
        "Instala o actualiza el controlador de la tarjeta de video (desde Windows Update o " +
        "la página del fabricante) y reinicia la PC.";

    // Una falla de la conexión: ningún motor la lanzó y no falta ningún componente.
    public static bool IsNetwork(Exception e) {
        // Any other exception type returns false right away. An AggregateException passes this
        // test but is still rejected if anything inside it is a DllNotFoundException or came from
        // an engine.
        if (e is not (AggregateException or IOException or SocketException
                      or ObjectDisposedException or OperationCanceledException))
            return false;
        // The chain is listed once because it is read twice below.
        var chain = Chain(e).ToList();
        return !chain.Any(x => x is DllNotFoundException) && Stage(chain) == null;
    }

    // Para informar y separar culpables se busca la causa real: el tipo de cada excepción de la
    // cadena y sus códigos.
    public static Cause Of(Exception e) {
        var report = Describe(e);
        var chain = Chain(e).ToList();
        var codes = chain.Select(x => x.HResult).ToList();

        // Sin el Media Feature Pack faltan directamente las bibliotecas multimedia.
        if (chain.Any(x => x is DllNotFoundException) || codes.Contains(ModuleNotFound))
            return new Cause("A esta PC le faltan los componentes multimedia de Windows.", MediaPack, report);

        // An unknown or null stage falls to default. ScreenCapture breaks out to the code checks
        // only when capture is supported.
        switch (Stage(chain)) {
            case nameof(ScreenCapture):
                // Windows.Graphics.Capture existe desde Windows 10 1903.
                if (!CaptureSupported())
                    return new Cause(
                        "Esta versión de Windows no permite capturar la pantalla.",
                        "Hace falta Windows 10 versión 1903 o más nueva: actualiza Windows desde " +
                        "Windows Update.", report);
                break;
            case nameof(Encoder):
                return new Cause("Esta PC no pudo comprimir la imagen en H.264.", Driver + " " + MediaPack, report);
            case nameof(Decoder):
                return new Cause("Esta PC no pudo mostrar la imagen de la pizarra (H.264).", Driver + " " + MediaPack, report);
            case nameof(AacEncoder):
            case nameof(Audio):
                return new Cause("No se pudo tomar el sonido de esta PC.",
                    "Apaga «Enviar el sonido» y vuelve a conectar; para tener sonido, revisa que la " +
                    "PC tenga una salida de audio activa.", report);
            default:
                return new Cause("Falló algo inesperado en EduShare Emisor.",
                    "Vuelve a intentarlo. Si se repite, copia el detalle y envíalo a quien te dio soporte.", report);
        }

        // Solo la captura de pantalla llega aquí: se separa por el código de error.
        if (codes.Any(IsDirectX) || codes.Contains(NoInterface) || codes.Contains(ClassNotRegistered))
            return new Cause("La tarjeta de video no ofrece DirectX 11 con video, o le falta su controlador.",
                Driver, report);

        // This is checked after the DirectX codes, so a chain that carries both is reported as a
        // video card problem.
        if (codes.Contains(AccessDenied))
            return new Cause("Windows no dejó capturar la pantalla.",
                "Revisa en Configuración › Privacidad y seguridad › Captura de pantalla que las " +
                "aplicaciones puedan capturar, y vuelve a intentarlo.", report);

        return new Cause("No se pudo capturar la pantalla de esta PC.", Driver, report);
    }

    public static Cause? Fallback(ScreenCapture capture) {
        // This returns null only for hardware capture that also converts on the card. Software
        // mode wins the message even if CardConverts is true.
        if (!capture.Software && capture.CardConverts) return null;
        return new Cause(
            capture.Software
                ? "No hay una tarjeta de video disponible: EduShare usa DirectX por software."
                : "La tarjeta de video no convierte la imagen: EduShare la convierte con el procesador.",
            Driver +
            " Mientras tanto se transmite igual, pero el procesador trabaja más y la imagen " +
            "puede ir menos fluida.",
            $"Captura: {capture.Mode}." + (capture.Refused.Length > 0 ? "\r\n" + capture.Refused : ""));
    }

    /// <summary>
    /// The network text may be null, and then the technical part is just the address and both
    /// ports.
    /// </summary>
    public static Cause NoAnswer(string address, string? network)
        => new("La pizarra no responde.",
            "Revisa que esté encendida, con EduShare abierto, y conectada a la misma red que esta PC. " +
            "Si todo eso está bien, puede que el cortafuegos de esta PC o de la red no deje pasar la " +
            "conexión.",
            $"Sin respuesta de EduShare en {address} (puertos {Link.SecurePort} y {Link.Port})." +
            (network != null ? "\r\nLo que dijo la red: " + network : ""));

    /// <summary>
    /// This includes the program and Windows versions so that a pasted report identifies the
    /// machine.
    /// </summary>
    public string Report()
        => $"EduShare Emisor {Program.Version} · Windows {Environment.OSVersion.Version}\r\n{What}\r\n{Fix}\r\n\r\n{Technical}";

    /// <summary>
    /// For A with inner B, the chain yields A and then B. An AggregateException is followed by each
    /// flattened inner exception, recursively. The loop then stops, because its InnerException is
    /// just the first of those, which would otherwise be yielded twice.
    /// </summary>
    private static IEnumerable<Exception> Chain(Exception e) {
        for (Exception? x = e; x != null; x = x.InnerException) {
            yield return x;
            if (x is AggregateException agg) {
                foreach (var inner in agg.Flatten().InnerExceptions)
                    foreach (var deep in Chain(inner)) yield return deep;
                break;
            }
        }
    }

    // De qué motor salió la excepción está en su camino de llamadas.
    private static string? Stage(IEnumerable<Exception> all) {
        string[] names = [nameof(ScreenCapture), nameof(Encoder), nameof(Decoder), nameof(AacEncoder), nameof(Audio)];
        string[] stages = [nameof(Link), nameof(Session), nameof(BoardView)];
        // Each exception is read from the throwing frame outward. The first engine class found is
        // the answer.
        foreach (var ex in all) {
            foreach (var frame in new StackTrace(ex).GetFrames()) {
                var type = frame.GetMethod()?.DeclaringType;
                // un lambda se declara en un tipo anidado: el tipo exacto está en su padre
                while (type?.DeclaringType != null) type = type.DeclaringType;
                // This skips a frame whose method cannot be resolved.
                if (type == null) continue;
                if (names.Contains(type.Name)) return type.Name;
                // A Link, Session or BoardView frame ends the scan of this exception, so an engine
                // further up the stack is not blamed. The next exception is then tried.
                if (stages.Contains(type.Name)) break;
            }
        }
        return null;
    }

    // Errores de DXGI (0x887A…) y de Direct3D 11 (0x887C…).
    private static bool IsDirectX(int code) {
        // The int is sign-extended, and the mask keeps only bits 16 to 31. For example, 0x887A0001
        // gives 0x887A0000L, a positive long that matches the first pattern.
        long masked = code & 0xFFFF0000L;
        return masked is 0x887A0000L or 0x887C0000L;
    }

    private static bool CaptureSupported() {
        // Any throw here, such as the API being absent, counts as unsupported.
        try { return Windows.Graphics.Capture.GraphicsCaptureSession.IsSupported(); }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// This gives one line per chain entry, each with the type name, an 8-digit hex HResult and the
    /// message.
    /// </summary>
    private static string Describe(Exception e)
        => string.Join("\r\n", Chain(e).Select(x => $"{x.GetType().Name} 0x{x.HResult:X8}: {x.Message}"));
}
