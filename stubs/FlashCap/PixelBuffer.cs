/*
 * Replacement for FlashCap's core (a stand-in written from its callers in this repo): the frame
 * buffer and its memory pool. CopyIn copies one frame, as the device's DIB header describes it,
 * into an array rented from the pool. ExtractImage gives bytes that an image decoder reads: a JPEG
 * frame as it came, and every raw frame as a BMP file, the YUV ones converted to RGB with the
 * BT.601 (studio range) matrix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using FlashCap.Internal;

namespace FlashCap
{
    public abstract class BufferPool
    {
        /// <summary>
        /// Returns an array at least minimumSize long; its contents are undefined.
        /// </summary>
        public abstract byte[] Rent(int minimumSize);

        public abstract void Return(byte[] buffer);
    }

    /// <summary>
    /// Keeps a few returned arrays and hands out the first one large enough, so a running capture
    /// reuses the same memory frame after frame.
    /// </summary>
    public sealed class DefaultBufferPool : BufferPool
    {
        private const int Kept = 4;
        private readonly List<byte[]> free = [];

        public override byte[] Rent(int minimumSize)
        {
            lock (free)
            {
                int index = free.FindIndex(buffer => buffer.Length >= minimumSize);
                if (index >= 0)
                {
                    var buffer = free[index];
                    free.RemoveAt(index);
                    return buffer;
                }
            }
            return new byte[minimumSize];
        }

        public override void Return(byte[] buffer)
        {
            lock (free)
            {
                if (free.Count < Kept) free.Add(buffer);
            }
        }
    }

    public sealed class PixelBuffer
    {
        private readonly BufferPool bufferPool;
        private byte[]? data;
        private int length;
        private NativeMethods.BITMAPINFOHEADER header;
        private PixelFormats format;

        internal PixelBuffer(BufferPool bufferPool) =>
            this.bufferPool = bufferPool;

        public TimeSpan Timestamp { get; private set; }
        public long FrameIndex { get; private set; }

        /// <summary>
        /// Copies size bytes at pData; the memory may be reused once this returns. The header at
        /// bitmapHeader says what the bytes hold. Auto, the only transcode format, keeps them as
        /// they came.
        /// </summary>
        internal void CopyIn(
            IntPtr bitmapHeader, IntPtr pData, int size,
            long timestampMicroseconds, long frameIndex,
            TranscodeFormats transcodeFormat)
        {
            header = Marshal.PtrToStructure<NativeMethods.BITMAPINFOHEADER>(bitmapHeader);
            format = (header.biCompression, header.biBitCount) switch
            {
                (NativeMethods.BI_RGB, 24) => PixelFormats.RGB24,
                (NativeMethods.BI_RGB, 32) => PixelFormats.RGB32,
                (NativeMethods.BI_BITFIELDS, 32) => PixelFormats.ARGB32,
                (NativeMethods.FOURCC_YUY2, _) => PixelFormats.YUYV,
                (NativeMethods.FOURCC_UYVY, _) => PixelFormats.UYVY,
                (NativeMethods.FOURCC_NV12, _) => PixelFormats.NV12,
                (NativeMethods.FOURCC_MJPG, _) => PixelFormats.JPEG,
                _ => PixelFormats.Unknown,
            };
            if (data != null && data.Length < size)
            {
                bufferPool.Return(data);
                data = null;
            }
            data ??= bufferPool.Rent(size);
            Marshal.Copy(pData, data, 0, size);
            length = size;
            Timestamp = TimeSpan.FromTicks(timestampMicroseconds * 10);
            FrameIndex = frameIndex;
        }

        /// <summary>
        /// Gives the frame's memory back to the pool; the buffer is empty until the next CopyIn.
        /// </summary>
        internal void Release()
        {
            if (data != null) bufferPool.Return(data);
            data = null;
        }

        /// <summary>
        /// Returns a new array each time, so it stays valid after the buffer is released.
        /// </summary>
        public byte[] ExtractImage()
        {
            var data = this.data ?? throw new InvalidOperationException("The pixel buffer holds no frame.");
            int width = header.biWidth, height = header.biHeight, rows = Math.Abs(height);
            switch (format)
            {
                case PixelFormats.JPEG:
                    return data.AsSpan(0, length).ToArray();
                case PixelFormats.RGB24:
                case PixelFormats.RGB32:
                    return Bitmap(width, height, header.biBitCount, false,
                        Frame(data, Stride(width, header.biBitCount) * rows));
                case PixelFormats.ARGB32:
                    return Bitmap(width, height, 32, true, Frame(data, width * 4 * rows));
                case PixelFormats.YUYV:
                case PixelFormats.UYVY:
                    return FromYuv422(Frame(data, width * 2 * rows), width, rows, format == PixelFormats.UYVY);
                case PixelFormats.NV12 when (width & 1) == 0:
                    return FromNv12(Frame(data, width * (rows + (rows + 1) / 2)), width, rows);
                default:
                    throw new NotSupportedException("The frame's pixel format can't be extracted.");
            }
        }

        private ReadOnlySpan<byte> Frame(byte[] data, int needed) =>
            needed > 0 && length >= needed
                ? data.AsSpan(0, needed)
                : throw new InvalidDataException("The frame is shorter than its format needs.");

        /// <summary>
        /// DIB rows are padded to a multiple of four bytes.
        /// </summary>
        private static int Stride(int width, int bits) => checked(width * bits / 8 + 3) & ~3;

        /// <summary>
        /// Writes a BMP file: the 14-byte file header, then a 40-byte BITMAPINFOHEADER, or for
        /// alpha a 108-byte BITMAPV4HEADER whose masks name the bytes B, G, R, A, then the pixels.
        /// </summary>
        private static byte[] Bitmap(int width, int height, int bits, bool alpha, ReadOnlySpan<byte> pixels)
        {
            int headerSize = alpha ? 108 : 40, offset = 14 + headerSize;
            var file = new byte[offset + pixels.Length];
            var writer = new BinaryWriter(new MemoryStream(file));
            writer.Write((byte)'B'); writer.Write((byte)'M');
            writer.Write(file.Length); writer.Write(0); writer.Write(offset);
            writer.Write(headerSize); writer.Write(width); writer.Write(height);
            writer.Write((short)1); writer.Write((short)bits);
            writer.Write(alpha ? NativeMethods.BI_BITFIELDS : NativeMethods.BI_RGB);
            writer.Write(pixels.Length); writer.Write(2835); writer.Write(2835);
            writer.Write(0); writer.Write(0);
            if (alpha)
            {
                writer.Write(0x00FF0000u); writer.Write(0x0000FF00u);
                writer.Write(0x000000FFu); writer.Write(0xFF000000u);
                writer.Write(0x73524742u);   // LCS_sRGB; the endpoints and gammas stay zero
            }
            pixels.CopyTo(file.AsSpan(offset));
            return file;
        }

        private static byte Clamp(int value) =>
            (byte)(value < 0 ? 0 : value > 255 ? 255 : value);

        /// <summary>
        /// BT.601 studio range in 8.8 fixed point: R = 1.164(Y-16) + 1.596(V-128) and so on. The
        /// pixel goes in B, G, R order at target.
        /// </summary>
        private static void Rgb(int y, int u, int v, Span<byte> target)
        {
            int c = 298 * (y - 16) + 128, d = u - 128, e = v - 128;
            target[0] = Clamp((c + 516 * d) >> 8);
            target[1] = Clamp((c - 100 * d - 208 * e) >> 8);
            target[2] = Clamp((c + 409 * e) >> 8);
        }

        /// <summary>
        /// Two pixels share one U and one V: Y0 U Y1 V for YUYV, U Y0 V Y1 for UYVY. An odd last
        /// pixel has no V byte and takes neutral chroma for it. The BMP is bottom-up, so source
        /// row r lands in row rows - 1 - r.
        /// </summary>
        private static byte[] FromYuv422(ReadOnlySpan<byte> source, int width, int rows, bool uyvy)
        {
            int stride = Stride(width, 24), rowLength = width * 2;
            var pixels = new byte[stride * rows];
            for (int row = 0; row < rows; row++)
            {
                var line = source.Slice(row * rowLength, rowLength);
                var target = pixels.AsSpan((rows - 1 - row) * stride);
                for (int x = 0; x < width; x += 2)
                {
                    int at = x * 2;
                    int y0 = line[at + (uyvy ? 1 : 0)], u = line[at + (uyvy ? 0 : 1)];
                    int v = at + 3 - (uyvy ? 1 : 0) < rowLength ? line[at + (uyvy ? 2 : 3)] : 128;
                    Rgb(y0, u, v, target.Slice(x * 3));
                    if (x + 1 < width) Rgb(line[at + (uyvy ? 3 : 2)], u, v, target.Slice(x * 3 + 3));
                }
            }
            return Bitmap(width, rows, 24, false, pixels);
        }

        /// <summary>
        /// A full-size Y plane, then one row of interleaved U, V pairs for every two rows of Y.
        /// </summary>
        private static byte[] FromNv12(ReadOnlySpan<byte> source, int width, int rows)
        {
            int stride = Stride(width, 24);
            var pixels = new byte[stride * rows];
            var chroma = source.Slice(width * rows);
            for (int row = 0; row < rows; row++)
            {
                var luma = source.Slice(row * width, width);
                var pairs = chroma.Slice(row / 2 * width, width);
                var target = pixels.AsSpan((rows - 1 - row) * stride);
                for (int x = 0; x < width; x++)
                    Rgb(luma[x], pairs[x & ~1], pairs[x | 1], target.Slice(x * 3));
            }
            return Bitmap(width, rows, 24, false, pixels);
        }
    }

    /// <summary>
    /// Hands one frame to the caller's delegate; disposing it releases the frame.
    /// </summary>
    public sealed class PixelBufferScope : IDisposable
    {
        internal PixelBufferScope(PixelBuffer buffer) =>
            Buffer = buffer;

        public PixelBuffer Buffer { get; }

        public void Dispose() => Buffer.Release();
    }
}
