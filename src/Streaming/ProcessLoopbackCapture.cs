/*
 * Captures audio from one process tree through Windows' process-loopback activation. CreateAsync
 * fills an activation-parameter block, activates an IAudioClient, and waits for the COM completion
 * callback. The constructor then sets the client up for event-driven shared capture at 48 kHz
 * stereo float. StartRecording runs CaptureLoop on a background thread, which drains packets into
 * a reused buffer and raises DataAvailable. StopRecording and CaptureLoop coordinate through the
 * volatile _stopping flag and the auto-reset _packetReady event, and RecordingStopped fires once
 * the loop ends, carrying any exception.
 */
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace HubDesktop.Streaming;

/// <summary>
/// Captures a single process's audio output via Windows' process-loopback
/// API (Windows 10 2004+). Supplies 48 kHz stereo IEEE-float.
/// </summary>
internal sealed class ProcessLoopbackCapture : IWaveIn
{
    private const string VirtualDevice = @"VAD\Process_Loopback";
    private static readonly Guid AudioClientIid = new("1CB9AD4C-DBFA-4C32-B178-C2F568A703B2");

    /// <summary>
    /// With PreserveSig false, a failing HRESULT is thrown as an exception, which ActivateAsync
    /// catches so it can free its unmanaged blocks.
    /// </summary>
    [DllImport("Mmdevapi.dll", ExactSpelling = true, PreserveSig = false)]
    private static extern void ActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
        IntPtr activationParams,
        IActivateAudioInterfaceCompletionHandler completionHandler,
        out IActivateAudioInterfaceAsyncOperation activationOperation);

    private readonly AudioClient _client;
    private readonly AudioCaptureClient _captureClient;
    /// <summary>
    /// WASAPI signals this event when a packet is ready, and StopRecording also sets it so the loop
    /// wakes at once instead of waiting out the 100 ms timeout.
    /// </summary>
    private readonly EventWaitHandle _packetReady = new(false, EventResetMode.AutoReset);
    private Thread? _thread;
    /// <summary>
    /// The capture thread reads this flag while other threads write it.
    /// </summary>
    private volatile bool _stopping;

    public WaveFormat WaveFormat { get; set; }
    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public static async Task<ProcessLoopbackCapture> CreateAsync(int processId, bool exclude)
    {
        // ActivateAsync runs on the thread pool, and the IAudioClient from the completion handler
        // is then wrapped in NAudio's AudioClient.
        var client = new AudioClient(await Task.Run(() => ActivateAsync((uint)processId, exclude)).ConfigureAwait(false));
        return new ProcessLoopbackCapture(client, WaveFormat.CreateIeeeFloatWaveFormat(48000, 2));
    }

    private ProcessLoopbackCapture(AudioClient client, WaveFormat format)
    {
        _client = client;
        WaveFormat = format;

        // Event-driven shared loopback with a 100 ms buffer, converted to the
        // requested format by the audio engine.
        const AudioClientStreamFlags Flags = AudioClientStreamFlags.EventCallback
            | AudioClientStreamFlags.Loopback
            | AudioClientStreamFlags.AutoConvertPcm
            | AudioClientStreamFlags.SrcDefaultQuality;
        // The buffer duration is in 100-ns units, so 100 * 10000 = 1,000,000 units, which is 100
        // ms.
        _client.Initialize(AudioClientShareMode.Shared, Flags, 100 * 10000L, 0, format, Guid.Empty);
        // EventCallback mode needs this handle registered before Start, which CaptureLoop calls.
        _client.SetEventHandle(_packetReady.SafeWaitHandle.DangerousGetHandle());
        _captureClient = _client.AudioCaptureClient;
    }

    public void StartRecording()
    {
        // A second call while a thread exists does nothing.
        if (_thread is not null) return;
        _stopping = false;
        _thread = new Thread(CaptureLoop) { IsBackground = true, Name = "Process loopback capture", Priority = ThreadPriority.Highest };
        _thread.Start();
    }

    public void StopRecording()
    {
        _stopping = true;
        _packetReady.Set();
        var thread = _thread;
        // When StopRecording is called from a DataAvailable handler on the capture thread itself,
        // Join is skipped, because a thread cannot wait for itself. After 2 s, _thread is cleared
        // even if the loop is still running.
        if (thread is not null && thread != Thread.CurrentThread)
            thread.Join(2000);
        _thread = null;
    }

    private void CaptureLoop()
    {
        Exception? failure = null;
        try
        {
            _client.Start();
            int blockAlign = WaveFormat.BlockAlign;
            // The buffer holds 100 ms of audio: 48000 × 2 channels × 4 bytes = 384000 bytes/s, and
            // 384000 / 10 = 38400 bytes.
            byte[] scratch = new byte[WaveFormat.AverageBytesPerSecond / 10];
            while (!_stopping)
            {
                // Event-driven: WASAPI signals this when captured audio is ready,
                // and the 100 ms timeout keeps us responsive to StopRecording().
                _packetReady.WaitOne(100);
                int packetSize = _captureClient.GetNextPacketSize();
                while (packetSize > 0 && !_stopping)
                {
                    IntPtr data = _captureClient.GetBuffer(out int frames, out AudioClientBufferFlags flags);
                    int byteCount = frames * blockAlign;
                    // DataAvailable receives this same array every time, and the next packet
                    // overwrites it, so a handler that keeps data must copy it first.
                    if (scratch.Length < byteCount) scratch = new byte[byteCount];
                    // A Silent packet's data must be treated as silence, so it is zeroed rather
                    // than copied.
                    if ((flags & AudioClientBufferFlags.Silent) != 0)
                        Array.Clear(scratch, 0, byteCount);
                    else
                        Marshal.Copy(data, scratch, 0, byteCount);
                    // The buffer is released before handlers run, so slow handlers don't hold it.
                    _captureClient.ReleaseBuffer(frames);
                    if (byteCount > 0)
                        DataAvailable?.Invoke(this, new WaveInEventArgs(scratch, byteCount));
                    // The inner loop drains every queued packet before waiting on the event again.
                    packetSize = _captureClient.GetNextPacketSize();
                }
            }
            // Stop is reached only on a normal exit; after an exception the loop goes straight to
            // RecordingStopped.
            _client.Stop();
        }
        catch (Exception ex)
        {
            failure = ex;
        }
        RecordingStopped?.Invoke(this, new StoppedEventArgs(failure));
    }

    public void Dispose()
    {
        StopRecording();
        try { _client.Dispose(); } catch { }
        _packetReady.Dispose();
    }

    // -----------------------------------------------------------------
    // PROCESS_LOOPBACK activation via ActivateAudioInterfaceAsync.
    // -----------------------------------------------------------------

    private struct ActivationParams
    {
        public int ActivationType;          // AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK = 1
        public uint TargetProcessId;
        public int LoopbackMode;            // 1 = exclude target process tree
    };

    /// <summary>
    /// Mirrors a PROPVARIANT holding a BLOB: the type tag, three reserved words, then the byte
    /// count and data pointer.
    /// </summary>
    private struct BlobPropVariant
    {
        public ushort VarType;              // VT_BLOB = 65
        public ushort Reserved1, Reserved2, Reserved3;
        public uint Size;
        public IntPtr Data;
    };

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    private sealed class CompletionHandler : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        /// <summary>
        /// Continuations run off the COM callback thread.
        /// </summary>
        public readonly TaskCompletionSource<IAudioClient> Result =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation)
        {
            try
            {
                operation.GetActivateResult(out int hr, out object unk);
                if (hr < 0) Result.TrySetException(Marshal.GetExceptionForHR(hr) ?? new COMException("Activation failed", hr));
                else Result.TrySetResult((IAudioClient)unk);
            }
            catch (Exception ex)
            {
                Result.TrySetException(ex);
            }
        }
    }

    private static Task<IAudioClient> ActivateAsync(uint processId, bool exclude)
    {
        var activationParams = new ActivationParams
        {
            ActivationType = 1,             // AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK
            TargetProcessId = processId,
            LoopbackMode = exclude ? 1 : 0, // EXCLUDE_TARGET_PROCESS_TREE
        };
        // Both blocks stay allocated until activation completes, and the continuation below frees
        // them.
        int paramsSize = Marshal.SizeOf<ActivationParams>();
        IntPtr paramsPtr = Marshal.AllocHGlobal(paramsSize);
        IntPtr variantPtr = Marshal.AllocHGlobal(Marshal.SizeOf<BlobPropVariant>());
        Marshal.StructureToPtr(activationParams, paramsPtr, false);
        Marshal.StructureToPtr(new BlobPropVariant { VarType = 65, Size = (uint)paramsSize, Data = paramsPtr }, variantPtr, false);

        var handler = new CompletionHandler();
        try
        {
            ActivateAudioInterfaceAsync(VirtualDevice, AudioClientIid, variantPtr, handler, out _);
        }
        catch
        {
            Marshal.FreeHGlobal(variantPtr);
            Marshal.FreeHGlobal(paramsPtr);
            throw;
        }
        // The blocks are freed on success and failure alike, and GetResult then returns the client
        // or rethrows the activation error.
        return handler.Result.Task.ContinueWith(t =>
        {
            Marshal.FreeHGlobal(variantPtr);
            Marshal.FreeHGlobal(paramsPtr);
            return t.GetAwaiter().GetResult();
        }, TaskScheduler.Default);
    }
}
