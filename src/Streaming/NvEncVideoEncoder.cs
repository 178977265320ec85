using Lennox.NvEncSharp;
using Vortice.Direct3D11;

namespace HubDesktop.Streaming;

// Hardware encoding through NVIDIA NVENC via the direct NvEncSharp P/Invoke bindings.
// Frames stay on the GPU - the D3D11 capture texture is
// registered as an input resource directly, so there's no staging copy and no
// CPU colour conversion. In SDR the texture is 8-bit BGRA and NVENC converts
// colour space itself; in HDR it's 10-bit RGB (R10G10B10A2) and the encoder gets
// HEVC Main10 with matching VUI plus the display's own mastering-display and
// content-light-level SEIs, so HDR survives intact.
public sealed class NvEncVideoEncoder : IDisposable
{
    private readonly NvEncoder _encoder;
    private readonly int _width;
    private readonly int _height;
    private readonly int _frameDurationMs;
    private readonly NvEncBufferFormat _inputFormat;
    private readonly unsafe NvEncSeiPayload* _seiPayloads;
    private readonly unsafe byte* _seiBytes;
    private NvEncCreateBitstreamBuffer _bitstreamBuffer;
    private bool _disposed;

    // Current encoder config + init params, kept so the bitrate can be changed (Reconfigure) while the session runs.
    private NvEncConfig _config;
    private NvEncInitializeParams _initParams;
    private readonly int _vbvMilliseconds;
    public int BitrateKbps { get; private set; }

    private const int MasteringDisplaySeiType = 137;
    private const int ContentLightLevelSeiType = 144;

    public unsafe NvEncVideoEncoder(ID3D11Device device, int width, int height, VideoCodec codec,
        HdrDisplayInfo? hdr, int bitrateKbps, int fps, string encoderSpeed, string latencyMode,
        int vbvMilliseconds = 150)
    {
        if (hdr != null && codec != VideoCodec.H265)
            throw new ArgumentException("HDR needs H.265 (HEVC Main10).", nameof(hdr));

        _vbvMilliseconds = vbvMilliseconds;
        _width = width;
        _height = height;
        // Integer division: 60 fps gives 16 ms, not 16.67. An fps of 0 throws
        // DivideByZeroException.
        _frameDurationMs = 1000 / fps;
        // HDR carries 10-bit RGB so bright highlights don't clip; SDR stays 8-bit BGRA.
        _inputFormat = hdr != null ? NvEncBufferFormat.Abgr10 : NvEncBufferFormat.Argb;
        var codecGuid = codec == VideoCodec.H265 ? NvEncCodecGuids.Hevc : NvEncCodecGuids.H264;

        _encoder = LibNvEnc.OpenEncoderForDirectX(device.NativePointer);

        // A session that fails to set up is destroyed here: the caller gets no encoder to dispose, and
        // the GPU has few sessions to give.
        try
        {
            // Verify the hardware supports this codec...
            if (!_encoder.GetEncodeGuids().Contains(codecGuid))
                throw new NotSupportedException(
                    $"{(codec == VideoCodec.H265 ? "H.265" : "H.264")} is not supported by this GPU's NVENC.");

            // ...and, for HDR, that it can encode the 10-bit input at all (older GPUs only take 8-bit).
            if (hdr != null)
            {
                var caps = new NvEncCapsParam
                {
                    Version = LibNvEnc.NV_ENC_CAPS_PARAM_VER,
                    CapsToQuery = NvEncCaps.HevcEncode10bitEncode
                };
                int supported = 0;
                _encoder.GetEncodeCaps(codecGuid, ref caps, ref supported);
                if (supported == 0)
                    throw new NotSupportedException(
                        "This GPU's NVENC can't encode 10-bit H.265, which HDR needs (GTX 10-series / Pascal or newer).");
            }

            // Any unrecognised speed name falls back to index 2 (P4), so the switch always yields an
            // index within the five-entry array below.
            int speedIdx = encoderSpeed switch
            {
                "Fastest" => 0,
                "Fast" => 1,
                "Quality" => 3,
                "Best Quality" => 4,
                _ => 2 // Balanced - P4
            };
            Guid preset = new[] { NvEncPresetGuids.P1, NvEncPresetGuids.P2, NvEncPresetGuids.P4,
                                  NvEncPresetGuids.P6, NvEncPresetGuids.P7 }[speedIdx];
            // Any unrecognised latency mode gets LowLatency tuning.
            NvEncTuningInfo tuning = latencyMode switch
            {
                "UltraLowLatency" => NvEncTuningInfo.UltraLowLatency,
                "Normal" => NvEncTuningInfo.HighQuality,
                _ => NvEncTuningInfo.LowLatency
            };

            var presetConfig = _encoder.GetEncodePresetConfigEx(codecGuid, preset, tuning).PresetCfg;
            const int intervalSec = 2;
            // Worked example: 60 fps gives a 120-frame GOP. The IDR period is set to the same value
            // below, so every GOP starts with a keyframe.
            uint gop = (uint)(fps * intervalSec);
            presetConfig.GopLength = gop;
            presetConfig.FrameIntervalP = 1; // no B-frames, keep latency low

            // Streaming rate control: the preset ships lookahead on, which buffers frames - off for low latency.
            // VBV buffer size = how many ms of bitrate the encoder may emit at once; stays fixed across bitrate changes
            // (same bits per frame, so decoder buffering is unchanged when the bitrate ramps).
            presetConfig.RcParams.EnableLookahead = false;
            // The kbps-to-bps product is computed in uint, so the input must stay below about 4.29
            // million kbps to avoid wrapping.
            presetConfig.RcParams.AverageBitRate = (uint)bitrateKbps * 1000;
            // Cap the peak at the average so a scene change can't burst past what the link can move in real time.
            presetConfig.RcParams.MaxBitRate = (uint)bitrateKbps * 1000;
            presetConfig.RcParams.VbvBufferSize = VbvBits(bitrateKbps);
            presetConfig.RcParams.RateControlMode = NvEncParamsRcMode.Cbr;

            if (codec == VideoCodec.H265)
            {
                ref var hevc = ref presetConfig.EncodeCodecConfig.HevcConfig;
                // SPS/PPS are repeated with each IDR so a receiver that joins mid-stream can start
                // decoding at the next keyframe.
                hevc.RepeatSPSPPS = true;
                hevc.IdrPeriod = gop;
                if (hdr != null)
                {
                    presetConfig.ProfileGuid = NvEncProfileGuids.HevcMain10;
                    hevc.InputBitDepth = NvEncBitDepth.Bit10;
                    hevc.OutputBitDepth = NvEncBitDepth.Bit10;
                    // HDR: BT.2020 primaries + SMPTE 2084 (PQ) transfer + BT.2020 non-const matrix, so the display tone-maps.
                    SetVui(ref hevc.HevcVUIParameters, NvEncVuiColorPrimaries.Bt2020,
                           NvEncVuiTransferCharacteristic.Smpte2084, NvEncVuiMatrixCoeffs.Bt2020Ncl);
                }
                else
                {
                    presetConfig.ProfileGuid = NvEncProfileGuids.HevcMain;
                    SetSdrVui(ref hevc.HevcVUIParameters);
                }
            }
            else
            {
                ref var h264 = ref presetConfig.EncodeCodecConfig.H264Config;
                h264.RepeatSPSPPS = true;
                h264.IdrPeriod = gop;
                SetSdrVui(ref h264.H264VUIParameters);
            }

            var initParams = new NvEncInitializeParams
            {
                Version = LibNvEnc.NV_ENC_INITIALIZE_PARAMS_VER,
                EncodeGuid = codecGuid,
                EncodeHeight = (uint)height,
                EncodeWidth = (uint)width,
                MaxEncodeHeight = (uint)height,
                MaxEncodeWidth = (uint)width,
                DarHeight = (uint)height,
                DarWidth = (uint)width,
                FrameRateNum = (uint)fps,
                FrameRateDen = 1,
                ReportSliceOffsets = false,
                EnableSubFrameWrite = false,
                PresetGuid = preset,
                EnableEncodeAsync = 0, // synchronous
                EnablePTD = 1,
                EnableWeightedPrediction = true,
                EncodeConfig = &presetConfig,
                TuningInfo = tuning
            };
            _encoder.InitializeEncoder(ref initParams);
            // The config and init params are stored only after InitializeEncoder succeeds, because
            // Reconfigure starts from these copies.
            _config = presetConfig;
            _initParams = initParams;
            BitrateKbps = bitrateKbps;

            // HDR: the display's mastering-display colour volume and content light levels, on every frame, so decoders tone-map.
            if (hdr != null)
            {
                var masteringSei = MasteringDisplaySei(hdr);
                var cllSei = ContentLightLevelSei(hdr);
                _seiBytes = (byte*)System.Runtime.InteropServices.NativeMemory.Alloc((nuint)(masteringSei.Length + cllSei.Length));
                masteringSei.CopyTo(new Span<byte>(_seiBytes, masteringSei.Length));
                cllSei.CopyTo(new Span<byte>(_seiBytes + masteringSei.Length, cllSei.Length));
                // The payload array and its bytes are native memory so their addresses stay fixed for
                // every EncodePicture call; both are freed in Dispose.
                _seiPayloads = (NvEncSeiPayload*)System.Runtime.InteropServices.NativeMemory.Alloc(2, (nuint)sizeof(NvEncSeiPayload));
                _seiPayloads[0] = new NvEncSeiPayload
                {
                    PayloadSize = (uint)masteringSei.Length, PayloadType = MasteringDisplaySeiType, payload = _seiBytes
                };
                _seiPayloads[1] = new NvEncSeiPayload
                {
                    PayloadSize = (uint)cllSei.Length, PayloadType = ContentLightLevelSeiType, payload = _seiBytes + masteringSei.Length
                };
            }
        }
        catch
        {
            _encoder.DestroyEncoder();
            throw;
        }
    }

    // SDR colour description: BT.709 primaries and transfer, BT.470BG matrix (what the preset leaves unset).
    private static void SetSdrVui(ref NvEncConfigH264VuiParameters vui)
    {
        SetVui(ref vui, NvEncVuiColorPrimaries.Bt709, NvEncVuiTransferCharacteristic.Bt709, NvEncVuiMatrixCoeffs.Bt470bg);
    }

    // Colour description (primaries/transfer/matrix) for the VUI block; video range, unspecified video format, full-range off.
    private static void SetVui(ref NvEncConfigH264VuiParameters vui, NvEncVuiColorPrimaries primaries,
                               NvEncVuiTransferCharacteristic transfer, NvEncVuiMatrixCoeffs matrix)
    {
        vui.VideoSignalTypePresentFlag = 1;
        vui.VideoFormat = NvEncVuiVideoFormat.Unspecified;
        vui.VideoFullRangeFlag = 0;
        vui.ColourDescriptionPresentFlag = 1;
        vui.ColourPrimaries = primaries;
        vui.TransferCharacteristics = transfer;
        vui.ColourMatrix = matrix;
    }

    // Mastering-display colour volume (SEI type 137, 24 bytes): display primaries G,B,R,W in /50000 units + max/min luminance in /10000 cd/m2 units.
    private static byte[] MasteringDisplaySei(HdrDisplayInfo d)
    {
        var s = new byte[24];
        int o = 0;
        // Values are written big-endian, high byte first, and clamped so out-of-range input
        // saturates instead of wrapping.
        void U16(double v) { var x = (ushort)Math.Clamp(Math.Round(v), 0, 65535); s[o++] = (byte)(x >> 8); s[o++] = (byte)x; }
        void U32(double v) { var x = (uint)Math.Clamp(Math.Round(v), 0, uint.MaxValue); s[o++] = (byte)(x >> 24); s[o++] = (byte)(x >> 16); s[o++] = (byte)(x >> 8); s[o++] = (byte)x; }
        // The order is G, B, R, then white point. Worked example: an x of 0.3127 becomes
        // round(15635) = 15635.
        U16(d.Green.X * 50000); U16(d.Green.Y * 50000);
        U16(d.Blue.X * 50000); U16(d.Blue.Y * 50000);
        U16(d.Red.X * 50000); U16(d.Red.Y * 50000);
        U16(d.White.X * 50000); U16(d.White.Y * 50000);
        // Worked example: 1000 cd/m2 max becomes 10,000,000 and 0.005 cd/m2 min becomes 50.
        U32(d.MaxLuminance * 10000); U32(d.MinLuminance * 10000);
        return s;
    }

    // Content-light-level info (SEI type 144, 4 bytes): the display's peak (MaxCLL) and max-frame-average (MaxFALL) luminance.
    private static byte[] ContentLightLevelSei(HdrDisplayInfo d)
    {
        // Both values are whole cd/m2, clamped to 16 bits, big-endian.
        var maxCll = (ushort)Math.Clamp(Math.Round(d.MaxLuminance), 0, 65535);
        var maxFall = (ushort)Math.Clamp(Math.Round(d.MaxFullFrameLuminance), 0, 65535);
        return [(byte)(maxCll >> 8), (byte)maxCll, (byte)(maxFall >> 8), (byte)maxFall];
    }

    /// <summary>
    /// Worked example: at 8000 kbps and 150 ms this gives 8000 * 150 = 1,200,000 bits, the same 150
    /// ms of data at any bitrate. The floor of 1000 bits only matters for tiny or zero bitrates.
    /// </summary>
    private uint VbvBits(int bitrateKbps) => (uint)Math.Max(1000, bitrateKbps * _vbvMilliseconds);

    // Change the stream bitrate on the fly (adaptive bitrate). The VBV buffer is held at a fixed number of ms
    // (_vbvMilliseconds) rather than a fixed size in bits, so ramping up doesn't dump a burst of over-budget
    // frames that momentarily overflows the receiver's (fixed-size) queue.
    public unsafe void Reconfigure(int bitrateKbps)
    {
        // Same bitrate means nothing to change, so no reconfigure call is made.
        if (bitrateKbps == BitrateKbps) return;

        // The change is built on a copy and stored back only after ReconfigureEncoder returns, so
        // a throwing call leaves _config and BitrateKbps at the old values.
        var config = _config;
        config.RcParams.AverageBitRate = (uint)bitrateKbps * 1000;
        config.RcParams.MaxBitRate = (uint)bitrateKbps * 1000;
        config.RcParams.VbvBufferSize = VbvBits(bitrateKbps);

        var initParams = _initParams;
        // The pointer targets a local, so it is valid only for the duration of this call;
        // _initParams itself keeps the pointer from construction.
        initParams.EncodeConfig = &config;

        var reconfigure = new NvEncReconfigureParams
        {
            Version = LibNvEnc.NV_ENC_RECONFIGURE_PARAMS_VER,
            ReInitEncodeParams = initParams,
            ResetEncoder = false,
            ForceIDR = false
        };
        _encoder.ReconfigureEncoder(ref reconfigure);

        _config = config;
        BitrateKbps = bitrateKbps;
    }

    // forceIdr makes THIS frame an IDR keyframe with SPS/PPS, breaking the reference chain. Used for the first
    // frame (decoder has nothing to build on) and to recover after skipped frames. How the host chooses when to
    // ask is the caller's job; the encoder itself only knows whether this frame is forced.
    public unsafe byte[] EncodeFrame(ID3D11Texture2D texture, long timestampMs, bool forceIdr = false)
    {
        // The bitstream buffer is created lazily on the first frame and then reused for every
        // later frame; only Dispose destroys it.
        if (_bitstreamBuffer.BitstreamBuffer.Handle == IntPtr.Zero)
            _bitstreamBuffer = _encoder.CreateBitstreamBuffer();

        // Provide the D3D11 texture as an input resource directly - frame data stays on the GPU.
        var registerResource = new NvEncRegisterResource
        {
            Version = LibNvEnc.NV_ENC_REGISTER_RESOURCE_VER,
            ResourceType = NvEncInputResourceType.DirectX,
            BufferFormat = _inputFormat,
            BufferUsage = NvEncBufferUsage.Image,
            ResourceToRegister = texture.NativePointer,
            Width = (uint)_width,
            Height = (uint)_height,
            Pitch = 0
        };
        // The registration is released at the end of every call, so each frame registers the
        // texture again and the texture can change between frames.
        using var registered = _encoder.RegisterResource(ref registerResource);

        // Map the registered texture explicitly to get the input buffer for EncodePicture.
        var map = new NvEncMapInputResource
        {
            Version = LibNvEnc.NV_ENC_MAP_INPUT_RESOURCE_VER,
            RegisteredResource = registerResource.RegisteredResource
        };
        _encoder.MapInputResource(ref map);
        try
        {
            var picParams = new NvEncPicParams
            {
                Version = LibNvEnc.NV_ENC_PIC_PARAMS_VER,
                PictureStruct = NvEncPicStruct.Frame,
                InputBuffer = map.MappedResource,
                BufferFmt = map.MappedBufferFmt,
                InputWidth = (uint)_width,
                InputHeight = (uint)_height,
                OutputBitstream = _bitstreamBuffer.BitstreamBuffer,
                InputTimeStamp = (ulong)timestampMs,
                InputDuration = (uint)_frameDurationMs,
                // forceIdr → NV_ENC_PIC_FLAG_FORCEIDR|OUTPUT_SPSPPS - encoder-honoured recovery keyframe.
                EncodePicFlags = forceIdr ? 0x2u | 0x4u : 0u
            };

            // HDR: every frame carries the mastering-display + content-light SEIs ahead of the slice so decoders tone-map.
            if (_seiPayloads != null)
            {
                picParams.CodecPicParams.HevcPicParams.SeiPayloadArray = _seiPayloads;
                picParams.CodecPicParams.HevcPicParams.SeiPayloadArrayCnt = 2;
            }

            _encoder.EncodePicture(ref picParams);

            // The synchronous encode means the bitstream is ready to lock as soon as EncodePicture
            // returns.
            using var encodedStream = _encoder.LockBitstreamAndCreateStream(ref _bitstreamBuffer);
            var data = new byte[encodedStream.Length];
            int read = 0;
            // The loop handles short reads. If the stream ends early, the remaining bytes of the
            // array stay zero.
            while (read < data.Length)
            {
                int n = encodedStream.Read(data, read, data.Length - read);
                if (n <= 0) break;
                read += n;
            }
            return data;
        }
        finally
        {
            // Unmapping in finally makes sure the mapping is released even when encoding or the
            // read throws, before the registration is disposed.
            _encoder.UnmapInputResource(map.MappedResource);
        }
    }

    public unsafe void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The encoder is destroyed and the native SEI memory is freed even if destroying the
        // bitstream buffer throws.
        try
        {
            if (_bitstreamBuffer.BitstreamBuffer.Handle != IntPtr.Zero)
                _encoder.DestroyBitstreamBuffer(_bitstreamBuffer.BitstreamBuffer);
        }
        finally
        {
            _encoder.DestroyEncoder();
            if (_seiPayloads != null) System.Runtime.InteropServices.NativeMemory.Free(_seiPayloads);
            if (_seiBytes != null) System.Runtime.InteropServices.NativeMemory.Free(_seiBytes);
        }
    }
}
