// Hace las veces de Windows Media Foundation (Vortice.MediaFoundation) en esta máquina sin Windows ni
// tarjeta de video: sólo lo que llaman Encoder, Decoder y AacEncoder. Los códecs son de mentira y por
// software (sincrónicos): el "H.264" lleva cada cuadro NV12 comprimido con Deflate y el "AAC" lleva las
// muestras tal cual. Ver DESIGN.md, "Stand-ins".
using System.IO.Compression;
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public enum TMessageType {
    MessageCommandDrain = 1,
    MessageNotifyBeginStreaming = 0x10000000,
    MessageNotifyEndStreaming = 0x10000001,
    MessageNotifyStartOfStream = 0x10000003,
}

[Flags]
public enum ProcessOutputFlags { None = 0 }

public struct RegisterTypeInfo {
    public Guid GuidMajorType, GuidSubtype;
}

public struct OutputStreamInfo {
    public int Flags, Size;
}

public struct OutputDataBuffer {
    public int StreamID, Status;
    public IMFSample Sample;
    public IDisposable Events; // nunca trae nada
}

// Cuenta referencias como COM: el último Dispose suelta lo que tenga.
public class ComObject : IDisposable {
    private int refs = 1;

    // Es un objeto .NET: quien busque ICodecAPI en él no lo encuentra.
    public nint NativePointer => Marshal.GetIUnknownForObject(this);

    internal void AddRef() => Interlocked.Increment(ref refs);

    public void Dispose() {
        if (Interlocked.Decrement(ref refs) == 0) Release();
    }

    protected virtual void Release() { }

    public T QueryInterface<T>() where T : ComObject {
        if (this is not T t) throw Error(0x80004002); // E_NOINTERFACE
        AddRef();
        return t;
    }

    internal static SharpGenException Error(uint code) => new(new Result(code));
}

public class IMFAttributes : ComObject {
    internal Dictionary<Guid, object> values = new();

    public void Set<T>(Guid key, T value) => values[key] = value;
    public Guid GetGUID(Guid key) => Get<Guid>(key);
    public uint GetUInt32(Guid key) => Get<uint>(key);
    public ulong GetUInt64(Guid key) => Get<ulong>(key);
    public byte[] GetBlob(Guid key) => Get<byte[]>(key);
    public string GetString(Guid key) => Get<string>(key);

    private T Get<T>(Guid key) => values.TryGetValue(key, out var v) && v is T t ? t : throw Error(0xC00D36E6); // MF_E_ATTRIBUTENOTFOUND
}

public sealed class IMFMediaType : IMFAttributes {
    internal IMFMediaType Copy() => new() { values = new(values) };
}

public sealed class IMFMediaBuffer : ComObject {
    private readonly int max;
    private readonly nint data;

    internal IMFMediaBuffer(int max) {
        this.max = max;
        data = Marshal.AllocHGlobal(max);
    }

    public int CurrentLength { get; set; }

    public void Lock(out nint buffer, out int maxLength, out int currentLength) {
        (buffer, maxLength, currentLength) = (data, max, CurrentLength);
    }

    public void Unlock() { }

    protected override void Release() => Marshal.FreeHGlobal(data);

    internal byte[] Read() {
        var bytes = new byte[CurrentLength];
        Marshal.Copy(data, bytes, 0, bytes.Length);
        return bytes;
    }

    internal void Write(byte[] bytes) {
        if (bytes.Length > max) throw Error(0xC00D36B1); // MF_E_BUFFERTOOSMALL
        Marshal.Copy(bytes, 0, data, bytes.Length);
        CurrentLength = bytes.Length;
    }
}

public sealed class IMFSample : ComObject {
    private readonly List<IMFMediaBuffer> buffers = new();

    public long SampleTime { get; set; }
    public long SampleDuration { get; set; }

    public void AddBuffer(IMFMediaBuffer buffer) {
        buffer.AddRef();
        buffers.Add(buffer);
    }

    // Aquí cada muestra tiene un solo búfer.
    public IMFMediaBuffer ConvertToContiguousBuffer() {
        buffers[0].AddRef();
        return buffers[0];
    }

    protected override void Release() => buffers.ForEach(b => b.Dispose());
}

// Sólo para compilar: los transforms de aquí son sincrónicos y no dan eventos.
public sealed class IMFMediaEventGenerator : ComObject {
    public IMFMediaEvent GetEvent(int flags) => throw Error(0x80004001); // E_NOTIMPL
}

public sealed class IMFMediaEvent : ComObject {
    public int EventType => 0;
}

public sealed class IMFActivate : IMFAttributes {
    private readonly Func<IMFTransform> make;

    internal IMFActivate(string name, Func<IMFTransform> make) {
        this.make = make;
        values[MediaFactory.FriendlyName] = name;
    }

    // El puntero es el GCHandle que dejó MFTEnumEx en la lista.
    public IMFActivate(nint pointer) {
        var handle = GCHandle.FromIntPtr(pointer);
        var source = (IMFActivate)handle.Target;
        handle.Free();
        (make, values) = (source.make, source.values);
    }

    public T ActivateObject<T>() where T : class => (T)(object)make();
}

// Lo común de los tres: lo que entra se vuelve salidas que esperan en cola a ProcessOutput.
public abstract class IMFTransform : ComObject {
    private readonly IMFAttributes attributes = new();
    private readonly Queue<byte[]> ready = new();
    protected IMFMediaType output;
    protected bool fresh = true, changed;

    public IMFAttributes Attributes {
        get {
            attributes.AddRef();
            return attributes;
        }
    }

    public virtual void SetInputType(int stream, IMFMediaType type, int flags) { }
    public virtual void SetOutputType(int stream, IMFMediaType type, int flags) => output = type.Copy();
    public IMFMediaType GetOutputCurrentType(int stream) => output?.Copy() ?? throw Error(0xC00D6D60); // MF_E_TRANSFORM_TYPE_NOT_SET
    public virtual IMFMediaType GetOutputAvailableType(int stream, int index) => throw Error(0xC00D36B9); // MF_E_NO_MORE_TYPES
    public virtual OutputStreamInfo GetOutputStreamInfo(int stream) => default;

    public void ProcessMessage(TMessageType message, nuint param) {
        if (message == TMessageType.MessageNotifyStartOfStream) fresh = true;
    }

    public void ProcessInput(int stream, IMFSample sample, int flags) {
        using var buffer = sample.ConvertToContiguousBuffer();
        Input(buffer.Read());
    }

    protected abstract void Input(byte[] data);

    protected void Emit(byte[] data) => ready.Enqueue(data);

    // Sin muestra del que llama, el transform pone la suya.
    public Result ProcessOutput(ProcessOutputFlags flags, int count, ref OutputDataBuffer buffer, out int status) {
        status = 0;
        if (changed) {
            changed = false;
            return 0xC00D6D61; // MF_E_TRANSFORM_STREAM_CHANGE
        }
        if (ready.Count == 0) return 0xC00D6D72; // MF_E_TRANSFORM_NEED_MORE_INPUT
        var data = ready.Dequeue();
        if (buffer.Sample == null) {
            buffer.Sample = new IMFSample();
            using var own = new IMFMediaBuffer(data.Length);
            buffer.Sample.AddBuffer(own);
        }
        using var target = buffer.Sample.ConvertToContiguousBuffer();
        target.Write(data);
        return 0;
    }
}

// "H.264": SPS (ancho y alto) y PPS al empezar cada flujo; cada cuadro, un IDR con el NV12 en Deflate.
internal sealed class H264Encoder : IMFTransform {
    private byte[] headers;

    public override OutputStreamInfo GetOutputStreamInfo(int stream) => new() { Flags = 0x100 }; // MFT_OUTPUT_STREAM_PROVIDES_SAMPLES

    public override void SetOutputType(int stream, IMFMediaType type, int flags) {
        base.SetOutputType(stream, type, flags);
        var size = output.GetUInt64(MediaFactory.FrameSize);
        headers = [.. Nal(0x67, [(byte)(size >> 40), (byte)(size >> 32), (byte)(size >> 8), (byte)size]), .. Nal(0x68, [])];
        output.values[MediaFactory.SequenceHeader] = headers;
    }

    protected override void Input(byte[] frame) {
        var packed = new MemoryStream();
        using (var deflate = new DeflateStream(packed, CompressionLevel.Fastest)) deflate.Write(frame, 0, frame.Length);
        var idr = Nal(0x65, packed.ToArray());
        Emit(fresh ? [.. headers, .. idr] : idr);
        fresh = false;
    }

    // Código de inicio de 4 bytes y 03 tras 00 00 cuando sigue un byte <= 03 (y al final tras un 00).
    private static byte[] Nal(byte header, byte[] payload) {
        var nal = new MemoryStream();
        nal.Write([0, 0, 0, 1, header], 0, 5);
        var zeros = 0;
        foreach (var b in payload) {
            if (zeros >= 2 && b <= 3) {
                nal.WriteByte(3);
                zeros = 0;
            }
            nal.WriteByte(b);
            zeros = b == 0 ? zeros + 1 : 0;
        }
        if (zeros > 0) nal.WriteByte(3);
        return nal.ToArray();
    }
}

// El inverso: NV12 en el búfer del que llama; un SPS con otro tamaño avisa del cambio de flujo.
internal sealed class H264Decoder : IMFTransform {
    private int width, height;

    public override OutputStreamInfo GetOutputStreamInfo(int stream) => new() { Size = width * height * 3 / 2 };

    public override IMFMediaType GetOutputAvailableType(int stream, int index) {
        if (index > 0) return base.GetOutputAvailableType(stream, index);
        var type = new IMFMediaType();
        type.Set(MediaFactory.MajorType, MediaFactory.Video);
        type.Set(MediaFactory.Subtype, MediaFactory.Nv12);
        type.Set(MediaFactory.FrameSize, ((ulong)width << 32) | (uint)height);
        return type;
    }

    protected override void Input(byte[] unit) {
        foreach (var nal in Split(unit)) {
            var type = nal[0] & 0x1F;
            if (type == 7) {
                var (w, h) = (nal[1] << 8 | nal[2], nal[3] << 8 | nal[4]);
                changed |= (w, h) != (width, height);
                (width, height) = (w, h);
            } else if (type == 5) {
                var frame = new byte[width * height * 3 / 2];
                using var inflate = new DeflateStream(new MemoryStream(nal, 1, nal.Length - 1), CompressionMode.Decompress);
                for (int n = 0, r; n < frame.Length && (r = inflate.Read(frame, n, frame.Length - n)) > 0; n += r) { }
                Emit(frame);
            }
        }
    }

    // Parte la unidad en NAL (cabecera y carga) y quita los 03 de prevención.
    private static IEnumerable<byte[]> Split(byte[] unit) {
        List<byte> nal = null;
        var zeros = 0;
        foreach (var b in unit) {
            if (b == 0) {
                zeros++;
                continue;
            }
            if (zeros >= 2 && b == 1) {
                if (nal != null) yield return nal.ToArray();
                nal = new();
            } else {
                nal?.AddRange(new byte[zeros]);
                if (zeros < 2 || b != 3) nal?.Add(b);
            }
            zeros = 0;
        }
        if (nal != null) yield return nal.ToArray();
    }
}

// "AAC": un cuadro por cada 1024 muestras de cada canal, con el PCM de 16 bits tal cual.
internal sealed class AacCodec : IMFTransform {
    private readonly List<byte> pending = new();

    private int FrameBytes => 1024 * 2 * (int)output.GetUInt32(MediaFactory.Channels);

    public override OutputStreamInfo GetOutputStreamInfo(int stream) => new() { Size = FrameBytes };

    protected override void Input(byte[] pcm) {
        pending.AddRange(pcm);
        for (var n = FrameBytes; pending.Count >= n; pending.RemoveRange(0, n)) Emit(pending.GetRange(0, n).ToArray());
    }
}

public static class MediaFactory {
    // Las claves que el sustituto lee o escribe (copias de las del SDK).
    internal static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f"); // MF_MT_MAJOR_TYPE
    internal static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5"); // MF_MT_SUBTYPE
    internal static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71"); // MFMediaType_Video
    internal static readonly Guid Nv12 = new("3231564e-0000-0010-8000-00aa00389b71"); // MFVideoFormat_NV12
    internal static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d"); // MF_MT_FRAME_SIZE
    internal static readonly Guid SequenceHeader = new("3c036de7-3ad0-4c9e-9216-ee6d6ac21cb3"); // MF_MT_MPEG_SEQUENCE_HEADER
    internal static readonly Guid Channels = new("37e48bf5-645e-4c5b-89de-ada9e29b696a"); // MF_MT_AUDIO_NUM_CHANNELS
    internal static readonly Guid FriendlyName = new("314ffbae-5b41-4c95-9c19-4e7d586face3"); // MFT_FRIENDLY_NAME_Attribute

    private static readonly (Guid Category, string Name, Func<IMFTransform> Make)[] all = [
        (new("f79eac7d-e545-4387-bdee-d647d7bde42a"), "H264 Encoder MFT (sustituto)", () => new H264Encoder()),
        (new("d6c02d4b-6833-45b4-971a-05a4b04bab91"), "Microsoft H264 Video Decoder MFT (sustituto)", () => new H264Decoder()),
        (new("91c64bd0-f91e-4d8c-9276-db248279d975"), "Microsoft AAC Audio Encoder MFT (sustituto)", () => new AacCodec()),
    ];

    public static void MFStartup(bool lite = false) { }
    public static void MFShutdown() { }
    public static IMFMediaType MFCreateMediaType() => new();
    public static IMFSample MFCreateSample() => new();
    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => new(maxLength);

    // Sin tarjeta de video: con la bandera de hardware (0x4) no hay ninguno.
    public static void MFTEnumEx(Guid category, uint flags, RegisterTypeInfo? input, RegisterTypeInfo? output, out nint activates, out uint count) {
        var found = all.Where(t => t.Category == category && (flags & 4) == 0).ToArray();
        count = (uint)found.Length;
        activates = Marshal.AllocCoTaskMem((found.Length + 1) * IntPtr.Size);
        for (var i = 0; i < found.Length; i++)
            Marshal.WriteIntPtr(activates, i * IntPtr.Size, GCHandle.ToIntPtr(GCHandle.Alloc(new IMFActivate(found[i].Name, found[i].Make))));
    }
}
