/*
 * Presents one camera, reached over a PipeWire connection, as a capture device. Initialization
 * stores the transcode format and frame processor and opens the connection. Reading and setting
 * controls goes through that connection. Starting resets the clock and frame counter and registers
 * OnFrame as the frame callback. Stopping halts the stream but keeps the connection for a later
 * start. Disposal tears down the connection, the processor and the native header memory, in that
 * order.
 */
using System;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using FlashCap.Internal;
using FlashCap.Internal.PipeWire;

namespace FlashCap.Devices;

[SupportedOSPlatform("linux")]
public sealed partial class PipeWireCaptureDevice : CaptureDevice
{
    #region Internal fields

    private readonly PipeWireCamera camera;
    private readonly PipeWireFormat format;

    /// <summary>
    /// Null until initialization opens it, and null again after disposal; the control methods then
    /// return an empty array, null or false instead of throwing.
    /// </summary>
    private PipeWireConnection? connection;
    private FrameProcessor? frameProcessor;
    private TranscodeFormats transcodeFormat;

    private IntPtr bitmapHeader;
    private byte[]? repackBuffer;
    private long frameIndex;
    private bool disposed;

    #endregion

    internal PipeWireCaptureDevice(
        object identity,
        PipeWireCamera camera,
        PipeWireFormat format) :
        base(identity, camera.Name)
    {
        this.camera = camera;
        this.format = format;
    }

    private readonly TimestampCounter clock = new();

    protected override async Task OnInitializeAsync(
        VideoCharacteristics characteristics,
        TranscodeFormats transcodeFormat,
        FrameProcessor? frameProcessor,
        CancellationToken ct)
    {
        this.transcodeFormat = transcodeFormat;
        this.frameProcessor = frameProcessor;

        // The settings above are stored before this check, so a cancelled initialization keeps
        // them but leaves the connection null.
        ct.ThrowIfCancellationRequested();

        // The connection is opened the way the camera was found, directly or through the portal.
        connection = await PipeWireConnection.OpenAsync(camera.UsePortal, ct).
            ConfigureAwait(false);
        connection.Disconnected += OnDisconnected;
    }

    protected override async Task<CaptureDeviceControl[]?> OnGetControlsAsync(
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (connection != null)
        {
            var controls =
                await connection.ReadControlsAsync(camera, ct).
                    ConfigureAwait(false);
            // A null control set becomes an empty array, so callers never get null from this
            // method.
            return controls?.GetControls() ?? ArrayEx.Empty<CaptureDeviceControl>();
        }
        return ArrayEx.Empty<CaptureDeviceControl>();
    }

    protected override async Task<CaptureDeviceControlValue?>
        OnGetControlValueAsync(
            CaptureDeviceControlTypes type,
            CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (connection != null)
        {
            // Every call reads all controls again from the connection; nothing is cached here.
            var controls =
                await connection.ReadControlsAsync(camera, ct).
                    ConfigureAwait(false);
            return controls?.GetValue(type);
        }
        return null;
    }

    protected override async Task<Boolean> OnSetControlValueAsync(
        CaptureDeviceControlTypes type,
        Int32 value,
        Boolean isAuto,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (connection != null)
        {
            return await connection.SetControlAsync(camera, type, value, isAuto, ct).
                ConfigureAwait(false);
        }
        return false;
    }

    protected override async Task OnStartAsync(CancellationToken ct)
    {
        if (disposed)
        {
            throw new ObjectDisposedException(nameof(PipeWireCaptureDevice));
        }

        ct.ThrowIfCancellationRequested();

        // A second start while running returns early, without restarting the clock or the counter.
        if (IsRunning)
        {
            return;
        }

        // Counting restarts from zero on every start, so indices and timing do not carry over from
        // an earlier run.
        clock.Restart();
        frameIndex = 0;
        // The flag is set before the await; if StartAsync throws, the catch puts it back to false
        // and rethrows.
        IsRunning = true;

        try
        {
            // This relies on initialization having opened the connection; otherwise it throws, and
            // the catch still clears IsRunning.
            await connection!.StartAsync(
                camera, format,
                OnFrame, ct).
                ConfigureAwait(false);
        }
        catch
        {
            IsRunning = false;
            throw;
        }
    }

    protected override Task OnStopAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // This only stops the stream; the connection stays open, so OnStartAsync can be called
        // again.
        connection?.Stop();
        IsRunning = false;

        return TaskCompat.CompletedTask;
    }

    protected override void OnCapture(
        IntPtr pData, Int32 size,
        Int64 timestampMicroseconds, Int64 frameIndex,
        PixelBuffer buffer) =>
        buffer.CopyIn(
            bitmapHeader, pData, size,
            timestampMicroseconds, frameIndex,
            transcodeFormat);

    protected override async Task OnDisposeAsync()
    {
        if (disposed)
        {
            return;
        }
        // Setting this first makes repeated disposal a no-op and makes later starts throw
        // ObjectDisposedException.
        disposed = true;

        try
        {
            connection?.Dispose();
            connection = null;
            IsRunning = false;

            if (this.frameProcessor is { } frameProcessor)
            {
                // The field is cleared before the await, so the processor is disposed at most
                // once.
                this.frameProcessor = null;
                await frameProcessor.DisposeAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            // This runs in finally, so the native memory is freed even if disposing the connection
            // or processor throws. Zeroing the pointer prevents a second free.
            if (bitmapHeader != IntPtr.Zero)
            {
                NativeMethods.FreeMemory(bitmapHeader);
                bitmapHeader = IntPtr.Zero;
            }

            repackBuffer = null;
        }
    }

    private void OnDisconnected() =>
        IsRunning = false;
}
