namespace EduShareEmisor;

/// <summary>
/// Las unidades NAL de un flujo H.264 en Annex-B: cada una empieza con 00 00 01 o 00 00 00 01.
/// </summary>
internal static class AnnexB
{
    /// <summary>Si la unidad trae un corte IDR (tipo 5), o sea un cuadro clave.</summary>
    public static bool HasIdr(byte[] access) => Units(access).Any(u => u.Type == 5);

    /// <summary>
    /// Cada NAL con su código de inicio: dónde empieza, cuánto mide y su tipo (los 5 bits bajos
    /// del primer byte después del código).
    /// </summary>
    public static IEnumerable<(int Start, int Length, int Type)> Units(byte[] access)
    {
        var starts = new List<(int Code, int Header)>();
        for (var i = 0; i + 2 < access.Length; i++)
        {
            if (access[i] != 0 || access[i + 1] != 0 || access[i + 2] != 1)
            {
                continue;
            }
            // El cero de más de un código de cuatro bytes es parte del código, no de la NAL anterior.
            starts.Add((i > 0 && access[i - 1] == 0 ? i - 1 : i, i + 3));
            i += 2;
        }
        for (var n = 0; n < starts.Count; n++)
        {
            var end = n + 1 < starts.Count ? starts[n + 1].Code : access.Length;
            if (starts[n].Header < end)
            {
                yield return (starts[n].Code, end - starts[n].Code, access[starts[n].Header] & 0x1F);
            }
        }
    }
}

/// <summary>
/// Separa de cada unidad que sale del codificador su configuración (SPS y PPS) del cuadro, y
/// recuerda si el codificador actual ya mandó la suya.
/// </summary>
internal static class AccessUnits
{
    public sealed record Unit(byte[]? Config, byte[] Frame);

    /// <summary>Si desde el último Reset salió una configuración.</summary>
    public static bool HasConfig { get; private set; }

    /// <summary>Un codificador nuevo: su configuración todavía no salió.</summary>
    public static void Reset() => HasConfig = false;

    public static Unit Split(byte[] access)
    {
        using var config = new MemoryStream();
        using var frame = new MemoryStream();
        foreach (var (start, length, type) in AnnexB.Units(access))
        {
            // 7 es el SPS y 8 el PPS.
            (type is 7 or 8 ? config : frame).Write(access, start, length);
        }
        HasConfig |= config.Length != 0;
        return new Unit(config.Length != 0 ? config.ToArray() : null, frame.ToArray());
    }

    /// <summary>
    /// Cuando ninguna unidad trae la configuración, se toma la de los encabezados del codificador.
    /// Sin encabezados no hay nada que mandar.
    /// </summary>
    public static byte[]? Prime(byte[]? headers)
    {
        if (headers is null || headers.Length == 0)
        {
            return null;
        }
        HasConfig = true;
        return headers;
    }
}
