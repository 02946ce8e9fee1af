/*
 * Replacement for FlashCap's core (a stand-in written from its callers in this repo): device
 * enumeration and descriptors. A plain CaptureDevices is the platform entry: on Linux it yields
 * the PipeWire back end's descriptors, elsewhere none. The synchronous EnumerateDescriptors runs
 * the asynchronous enumeration to its end on a pool thread, so a caller on a UI thread can't
 * deadlock on its own context. A descriptor opens a device in one of its modes and feeds the
 * frames to a delegate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FlashCap.Devices;
using FlashCap.Internal;

namespace FlashCap
{
    public class CaptureDevices
    {
        public CaptureDevices() : this(new DefaultBufferPool())
        {
        }

        public CaptureDevices(BufferPool defaultBufferPool) =>
            DefaultBufferPool = defaultBufferPool;

        /// <summary>
        /// Given to every descriptor this enumerates, and by it to the frames of its devices.
        /// </summary>
        protected BufferPool DefaultBufferPool { get; }

        public IEnumerable<CaptureDeviceDescriptor> EnumerateDescriptors() =>
            OnEnumerateDescriptors();

        public IAsyncEnumerable<CaptureDeviceDescriptor> EnumerateDescriptorsAsync(
            CancellationToken ct = default) =>
            OnEnumerateDescriptorsAsync(ct);

        protected virtual IEnumerable<CaptureDeviceDescriptor> OnEnumerateDescriptors() =>
            Task.Run(() => OnEnumerateDescriptorsAsync(CancellationToken.None).ToListAsync().AsTask()).
                GetAwaiter().GetResult();

        protected virtual IAsyncEnumerable<CaptureDeviceDescriptor> OnEnumerateDescriptorsAsync(
            CancellationToken ct) =>
            NativeMethods.IsLinux()
                ? new PipeWireDevices(DefaultBufferPool).EnumerateDescriptorsAsync(ct)
                : AsyncEnumerable.Empty<CaptureDeviceDescriptor>();
    }

    public abstract class CaptureDeviceDescriptor
    {
        private readonly BufferPool defaultBufferPool;

        protected CaptureDeviceDescriptor(
            string name, string description,
            VideoCharacteristics[] characteristics,
            BufferPool defaultBufferPool)
        {
            Name = name;
            Description = description;
            Characteristics = characteristics;
            this.defaultBufferPool = defaultBufferPool;
        }

        public abstract object Identity { get; }
        public abstract DeviceTypes DeviceType { get; }
        public string Name { get; }
        public string Description { get; }
        public VideoCharacteristics[] Characteristics { get; }

        protected abstract Task<CaptureDevice> OnOpenWithFrameProcessorAsync(
            VideoCharacteristics characteristics,
            TranscodeFormats transcodeFormat,
            FrameProcessor frameProcessor,
            CancellationToken ct);

        /// <summary>
        /// Initializes the device the back end built and returns it; a device whose initialization
        /// fails is disposed before the error goes on.
        /// </summary>
        protected async Task<CaptureDevice> InternalOnOpenWithFrameProcessorAsync(
            CaptureDevice device,
            VideoCharacteristics characteristics,
            TranscodeFormats transcodeFormat,
            FrameProcessor frameProcessor,
            CancellationToken ct)
        {
            try
            {
                await device.InternalInitializeAsync(
                    characteristics, transcodeFormat, frameProcessor, ct).ConfigureAwait(false);
                return device;
            }
            catch
            {
                device.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Opens the device in one of Characteristics; it starts capturing at StartAsync. Each
        /// frame reaches pixelBufferArrived on the capture thread, and its buffer is released when
        /// the delegate returns, so the delegate copies out (ExtractImage) what it keeps.
        /// </summary>
        public Task<CaptureDevice> OpenAsync(
            VideoCharacteristics characteristics,
            Action<PixelBufferScope> pixelBufferArrived,
            CancellationToken ct = default) =>
            OnOpenWithFrameProcessorAsync(characteristics, TranscodeFormats.Auto,
                new DelegatedFrameProcessor(pixelBufferArrived, defaultBufferPool), ct);
    }
}
