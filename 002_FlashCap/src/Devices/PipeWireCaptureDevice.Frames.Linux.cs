/*
 * Turns each frame that the PipeWire connection delivers into a FlashCap frame. The planes are
 * packed by PipeWireFrames.Normalize, either in place or into repackBuffer, and described by a
 * bitmap header built once for the device's format. The frame then goes to the frame processor
 * with its index and the clock's timestamp.
 */
using System;
using FlashCap.Internal;
using FlashCap.Internal.PipeWire;

namespace FlashCap.Devices;

public sealed partial class PipeWireCaptureDevice
{
    /// <summary>
    /// Runs on the PipeWire loop thread while the buffer is mapped; the processor copies the frame
    /// before this returns. PipeWire rows are top-down, so RGB rows are flipped into the bottom-up
    /// order that the DIB header with a positive height declares.
    /// </summary>
    private unsafe void OnFrame(PipeWirePlane[] planes)
    {
        if (frameProcessor is not { } processor)
        {
            return;
        }

        var characteristics = format.Characteristics;
        var frame = PipeWireFrames.Normalize(
            characteristics.PixelFormat, characteristics.Width, characteristics.Height,
            planes, false, ref repackBuffer);

        // Built on the first frame and kept until disposal, so a restart reuses it.
        if (bitmapHeader == IntPtr.Zero)
        {
            bitmapHeader = NativeMethods.AllocateBitmapHeader(characteristics);
        }

        // A zero pointer means Normalize packed the frame into repackBuffer.
        fixed (byte* repacked = repackBuffer)
        {
            processor.OnFrameArrived(this,
                frame.Pointer != IntPtr.Zero ? frame.Pointer : (IntPtr)repacked, frame.Length,
                clock.ElapsedMicroseconds, frameIndex++);
        }
    }
}
