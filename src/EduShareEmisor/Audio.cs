using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace EduShareEmisor;

/// <summary>
/// Toma lo que suena en la PC (la captura de retorno de WASAPI sobre la salida predeterminada) y lo
/// entrega en bloques PCM de 16 bits, 48 kHz, estéreo; o en cuadros AAC desde que la pizarra los pide.
/// Si se pide, deja la PC en silencio mientras dura y al final devuelve el silencio como estaba.
/// </summary>
internal sealed class Audio : IDisposable
{
    const int Rate = 48000;

    private readonly Action<byte, byte[]> send;
    private readonly bool mutePc;
    private MMDevice device;
    private WasapiLoopbackCapture capture;
    private BufferedWaveProvider captured;
    private ISampleProvider source;
    private float[] samples = [];
    private bool? wasMuted;
    private volatile bool wantAac;
    private AacEncoder aac;

    public int Frames { get; private set; }
    public string Codec => wantAac ? "AAC" : "PCM";
    /// <summary>La muestra más fuerte que pasó, de 0 a 1.</summary>
    public double Peak { get; private set; }

    public Audio(Action<byte, byte[]> send, bool mutePc)
    {
        this.send = send;
        this.mutePc = mutePc;
    }

    /// <summary>Falso solo cuando la PC no tiene salida de sonido; cualquier otro problema se lanza.</summary>
    public bool Start()
    {
        using (var devices = new MMDeviceEnumerator())
        {
            if (!devices.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
                return false;
            device = devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        }
        if (mutePc)
        {
            wasMuted = device.AudioEndpointVolume.Mute;
            device.AudioEndpointVolume.Mute = true;
        }
        capture = new WasapiLoopbackCapture(device);
        // Lo capturado (casi siempre float de 32 bits) pasa a muestras float; se remuestrea solo si
        // la salida corre a otra frecuencia.
        captured = new BufferedWaveProvider(capture.WaveFormat) { ReadFully = false, DiscardOnBufferOverflow = true };
        source = captured.ToSampleProvider();
        if (source.WaveFormat.SampleRate != Rate)
            source = new WdlResamplingSampleProvider(source, Rate);
        capture.DataAvailable += (_, e) => Take(e.Buffer, e.BytesRecorded);
        capture.StartRecording();
        return true;
    }

    /// <summary>Desde ahora el sonido sale en AAC.</summary>
    public void UseAac() => wantAac = true;

    // Corre en el hilo de la captura.
    private void Take(byte[] buffer, int count)
    {
        captured.AddSamples(buffer, 0, count);
        // Se pide solo lo que sale de lo ya capturado: si al remuestreador le falta entrada, corta la onda.
        var format = captured.WaveFormat;
        int channels = source.WaveFormat.Channels;
        int n = (int)((long)captured.BufferedBytes / format.BlockAlign * Rate / format.SampleRate) * channels;
        if (samples.Length < n)
            samples = new float[n];
        n = source.Read(samples, 0, n);
        if (n == 0)
            return;
        // Estéreo: un canal solo se repite en los dos; de más de dos quedan los dos primeros.
        var block = new byte[n / channels * 4];
        for (int i = 0; i < block.Length / 2; i++)
        {
            float v = Math.Clamp(samples[i / 2 * channels + Math.Min(i % 2, channels - 1)], -1f, 1f);
            if (Math.Abs(v) > Peak)
                Peak = Math.Abs(v);
            short s = (short)(v * short.MaxValue);
            block[2 * i] = (byte)s;
            block[2 * i + 1] = (byte)(s >> 8);
        }
        if (wantAac)
        {
            aac ??= new AacEncoder(Rate, 2, frame =>
            {
                Frames++;
                send(Link.KindAac, frame);
            });
            aac.Encode(block, block.Length);
        }
        else
        {
            Frames++;
            send(Link.KindAudio, block);
        }
    }

    public void Dispose()
    {
        // Detiene la captura y espera su hilo: después nadie más usa el codificador.
        capture?.Dispose();
        aac?.Dispose();
        if (wasMuted is bool muted)
            device.AudioEndpointVolume.Mute = muted;
        device?.Dispose();
    }
}
