using System.Runtime.InteropServices;
using Vortice.MediaFoundation;
using static Vortice.MediaFoundation.MediaFactory;

namespace EduShareEmisor;

// El decodificador vive del lado del profesor: cada unidad que la pizarra le manda de regreso
// se vuelve un fotograma listo para dibujar. Usa un MFT síncrono con salida NV12.
internal sealed class Decoder : IDisposable {
    private const uint FlagSync = 0x1;      // MFT_ENUM_FLAG_SYNCMFT
    private const uint FlagSort = 0x40;     // MFT_ENUM_FLAG_SORTANDFILTER
    private readonly IMFTransform transform;
    private readonly Frame frame;
    private int stride, rows, width, height, bytes;

    public Decoder(Frame frame) {
        this.frame = frame;
        MFStartup(false);
        try {
            transform = Choose();
            // LowLatency asks the MFT to emit each frame as soon as it is decoded instead of
            // holding frames for reordering.
            using (var attributes = transform.Attributes) attributes.Set(Mf.LowLatency, 1u);
            using (var input = MFCreateMediaType()) {
                input.Set(Mf.MajorType, Mf.VideoType);
                input.Set(Mf.Subtype, Mf.H264);
                transform.SetInputType(0, input, 0);
            }
            // The output type can only be chosen after the input type is set, because the MFT
            // lists its outputs based on the input.
            PickOutput();
            transform.ProcessMessage(TMessageType.MessageNotifyBeginStreaming, 0);
            transform.ProcessMessage(TMessageType.MessageNotifyStartOfStream, 0);
        } catch {
            // The transform is released and Media Foundation shut down before rethrowing, because
            // a failed constructor means Dispose is never called.
            transform?.Dispose();
            MFShutdown();
            throw;
        }
    }

    public void Decode(byte[] unit) {
        using var sample = MFCreateSample();
        // Copies the whole unit into a new buffer; CurrentLength must be set or the MFT sees an
        // empty buffer.
        using (var buffer = MFCreateMemoryBuffer(unit.Length)) {
            buffer.Lock(out var p, out _, out _);
            Marshal.Copy(unit, 0, p, unit.Length);
            buffer.Unlock();
            buffer.CurrentLength = unit.Length;
            sample.AddBuffer(buffer);
        }
        try {
            transform.ProcessInput(0, sample, 0);
        } catch (SharpGen.Runtime.SharpGenException e) when (e.HResult == NotAccepting) {
            // si no acepta la unidad, se saca todo lo retenido y se vuelve a intentar
            Drain();
            transform.ProcessInput(0, sample, 0);
        }
        // Each unit is followed by a full drain, so frames reach the callback in the same call
        // that fed the input.
        Drain();
    }

    // Saca todo lo que el transform tenga listo.
    private void Drain() {
        while (Pull());
    }

    // El plano se entrega mientras el búfer está bloqueado: quien lo recibe lo usa antes de volver.
    private bool Pull() {
        using var output = MFCreateSample();
        // The sample is provided here because a synchronous software MFT expects the caller to
        // supply the output buffer; bytes comes from the last PickOutput.
        using (var planes = MFCreateMemoryBuffer(bytes))
            output.AddBuffer(planes);

        var data = new OutputDataBuffer { StreamID = 0, Sample = output };
        try {
            var status = transform.ProcessOutput(0, 1, ref data, out _);
            if (status.Code == unchecked((int)0xC00D6D72)) return false;     // MF_E_TRANSFORM_NEED_MORE_INPUT
            if (status.Code == unchecked((int)0xC00D6D61)) {                 // MF_E_TRANSFORM_STREAM_CHANGE
                // After a stream change the new output type must be set before output can resume;
                // returning true makes Drain pull again with the new sizes.
                PickOutput();
                return true;
            }
            status.CheckError();

            using var block = output.ConvertToContiguousBuffer();
            block.Lock(out nint plane, out _, out var length);
            try {
                // NV12 takes stride*rows for Y plus half that for interleaved UV; 1920x1088 with
                // stride 1920 gives 3133440 bytes. Shorter buffers are skipped.
                if (length >= stride * rows * 3 / 2) frame(plane, stride, rows, width, height);
            } finally {
                block.Unlock();
            }
            return true;
        }
        finally {
            data.Events?.Dispose();
        }
    }

    // Elige la salida NV12 y toma de ella el paso, el tamaño y la zona visible.
    private void PickOutput() {
        // The loop exits only when NV12 is found; if the MFT runs out of types,
        // GetOutputAvailableType throws.
        for (var i = 0; ; i++) {
            using var type = transform.GetOutputAvailableType(0, i);
            if (type.GetGUID(Mf.Subtype) != Mf.Nv12Format) continue;
            transform.SetOutputType(0, type, 0);
            var size = type.GetUInt64(Mf.FrameSize);
            // FrameSize packs width in the high 32 bits and height in the low 32 bits.
            var cols = (int)(size >> 32);
            rows = (int)size;
            stride = cols;
            // DefaultStride is negative for bottom-up images, so its absolute value is used;
            // without the attribute stride stays equal to the coded width.
            try { stride = Math.Abs((int)type.GetUInt32(DefaultStride)); } catch (SharpGen.Runtime.SharpGenException) { }
            (width, height) = (cols, rows);
            try {
                // 16 bytes: desplazamiento x, desplazamiento y, ancho y después alto en píxeles.
                var blob = type.GetBlob(DisplayAperture);
                if (blob.Length >= 16) (width, height) = (BitConverter.ToInt32(blob, 8), BitConverter.ToInt32(blob, 12));
            } catch (SharpGen.Runtime.SharpGenException) { }
            (width, height) = (Math.Clamp(width, 0, Math.Min(cols, stride)), Math.Clamp(height, 0, rows));
            // Uses the MFT's requested size if it is larger than the computed NV12 size.
            bytes = Math.Max(transform.GetOutputStreamInfo(0).Size, stride * rows * 3 / 2);
            break;
        }
    }

    private const int NotAccepting = unchecked((int)0xC00D36B5);    // MF_E_NOTACCEPTING
    private static readonly Guid DecoderCategory = new("d6c02d4b-6833-45b4-971a-05a4b04bab91");
    private static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    private static readonly Guid DisplayAperture = new("d7388766-18fe-48c6-a177-ee894867c8c4");

    public delegate void Frame(nint nv12, int stride, int rows, int width, int height);

    private static IMFTransform Choose() {
        MFTEnumEx(DecoderCategory, FlagSync | FlagSort,
            new RegisterTypeInfo { GuidMajorType = Mf.VideoType, GuidSubtype = Mf.H264 },
            null, out var list, out var count);
        var activations = Enumerable.Range(0, (int)count)
            .Select(i => new IMFActivate(Marshal.ReadIntPtr(list, i * IntPtr.Size))).ToArray();
        // The array of pointers is freed once each one has been wrapped; each activation is then
        // released by its own using.
        Marshal.FreeCoTaskMem(list);
        IMFTransform? picked = null;
        // Activations come sorted by FlagSort, so the first one that activates wins; later ones
        // are only released.
        foreach (var activation in activations)
            using (activation)
                if (picked == null)
                    try { picked = activation.ActivateObject<IMFTransform>(); }
                    catch (SharpGen.Runtime.SharpGenException) { }
        return picked ?? throw new InvalidOperationException("Esta PC no tiene un decodificador H.264.");
    }

    public void Dispose() {
        // EndStreaming can fail on an MFT that is already broken; that is ignored so the transform
        // is still released.
        try { transform.ProcessMessage(TMessageType.MessageNotifyEndStreaming, 0); }
        catch (SharpGen.Runtime.SharpGenException) { }
        transform.Dispose();
        MFShutdown();
    }
}
