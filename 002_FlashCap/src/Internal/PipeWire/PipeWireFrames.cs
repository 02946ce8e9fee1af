/*
 * Packs one captured frame into a single buffer laid out row by row, or returns the source pointer
 * when the layout already fits. Normalize checks the planes and works out the row length and
 * stride. It then either returns the native pointer, or fills the caller's reusable scratch array
 * through CopyRows, which can flip RGB rows.
 */
using System;
using System.Runtime.InteropServices;

namespace FlashCap.Internal.PipeWire;

internal static class PipeWireFrames
{
    /// <summary>
    /// JPEG passes through as one compressed plane. A zero pointer is returned when the bytes went
    /// into scratch. scratch is replaced only when it is too small, and it is kept through the ref
    /// for the next frame.
    /// </summary>
    internal static PipeWireFrame Normalize(PixelFormats format, int width, int height,
        PipeWirePlane[] planes, bool rgbBottomUp, ref byte[]? scratch)
    {
        if (width <= 0 || height <= 0 || planes.Length == 0)
            throw new ArgumentException("Invalid PipeWire frame dimensions or planes.");

        var first = planes[0];
        if (format == PixelFormats.JPEG)
        {
            if (planes.Length != 1 || first.Pointer == IntPtr.Zero || first.Length <= 0)
                throw new ArgumentException("Invalid PipeWire JPEG frame.");
            return new(first.Pointer, first.Length);
        }

        bool bgr = format is PixelFormats.RGB24 or PixelFormats.RGB32 or PixelFormats.ARGB32;
        int rowLength = format switch
        {
            PixelFormats.RGB24 => checked(width * 3),
            PixelFormats.RGB32 or PixelFormats.ARGB32 => checked(width * 4),
            PixelFormats.UYVY or PixelFormats.YUYV => checked(width * 2),
            PixelFormats.NV12 when (width & 1) == 0 => width,
            _ => throw new ArgumentException("Unsupported PipeWire frame format or dimensions.")
        };
        // RGB rows are padded to a multiple of four bytes: width 5 in RGB24 gives a row length of
        // 15 and a stride of 16.
        int targetStride = bgr ? checked(rowLength + 3) & ~3 : rowLength;
        // NV12 adds one chroma row per two luma rows, rounded up: 640x480 gives 640 * (480 + 240)
        // = 460800 bytes.
        int planeOffsetRows = format == PixelFormats.NV12 ? checked(height + 1) / 2 : 0;
        int outputLength = checked(targetStride * (height + planeOffsetRows));
        if (planes.Length != 1 && (format != PixelFormats.NV12 || planes.Length != 2))
            throw new ArgumentException("Unexpected PipeWire plane count.");

        ValidatePlane(first, rowLength, height);
        PipeWirePlane second = default;
        if (planeOffsetRows > 0)
        {
            if (planes.Length == 2)
                second = planes[1];
            else
            {
                // With one plane, the chroma rows start after height full-stride luma rows and
                // reuse the luma stride.
                int offset = checked(first.Stride * height);
                if (offset > first.Length) throw new ArgumentException("Truncated PipeWire NV12 frame.");
                second = new(first.Pointer + offset, first.Length - offset, first.Stride);
            }
            ValidatePlane(second, rowLength, planeOffsetRows);
        }

        // Zero copy needs the chroma rows directly after the luma rows at the packed stride.
        bool contiguous = planes.Length == 1
            ? first.Length >= outputLength
            : first.Length >= targetStride * height && second.Stride == targetStride &&
              second.Length >= targetStride * planeOffsetRows &&
              second.Pointer == first.Pointer + targetStride * height;
        // RGB rows are reversed unless the source is bottom-up. A single row reads the same either
        // way.
        if (contiguous && first.Stride == targetStride && (!bgr || rgbBottomUp || height == 1))
            return new(first.Pointer, outputLength);

        if (scratch == null || scratch.Length < outputLength) scratch = new byte[outputLength];
        CopyRows(first, height, rowLength, scratch, 0, targetStride, bgr && !rgbBottomUp);
        if (planeOffsetRows > 0)
            CopyRows(second, planeOffsetRows, rowLength, scratch, checked(targetStride * height), targetStride, false);
        return new(IntPtr.Zero, outputLength);
    }

    private static void ValidatePlane(PipeWirePlane plane, int rowLength, int rows)
    {
        // The last row needs only rowLength bytes: three rows at stride 16 and length 15 need 47.
        // The long arithmetic avoids overflow.
        if (plane.Pointer == IntPtr.Zero || plane.Stride < rowLength ||
            plane.Length < (long)(rows - 1) * plane.Stride + rowLength)
            throw new ArgumentException("Invalid or truncated PipeWire frame plane.");
    }

    private static void CopyRows(PipeWirePlane plane, int rows, int rowLength,
        byte[] target, int offset, int targetStride, bool reverse)
    {
        for (int row = 0; row < rows; row++)
        {
            int source = reverse ? rows - row - 1 : row;
            int destination = checked(offset + row * targetStride);
            Marshal.Copy(plane.Pointer + checked(source * plane.Stride), target,
                destination, rowLength);
            // Padding is cleared so bytes from an earlier frame in scratch do not remain.
            Array.Clear(target, destination + rowLength, targetStride - rowLength);
        }
    }
}
