/*
 * Replacement for FlashCap's core (a stand-in written from its callers in this repo): the opened
 * device and the frame processor. A back end derives from CaptureDevice and overrides the On...
 * members; callers use the public ones. For each frame the back end calls the processor with the
 * frame's memory; the processor takes a PixelBuffer, lets the device's OnCapture fill it, hands it
 * to the caller's delegate in a PixelBufferScope and releases it when the delegate returns.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FlashCap.Internal;

namespace FlashCap
{
    public abstract class CaptureDevice : IDisposable
    {
        protected CaptureDevice(object identity, string name)
        {
            Identity = identity;
            Name = name;
        }

        public object Identity { get; }
        public string Name { get; }
        public bool IsRunning { get; protected set; }

        internal Task InternalInitializeAsync(
            VideoCharacteristics characteristics, TranscodeFormats transcodeFormat,
            FrameProcessor frameProcessor, CancellationToken ct) =>
            OnInitializeAsync(characteristics, transcodeFormat, frameProcessor, ct);

        internal void InternalOnCapture(
            IntPtr pData, int size, long timestampMicroseconds, long frameIndex, PixelBuffer buffer) =>
            OnCapture(pData, size, timestampMicroseconds, frameIndex, buffer);

        protected abstract Task OnInitializeAsync(
            VideoCharacteristics characteristics, TranscodeFormats transcodeFormat,
            FrameProcessor? frameProcessor, CancellationToken ct);
        protected abstract Task OnStartAsync(CancellationToken ct);
        protected abstract Task OnStopAsync(CancellationToken ct);
        protected abstract void OnCapture(
            IntPtr pData, int size, long timestampMicroseconds, long frameIndex, PixelBuffer buffer);
        protected abstract Task OnDisposeAsync();

        /// <summary>
        /// A device without controls keeps these defaults: no controls, no value, nothing set.
        /// </summary>
        protected virtual Task<CaptureDeviceControl[]?> OnGetControlsAsync(CancellationToken ct) =>
            Task.FromResult<CaptureDeviceControl[]?>(ArrayEx.Empty<CaptureDeviceControl>());
        protected virtual Task<CaptureDeviceControlValue?> OnGetControlValueAsync(
            CaptureDeviceControlTypes type, CancellationToken ct) =>
            Task.FromResult<CaptureDeviceControlValue?>(null);
        protected virtual Task<bool> OnSetControlValueAsync(
            CaptureDeviceControlTypes type, int value, bool isAuto, CancellationToken ct) =>
            Task.FromResult(false);

        public Task StartAsync(CancellationToken ct = default) => OnStartAsync(ct);

        public Task StopAsync(CancellationToken ct = default) => OnStopAsync(ct);

        /// <summary>
        /// The controls the device offers; empty, never null, when it has none.
        /// </summary>
        public async Task<CaptureDeviceControl[]> GetControlsAsync(CancellationToken ct = default) =>
            await OnGetControlsAsync(ct).ConfigureAwait(false) ?? ArrayEx.Empty<CaptureDeviceControl>();

        /// <summary>
        /// Null when the device lacks the control or can't read it.
        /// </summary>
        public Task<CaptureDeviceControlValue?> GetControlValueAsync(
            CaptureDeviceControlTypes type, CancellationToken ct = default) =>
            OnGetControlValueAsync(type, ct);

        /// <summary>
        /// Sets a manual value, or with isAuto switches the control's automatic mode on. True only
        /// when the device took it.
        /// </summary>
        public Task<bool> SetControlValueAsync(
            CaptureDeviceControlTypes type, int value, bool isAuto = false, CancellationToken ct = default) =>
            OnSetControlValueAsync(type, value, isAuto, ct);

        public void Dispose()
        {
            OnDisposeAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            GC.SuppressFinalize(this);
        }
    }

    public abstract class FrameProcessor : IAsyncDisposable
    {
        /// <summary>
        /// Called by the device for each frame, on the thread that delivers it. The memory at
        /// pData is valid only during the call.
        /// </summary>
        internal abstract void OnFrameArrived(CaptureDevice captureDevice,
            IntPtr pData, int size, long timestampMicroseconds, long frameIndex);

        public virtual ValueTask DisposeAsync() => default;
    }

    /// <summary>
    /// Runs the caller's delegate on the delivering thread, one frame at a time, with a fresh
    /// PixelBuffer whose memory comes from the descriptor's pool and goes back to it afterwards.
    /// </summary>
    internal sealed class DelegatedFrameProcessor : FrameProcessor
    {
        private readonly Action<PixelBufferScope> pixelBufferArrived;
        private readonly BufferPool bufferPool;

        public DelegatedFrameProcessor(Action<PixelBufferScope> pixelBufferArrived, BufferPool bufferPool)
        {
            this.pixelBufferArrived = pixelBufferArrived;
            this.bufferPool = bufferPool;
        }

        internal override void OnFrameArrived(CaptureDevice captureDevice,
            IntPtr pData, int size, long timestampMicroseconds, long frameIndex)
        {
            var buffer = new PixelBuffer(bufferPool);
            captureDevice.InternalOnCapture(pData, size, timestampMicroseconds, frameIndex, buffer);
            using var scope = new PixelBufferScope(buffer);
            pixelBufferArrived(scope);
        }
    }
}
