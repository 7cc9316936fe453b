using System.Runtime.InteropServices;
using Vortice.MediaFoundation;
using static Vortice.MediaFoundation.MediaFactory;

namespace EduShareEmisor;

/// <summary>
/// Codifica una imagen en H.264 con el codificador de la misma Windows. El codificador puede ser de
/// hardware o por software; esta clase trabaja igual con los dos. Los marcos llegan ya en NV12.
///
/// Cada codificador tiene su propio estilo a la entrada: el de hardware es asincrónico y avisa por eventos
/// cuándo quiere entrada y cuándo tiene salida; el de software es sincrónico y se vacía después de cada entrada.
///
/// Los cuadros se leen de la última captura siempre a la misma velocidad, aunque el video no cambie.
/// Cuando alguien solicita un cuadro clave, queda pendiente hasta ver uno; si no aparece a tiempo, se le
/// avisa al que lo pidió.
/// </summary>
internal sealed class Encoder : IDisposable
{
    const uint FlagSync = 0x00000001; // sincrónico: se mueve a la par del invocador
    const uint FlagAsync = 0x00000002; // asincrónico: recibe por eventos
    const uint FlagHardware = 0x00000004;
    const uint FlagSort = 0x00000040; // por prioridad, no por lo que diga la máquina
    // Los códigos numéricos no son parte del SDK de Vortice.
    const int NeedInput = 601; // METransformNeedInput
    const int HaveOutput = 602; // METransformHaveOutput
    const int DrainComplete = 603; // METransformDrainComplete
    const int ProvidesSamples = 0x100; // el codificador pone su propio buffer
    const int HighProfile = 100; // eAVEncH264VProfile_High
    const int CloseMs = 1000;
    const int Gop = 300;
    const int KeyGapMs = 500;
    const int KeyWaitMs = 1000;
    const int RepeatMs = 100;

    private readonly IMFTransform transform;
    private readonly ICodecApi? codec;
    private readonly bool asynchronous;
    private readonly Action<byte[]> output;
    private readonly Action keyMissed;
    // Lo último que llegó de la captura, en memoria propia.
    private readonly byte[] latest;
    private readonly AutoResetEvent wake = new(false);
    private readonly int streamBytes;
    private readonly bool providesSamples;
    private volatile bool closed, wantKey;
    private readonly object gate = new(); // latest, fresh y lastFed van juntos: desde Push u otro hilo pueden quedar revueltos
    private bool fresh, any;
    private int credits;
    private long lastKey, forcedAt;
    private long time;
    private long lastFed;
    private readonly long frameTime; // duración de un cuadro en unidades de 100 ns
    private readonly Thread feeder, listener;

    public string Name { get; }
    public byte[]? Headers { get; private set; }
    public int KeysServed, KeysMissed;

    /// <param name="output">Recibe el flujo H.264 en Annex-B, listo para meter en directo.</param>
    /// <param name="keyMissed">Un cuadro clave que nunca llegó: el que lo pidió le vuelve a hablar.</param>
    public Encoder(int width, int height, int fps, int kbps, Action<byte[]> output, Action keyMissed)
    {
        this.output = output;
        this.keyMissed = keyMissed;
        // NV12 holds a full-size luma plane plus a half-size chroma plane, so 1.5 bytes per pixel.
        // For example, 1280x720 gives 1,382,400 bytes. Push copies exactly this many bytes, so
        // every frame must be at least this long.
        latest = new byte[width * height * 3 / 2];
        // Media Foundation times are in 100 ns units. At 30 fps a frame lasts 333,333 units,
        // because the integer division drops the remainder.
        frameTime = 10_000_000 / fps;
        MFStartup();
        (transform, asynchronous, Name) = Choose(width, height, fps, kbps);
        // Las opciones se piden también para los de software: hay máquinas donde no hacen nada, y Set
        // se traga los errores en vez de caerse.
        codec = Marshal.GetObjectForIUnknown(transform.NativePointer) as ICodecApi;
        Set(Mf.BFrames, 0u);
        Set(Mf.RateControl, 0u); // velocidad constante: en vivo no se puede pagar el atraso de las otras dos
        Set(Mf.MeanBitrate, (uint)(kbps * 1000));
        Set(Mf.GopSize, (uint)Gop); // un cuadro clave cada 300 cuadros
        Set(Mf.LowLatency, true);
        var info = transform.GetOutputStreamInfo(0);
        providesSamples = (info.Flags & ProvidesSamples) != 0;
        // The output buffer must hold at least width*height bytes even when the encoder reports a
        // smaller or zero size, so a large key frame still fits in one buffer.
        streamBytes = Math.Max(info.Size, width * height);
        using (var mediaType = transform.GetOutputCurrentType(0))
        {
            Headers = Blob(mediaType, Mf.SequenceHeader); // lo PUEDE haber; al que llega tarde se le da
        }
        // The encoder must receive these two messages before the first ProcessInput, so the
        // threads start only after them.
        transform.ProcessMessage(TMessageType.MessageNotifyBeginStreaming, 0);
        transform.ProcessMessage(TMessageType.MessageNotifyStartOfStream, 0);

        feeder = new Thread(Feed) { IsBackground = true, Name = "cuadros" };
        feeder.Start();
        if (asynchronous)
        {
            listener = new Thread(Events) { IsBackground = true, Name = "encoder" };
            listener.Start();
        }
    }

    public void Bitrate(int kbps) => Set(Mf.MeanBitrate, (uint)(kbps * 1000));

    /// <summary>Deja el cuadro nuevo para que el alimentador lo tome en cuanto pueda.</summary>
    public void Push(byte[] nv12)
    {
        lock (gate)
        {
            Buffer.BlockCopy(nv12, 0, latest, 0, latest.Length);
            fresh = any = true;
        }
        wake.Set();
    }

    public void KeyFrame()
    {
        var now = Environment.TickCount64;
        // Requests within 500 ms of the last accepted one are dropped. A flood of key-frame
        // requests then forces at most two key frames per second.
        if (now - lastKey < KeyGapMs)
        {
            return;
        }
        lastKey = now;
        wantKey = true;
        lock (gate)
        {
            // Marking the held image as fresh lets it be fed at once carrying the forced key
            // frame. Nothing is marked before the first capture.
            fresh = any; // lo que se tenía se le manda una vez más: si no, espera hasta que cambie
            // CompareExchange only starts the clock when no request is pending. A second request
            // does not extend the wait of the first.
            if (any) Interlocked.CompareExchange(ref forcedAt, now, 0); // y cuenta desde el que se le da
        }
        wake.Set();
    }

    // Corre a la par del codificador. Al sincrónico se le saca todo después de cada entrada; al
    // asincrónico el permiso llega por evento (NeedInput).
    void Feed()
    {
        while (!closed)
        {
            // The wait is bounded even without any signal, so still frames keep being repeated and
            // key-frame timeouts keep being checked.
            wake.WaitOne(UntilRepeat()); // aunque no pase nada, mientras haya imagen hay que alimentarlo
            CheckKey();
            RepeatIfStill();
            while (!closed)
            {
                CheckKey(); // también adentro
                // The asynchronous encoder accepts input only after a NeedInput event. Each event
                // grants exactly one sample, and with no credit the loop waits for the next event.
                if (asynchronous && Volatile.Read(ref credits) == 0)
                {
                    break;
                }
                using var sample = TakeSample();
                if (sample is null)
                {
                    break; // en cola esto queda a la espera y despierta el siguiente cuadro
                }
                // The key-frame flag is set right before the sample that should carry it. Setting
                // it earlier could spend it on nothing.
                if (wantKey)
                {
                    wantKey = false;
                    Set(Mf.ForceKeyFrame, 1u);
                }
                if (asynchronous)
                {
                    // The credit is taken before ProcessInput, so a NeedInput event arriving
                    // during the call is counted against the next sample and not lost.
                    Interlocked.Decrement(ref credits);
                }
                transform.ProcessInput(0, sample, 0);
                if (!asynchronous)
                {
                    // The synchronous encoder is drained after every input. Otherwise its output
                    // would pile up and it would refuse further input.
                    Drain();
                }
            }
        }
    }

    // Cuando no cambia nada el codificador no entrega nada, y el espectador se queda con lo último
    // hasta que lo ve. Por eso el mismo cuadro se repite cada cierto tiempo.
    int UntilRepeat()
    {
        // This gives the time left until a repeat is due, clamped to 10..100 ms. For example, with
        // lastFed at 1000 and now at 1030, it waits 70 ms. The floor of 10 keeps the loop from
        // spinning when a repeat is already overdue.
        lock (gate) return any ? (int)Math.Clamp(lastFed + RepeatMs - Environment.TickCount64, 10, RepeatMs) : RepeatMs;
    }

    // Con un cuadro de diferencia se repite cuando toca, y nada más.
    void RepeatIfStill()
    {
        // An unchanged image is re-fed once per 100 ms. A new capture sets fresh on its own
        // through Push.
        lock (gate) if (any && Environment.TickCount64 - lastFed >= RepeatMs) fresh = true;
    }

    IMFSample? TakeSample()
    {
        lock (gate)
        {
            if (!fresh)
            {
                return null;
            }
            fresh = false; // este ya se tomó; uno nuevo lo vuelve a poner
            // lastFed is stamped under the same lock as fresh, so the repeat timer always counts
            // from the last sample actually taken.
            lastFed = Environment.TickCount64;
            // Se copia a memoria del sistema.
            using var buffer = MFCreateMemoryBuffer(latest.Length);
            buffer.Lock(out var p, out _, out _);
            Marshal.Copy(latest, 0, p, latest.Length);
            buffer.Unlock();
            // Without CurrentLength the buffer reads as empty to the encoder.
            buffer.CurrentLength = latest.Length;
            var sample = MFCreateSample();
            sample.AddBuffer(buffer);
            // Timestamps advance by one frame per fed sample, repeats included, not by wall-clock
            // time. They therefore stay strictly increasing.
            sample.SampleTime = time;
            sample.SampleDuration = frameTime;
            time += frameTime;
            return sample;
        }
    }

    // Sólo para los asincrónicos: espera los eventos del codificador.
    void Events()
    {
        using var events = transform.QueryInterface<IMFMediaEventGenerator>();
        try
        {
            while (!closed)
            {
                using var ev = events.GetEvent(0);
                int type = (int)ev.EventType;
                if (type == DrainComplete)
                {
                    return;
                }
                if (type == NeedInput)
                {
                    // Each NeedInput adds one credit and wakes the feeder to use it.
                    Interlocked.Increment(ref credits);
                    wake.Set();
                }
                else if (type == HaveOutput)
                {
                    Pull();
                }
            }
        }
        catch (SharpGen.Runtime.SharpGenException) when (closed)
        {
            // Quien cierra manda "drenar" y el evento de fin llega ajeno; el salto lo suelta.
        }
    }

    void Drain()
    {
        while (Pull())
        {
        }
    }

    // Devuelve false cuando el codificador no tiene nada más por ahora.
    bool Pull()
    {
        // Una sola salida: el codificador tiene un solo flujo.
        var db = new OutputDataBuffer { StreamID = 0 };
        IMFSample? allocated = null;
        if (!providesSamples)
        {
            allocated = MFCreateSample();
            using var b = MFCreateMemoryBuffer(streamBytes);
            allocated.AddBuffer(b);
            db.Sample = allocated;
        }
        try
        {
            var result = transform.ProcessOutput(ProcessOutputFlags.None, 1, ref db, out _);
            if (result.Code == unchecked((int)0xC00D6D72)) // MF_E_TRANSFORM_NEED_MORE_INPUT
            {
                return false;
            }
            if (result.Code == unchecked((int)0xC00D6D61)) // MF_E_TRANSFORM_STREAM_CHANGE
            {
                // After a stream change the first available output type is taken. Returning true
                // keeps Drain pulling.
                using var type = transform.GetOutputAvailableType(0, 0);
                transform.SetOutputType(0, type, 0);
                return true;
            }
            result.CheckError();
            // With no sample to read, there is nothing to send, but the call still counts as
            // progress.
            if (db.Sample is null)
            {
                return true; // el codificador se quedó con él
            }
            using var contiguous = db.Sample.ConvertToContiguousBuffer();
            contiguous.Lock(out var ptr, out _, out var length);
            var bytes = new byte[length];
            Marshal.Copy(ptr, bytes, 0, length);
            contiguous.Unlock();
            // The Exchange makes sure only one path clears a pending request. A key frame that
            // lands after CheckKey has already timed it out is not counted as served.
            if (Interlocked.Read(ref forcedAt) != 0 && AnnexB.HasIdr(bytes) && Interlocked.Exchange(ref forcedAt, 0) != 0)
            {
                KeysServed++; // el cuadro clave salió: la solicitud terminó de verdad
            }
            output(bytes);
            return true;
        }
        finally
        {
            db.Events?.Dispose();
            // Only a sample the encoder supplied is disposed here. The one allocated above is
            // disposed on the next line, so it is never released twice.
            if (db.Sample is not null && db.Sample != allocated)
            {
                db.Sample.Dispose();
            }
            allocated?.Dispose();
        }
    }

    // El cuadro clave pedido no llegó a tiempo: se le avisa al que lo pidió.
    void CheckKey()
    {
        var at = Interlocked.Read(ref forcedAt);
        if (at == 0 || Environment.TickCount64 - at <= KeyWaitMs)
        {
            return;
        }
        // This clears the request only if it is still the same one. If Pull served it in between,
        // nothing is reported.
        if (Interlocked.CompareExchange(ref forcedAt, 0, at) != at)
        {
            return; // ya se atendió entre medio del salto: no se le vuelve a hablar al conector por nada
        }
        KeysMissed++;
        keyMissed.Invoke();
    }

    void Set(Guid api, object value)
    {
        try
        {
            codec?.SetValue(ref api, ref value);
        }
        catch (Exception ex) when (ex is COMException or ArgumentException)
        {
            // El código lo ignora en vez de caerse: estas opciones no son imprescindibles para transmitir.
        }
    }

    static (IMFTransform, bool, string) Choose(int width, int height, int fps, int kbps)
    {
        // Primero los de hardware, después los de software.
        foreach (bool hardware in new[] { true, false })
        {
            // Hardware encoders are enumerated as asynchronous and software ones as synchronous.
            // That is why "hardware" doubles as the asynchronous flag.
            var activations = Enumerate(hardware ? FlagHardware | FlagAsync | FlagSort : FlagSync | FlagSort);
            foreach (var activate in activations)
            {
                using (activate)
                {
                    IMFTransform? t = null;
                    try
                    {
                        t = activate.ActivateObject<IMFTransform>();
                        if (hardware)
                        {
                            // Sólo el de hardware es asincrónico, y hay que desbloquearlo antes de usarlo.
                            using var attributes = t.Attributes;
                            // An asynchronous encoder rejects calls until this attribute is set,
                            // so it must come before SetTypes.
                            attributes.Set(Mf.AsyncUnlock, 1u);
                        }
                        SetTypes(t, width, height, fps, kbps);
                        // Las activaciones que quedan sin probar también se sueltan.
                        foreach (var rest in activations.SkipWhile(a => a != activate).Skip(1))
                        {
                            rest.Dispose();
                        }
                        return (t, hardware, activate.GetString(new Guid("314ffbae-5b41-4c95-9c19-4e7d586face3")));
                    }
                    catch (SharpGen.Runtime.SharpGenException)
                    {
                        // Hay máquinas con un codificador listado que no pasa la prueba completa; se suelta y se prueba el que sigue.
                        t?.Dispose();
                    }
                }
            }
        }
        throw new InvalidOperationException("Esta PC no tiene un codificador H.264.");
    }

    // El orden importa: el codificador no acepta entrada si no se le pone primero un tipo de salida
    // que sí le sirva.
    static void SetTypes(IMFTransform t, int width, int height, int fps, int kbps)
    {
        // Size and rate are packed as two 32-bit halves. For example, 1280x720 becomes width in
        // the high word and 720 in the low word, and 30 fps becomes 30/1.
        ulong size = ((ulong)width << 32) | (uint)height;
        ulong rate = ((ulong)fps << 32) | 1;
        using (var output = MFCreateMediaType())
        {
            output.Set(Mf.MajorType, Mf.VideoType);
            output.Set(Mf.Subtype, Mf.H264);
            output.Set(Mf.FrameSize, size);
            output.Set(Mf.FrameRate, rate);
            output.Set(Mf.PixelAspect, ((ulong)1 << 32) | 1);
            // 2 marks the video as progressive, matching on input and output.
            output.Set(Mf.Interlace, 2u);
            output.Set(Mf.AverageBitrate, (uint)(kbps * 1000));
            // Perfil alto.
            output.Set(Mf.Profile, (uint)HighProfile);
            t.SetOutputType(0, output, 0);
        }
        using (var input = MFCreateMediaType())
        {
            input.Set(Mf.MajorType, Mf.VideoType);
            input.Set(Mf.Subtype, Mf.Nv12Format);
            input.Set(Mf.FrameSize, size);
            input.Set(Mf.FrameRate, rate);
            input.Set(Mf.PixelAspect, ((ulong)1 << 32) | 1);
            input.Set(Mf.Interlace, 2u);
            t.SetInputType(0, input, 0);
        }
    }

    static IMFActivate[] Enumerate(uint flags)
    {
        var info = new RegisterTypeInfo
        {
            GuidMajorType = Mf.VideoType,
            GuidSubtype = Mf.H264,
        };
        MFTEnumEx(Mf.Category, flags, null, info, out nint list, out uint count);
        // The list is an array of COM pointers. Each is wrapped before the array itself is freed
        // with FreeCoTaskMem.
        var result = Enumerable.Range(0, (int)count).Select(i => new IMFActivate(Marshal.ReadIntPtr(list, i * IntPtr.Size))).ToArray();
        Marshal.FreeCoTaskMem(list);
        return result;
    }

    static byte[]? Blob(IMFMediaType type, Guid key)
    {
        try
        {
            return type.GetBlob(key);
        }
        catch (SharpGen.Runtime.SharpGenException)
        {
            return null;
        }
    }

    // No cierra el codificador de golpe: al asincrónico se le pide drenar y se espera a que el oyente
    // termine con lo que viene en camino.
    //
    // Cuando algún hilo no termina a tiempo no se libera; lo que quede lo recoge Windows al salir.
    public void Dispose()
    {
        // closed is set before waking the feeder so its loop exits instead of waiting again.
        closed = true;
        wake.Set();
        feeder.Join(CloseMs);
        try
        {
            if (listener is not null)
            {
                // The drain makes the encoder emit DrainComplete, which ends the listener's loop.
                transform.ProcessMessage(TMessageType.MessageCommandDrain, 0);
                listener.Join(CloseMs); // el que queda espera en GetEvent, y el drenado lo desenreda
            }
            transform.ProcessMessage(TMessageType.MessageNotifyEndStreaming, 0);
            // The transform is released only when no thread can still be calling into it.
            if (listener?.IsAlive != true && !feeder.IsAlive)
            {
                // El envoltorio de ICodecAPI tiene su propia referencia al codificador.
                if (codec is not null)
                {
                    Marshal.ReleaseComObject(codec);
                }
                transform.Dispose();
                MFShutdown();
            }
        }
        catch (SharpGen.Runtime.SharpGenException)
        {
        }
    }

    // ICodecAPI: para fijar las opciones del codificador.
    [ComImport]
    [Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface ICodecApi
    {
        void IsSupported(ref Guid api);
        void IsModifiable(ref Guid api);
        void GetParameterRange(ref Guid api, out object min, out object max, out object step);
        void GetParameterValues(ref Guid api, out IntPtr values, out uint count);
        void GetDefaultValue(ref Guid api, out object value);
        void GetValue(ref Guid api, out object value);
        void SetValue(ref Guid api, [In] ref object value);
    }
}
