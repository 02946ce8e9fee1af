/*
 * Wraps one PipeWire camera as a capture device descriptor. The base class receives the
 * characteristics of every advertised format, and the identity joins the camera's serial and node
 * name. Opening first maps the requested characteristics back to one of the camera's own formats,
 * then builds the PipeWire capture device from that format.
 */
using FlashCap.Internal;
using FlashCap.Internal.PipeWire;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace FlashCap.Devices;

/// <summary>
/// A labeled camera exposed through PipeWire.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class PipeWireDeviceDescriptor
    : CaptureDeviceDescriptor
{
    /// <summary>
    /// Kept so that opening can recover the full format object, since the base class only holds the
    /// characteristics.
    /// </summary>
    private readonly PipeWireCamera camera;

    internal PipeWireDeviceDescriptor(
        PipeWireCamera camera, BufferPool bufferPool)
        : base(camera.Name, camera.Description,
            camera.Formats.Select(
                static format => format.Characteristics).ToArray(),
            bufferPool)
    {
        this.camera = camera;
    }

    /// <summary>
    /// Gets the stable PipeWire identity for capture coordination.
    /// </summary>
    public override object Identity =>
        $"pipewire:{camera.Serial}:{camera.NodeName}";

    /// <inheritdoc />
    public override DeviceTypes DeviceType =>
        DeviceTypes.PipeWire;

    /// <inheritdoc />
    protected override Task<CaptureDevice>
        OnOpenWithFrameProcessorAsync(
            VideoCharacteristics characteristics,
            TranscodeFormats transcodeFormat,
            FrameProcessor frameProcessor,
            CancellationToken ct)
    {
        // Matching uses Equals on the characteristics, and the first advertised format that
        // matches wins.
        var supportedFormat = camera.Formats.FirstOrDefault(candidate =>
            candidate.Characteristics.Equals(characteristics));
        if (supportedFormat is null)
            throw new ArgumentException(
                "The camera does not advertise this format.",
                nameof(characteristics));

        // The device is bound to the matched format rather than to the caller's characteristics.
        return InternalOnOpenWithFrameProcessorAsync(
            new PipeWireCaptureDevice(
                Identity, camera, supportedFormat),
            characteristics, transcodeFormat, frameProcessor, ct);
    }
}
