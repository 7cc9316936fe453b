using System.Runtime.InteropServices;
using Vortice.MediaFoundation;
using static Vortice.MediaFoundation.MediaFactory;

namespace EduShareEmisor;

// Comprime el sonido en AAC con el codificador de Windows. Es un MFT sincrónico: después de cada entrada
// se le saca todo lo que tenga listo, y cada cuadro AAC sale entero por output.
internal sealed class AacEncoder : IDisposable {
    private const uint FlagSync = 0x1;      // MFT_ENUM_FLAG_SYNCMFT
    private const uint FlagSort = 0x40;     // MFT_ENUM_FLAG_SORTANDFILTER
    private const uint BytesPerSecond = 24000; // 192 kbit/s, uno de los cuatro que acepta
    private readonly IMFTransform transform;
    private readonly Action<byte[]> output;
    private readonly int rate, frameBytes, outputBytes;
    private long time; // en unidades de 100 ns

    public AacEncoder(int rate, int channels, Action<byte[]> output) {
        this.rate = rate;
        this.output = output;
        frameBytes = channels * 2;
        MFStartup(false);
        try {
            transform = Choose();
            // Primero la salida: sin ella el codificador no acepta el tipo de entrada.
            using (var type = Type(Mf.Aac, rate, channels)) {
                type.Set(Mf.AudioBytesPerSecond, BytesPerSecond);
                transform.SetOutputType(0, type, 0);
            }
            using (var type = Type(Mf.Pcm, rate, channels)) transform.SetInputType(0, type, 0);
            outputBytes = transform.GetOutputStreamInfo(0).Size;
            transform.ProcessMessage(TMessageType.MessageNotifyBeginStreaming, 0);
            transform.ProcessMessage(TMessageType.MessageNotifyStartOfStream, 0);
        } catch {
            // Un constructor que falla no llega a Dispose: el transform y Media Foundation se sueltan aquí.
            transform?.Dispose();
            MFShutdown();
            throw;
        }
    }

    // PCM de 16 bits, little-endian e intercalado; count bytes de pcm.
    public void Encode(byte[] pcm, int count) {
        using var sample = MFCreateSample();
        using (var buffer = MFCreateMemoryBuffer(count)) {
            buffer.Lock(out var p, out _, out _);
            Marshal.Copy(pcm, 0, p, count);
            buffer.Unlock();
            buffer.CurrentLength = count;
            sample.AddBuffer(buffer);
        }
        // El tiempo avanza por las muestras que entran, no por el reloj.
        var duration = count / frameBytes * 10_000_000L / rate;
        sample.SampleTime = time;
        sample.SampleDuration = duration;
        time += duration;
        transform.ProcessInput(0, sample, 0);
        while (Pull());
    }

    // Devuelve false cuando el codificador pide más entrada.
    private bool Pull() {
        using var sample = MFCreateSample();
        using (var buffer = MFCreateMemoryBuffer(outputBytes))
            sample.AddBuffer(buffer);
        var data = new OutputDataBuffer { StreamID = 0, Sample = sample };
        try {
            var status = transform.ProcessOutput(0, 1, ref data, out _);
            if (status.Code == unchecked((int)0xC00D6D72)) return false;     // MF_E_TRANSFORM_NEED_MORE_INPUT
            status.CheckError();
            using var block = sample.ConvertToContiguousBuffer();
            block.Lock(out var p, out _, out var length);
            var frame = new byte[length];
            Marshal.Copy(p, frame, 0, length);
            block.Unlock();
            output(frame);
            return true;
        } finally {
            data.Events?.Dispose();
        }
    }

    private static IMFMediaType Type(Guid subtype, int rate, int channels) {
        var type = MFCreateMediaType();
        type.Set(Mf.MajorType, Mf.AudioType);
        type.Set(Mf.Subtype, subtype);
        type.Set(Mf.AudioBits, 16u);
        type.Set(Mf.AudioRate, (uint)rate);
        type.Set(Mf.AudioChannels, (uint)channels);
        return type;
    }

    private static IMFTransform Choose() {
        MFTEnumEx(Mf.AudioEncoder, FlagSync | FlagSort, null,
            new RegisterTypeInfo { GuidMajorType = Mf.AudioType, GuidSubtype = Mf.Aac }, out var list, out var count);
        var activations = Enumerable.Range(0, (int)count)
            .Select(i => new IMFActivate(Marshal.ReadIntPtr(list, i * IntPtr.Size))).ToArray();
        Marshal.FreeCoTaskMem(list);
        IMFTransform picked = null;
        // El primero que se deja activar gana; los demás sólo se sueltan.
        foreach (var activation in activations)
            using (activation)
                if (picked == null)
                    try { picked = activation.ActivateObject<IMFTransform>(); }
                    catch (SharpGen.Runtime.SharpGenException) { }
        return picked ?? throw new InvalidOperationException("Esta PC no tiene un codificador AAC.");
    }

    public void Dispose() {
        try { transform.ProcessMessage(TMessageType.MessageNotifyEndStreaming, 0); }
        catch (SharpGen.Runtime.SharpGenException) { }
        transform.Dispose();
        MFShutdown();
    }
}
