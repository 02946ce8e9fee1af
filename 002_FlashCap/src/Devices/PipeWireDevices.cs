using FlashCap.Internal;
using FlashCap.Internal.PipeWire;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace FlashCap.Devices;

/// <summary>
/// Enumerates labeled cameras through PipeWire.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class PipeWireDevices
    : CaptureDevices
{
    /// <summary>
    /// Initializes with the default buffer pool.
    /// </summary>
    public PipeWireDevices() : this(new DefaultBufferPool())
    {
    }

    /// <summary>
    /// Initializes with a shared buffer pool.
    /// </summary>
    public PipeWireDevices(BufferPool defaultBufferPool)
        : base(defaultBufferPool)
    {
    }

    /// <inheritdoc />
    [UnconditionalSuppressMessage(
#if NET8_0_OR_GREATER
        "Trimming",
#else
        "ReflectionAnalysis",
#endif
        "IL2046",
        Justification =
            "This backend does not enumerate DirectShow devices.")]
    protected override IEnumerable<CaptureDeviceDescriptor>
        OnEnumerateDescriptors()
    {
        throw new NotSupportedException(
            "PipeWire camera enumeration requires " +
            "EnumerateDescriptorsAsync.");
    }

    private readonly struct Snapshot
    {
        internal readonly PipeWireCamera[] Cameras;
        internal readonly bool Unrestricted;

        internal Snapshot(PipeWireCamera[] cameras, bool unrestricted)
        {
            Cameras = cameras;
            Unrestricted = unrestricted;
        }
    }

    private static async Task<Snapshot> GetCamerasAsync(
        bool usePortal, CancellationToken ct)
    {
        Snapshot result;
        try
        {
            using var connection = await PipeWireConnection.OpenAsync(
                usePortal, ct).ConfigureAwait(false);
            result = new Snapshot(connection.GetCameras(),
                connection.HasUnrestrictedAccess);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or
                DllNotFoundException or EntryPointNotFoundException or
                BadImageFormatException or OperationCanceledException)
        {
            ct.ThrowIfCancellationRequested();
            Trace.WriteLine(
                $"FlashCap: PipeWire " +
                $"{(usePortal ? "portal" : "direct")} enumeration " +
                $"unavailable: {ex}");
            result = new Snapshot(
                Array.Empty<PipeWireCamera>(), false);
        }

        ct.ThrowIfCancellationRequested();
        return result;
    }

    [UnconditionalSuppressMessage(
#if NET8_0_OR_GREATER
        "Trimming",
#else
        "ReflectionAnalysis",
#endif
        "IL2046",
        Justification =
            "This backend does not enumerate DirectShow devices.")]
    protected override async IAsyncEnumerable<CaptureDeviceDescriptor>
        OnEnumerateDescriptorsAsync(
            [EnumeratorCancellation] CancellationToken ct)
    {
        var snapshot = await GetCamerasAsync(false, ct)
            .ConfigureAwait(false);
        var cameras = new List<PipeWireCamera>(snapshot.Cameras);
        if (!snapshot.Unrestricted)
        {
            var portalSnapshot = await GetCamerasAsync(true, ct)
                .ConfigureAwait(false);
            var existing = new HashSet<string>();
            foreach (var camera in cameras)
            {
                existing.Add(camera.Serial + ":" + camera.NodeName);
            }

            foreach (var camera in portalSnapshot.Cameras)
            {
                if (existing.Add(camera.Serial + ":" +
                        camera.NodeName))
                {
                    cameras.Add(camera);
                }
            }
        }

        foreach (var camera in cameras)
        {
            ct.ThrowIfCancellationRequested();
            yield return new PipeWireDeviceDescriptor(
                camera, DefaultBufferPool);
        }
    }
}
