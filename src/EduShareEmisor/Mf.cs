/*
 * Holds Media Foundation and codec API identifiers as static readonly Guid fields, so the media
 * code can name attributes, media types, transform categories and codec properties instead of
 * repeating literal GUIDs. Attribute keys such as MajorType, Subtype and the Audio entries are set
 * on an IMFMediaType, and their values come from the type GUIDs here. AacEncoder, for example,
 * builds both of its types from MajorType set to AudioType, Subtype set to Aac or Pcm, and the
 * audio attributes.
 */
namespace EduShareEmisor;

// Los GUID de Media Foundation que usan Encoder, Decoder y AacEncoder, con los valores del SDK de Windows.
internal static class Mf {
    public static readonly Guid LowLatency = new("9c27891a-ed7a-40e1-88e8-b22727a024ee"); // CODECAPI_AVLowLatencyMode (= MF_LOW_LATENCY)
    /// <summary>
    /// Key whose value is VideoType or AudioType; AacEncoder.Type sets it to AudioType on both its
    /// input and its output type.
    /// </summary>
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f"); // MF_MT_MAJOR_TYPE
    public static readonly Guid VideoType = new("73646976-0000-0010-8000-00aa00389b71"); // MFMediaType_Video
    public static readonly Guid AudioType = new("73647561-0000-0010-8000-00aa00389b71"); // MFMediaType_Audio
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5"); // MF_MT_SUBTYPE
    public static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71"); // MFVideoFormat_H264
    public static readonly Guid Nv12Format = new("3231564e-0000-0010-8000-00aa00389b71"); // MFVideoFormat_NV12
    /// <summary>
    /// AacEncoder uses this as its output subtype and also as the subtype filter passed to
    /// MFTEnumEx when it chooses an encoder.
    /// </summary>
    public static readonly Guid Aac = new("00001610-0000-0010-8000-00aa00389b71"); // MFAudioFormat_AAC
    /// <summary>
    /// AacEncoder's input subtype, fed with the 16-bit interleaved stereo blocks that Audio builds.
    /// </summary>
    public static readonly Guid Pcm = new("00000001-0000-0010-8000-00aa00389b71"); // MFAudioFormat_PCM
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d"); // MF_MT_FRAME_SIZE: ancho y alto
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0"); // MF_MT_FRAME_RATE
    public static readonly Guid PixelAspect = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6"); // MF_MT_PIXEL_ASPECT_RATIO
    public static readonly Guid Interlace = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd"); // MF_MT_INTERLACE_MODE
    public static readonly Guid AverageBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e"); // MF_MT_AVG_BITRATE
    public static readonly Guid Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036"); // MF_MT_MPEG2_PROFILE
    public static readonly Guid SequenceHeader = new("3c036de7-3ad0-4c9e-9216-ee6d6ac21cb3"); // MF_MT_MPEG_SEQUENCE_HEADER: SPS y PPS
    public static readonly Guid AudioRate = new("5faeeae7-0290-4c31-9e8a-c534f68d9dba"); // MF_MT_AUDIO_SAMPLES_PER_SECOND
    public static readonly Guid AudioChannels = new("37e48bf5-645e-4c5b-89de-ada9e29b696a"); // MF_MT_AUDIO_NUM_CHANNELS
    public static readonly Guid AudioBits = new("f2deb57f-40fa-4764-aa33-ed4f2d1ff669"); // MF_MT_AUDIO_BITS_PER_SAMPLE
    /// <summary>
    /// AacEncoder sets this to 24000 only on the output type, and does so before the input type is
    /// set.
    /// </summary>
    public static readonly Guid AudioBytesPerSecond = new("1aab75c8-cfef-451c-ab95-ac034b8e1731"); // MF_MT_AUDIO_AVG_BYTES_PER_SECOND
    public static readonly Guid AsyncUnlock = new("e5666d6b-3422-4eb6-a421-da7db1f8e207"); // MF_TRANSFORM_ASYNC_UNLOCK
    public static readonly Guid Category = new("f79eac7d-e545-4387-bdee-d647d7bde42a"); // MFT_CATEGORY_VIDEO_ENCODER
    /// <summary>
    /// The category AacEncoder enumerates with the synchronous and sort flags; the first entry that
    /// activates is kept.
    /// </summary>
    public static readonly Guid AudioEncoder = new("91c64bd0-f91e-4d8c-9276-db248279d975"); // MFT_CATEGORY_AUDIO_ENCODER
    public static readonly Guid BFrames = new("8d390aac-dc5c-4200-b57f-814d04babab2"); // CODECAPI_AVEncMPVDefaultBPictureCount
    public static readonly Guid RateControl = new("1c0608e9-370c-4710-8a58-cb6181c42423"); // CODECAPI_AVEncCommonRateControlMode
    public static readonly Guid MeanBitrate = new("f7222374-2144-4815-b550-a37f8e12ee52"); // CODECAPI_AVEncCommonMeanBitRate
    public static readonly Guid GopSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1"); // CODECAPI_AVEncMPVGOPSize
    public static readonly Guid ForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345"); // CODECAPI_AVEncVideoForceKeyFrame
}
