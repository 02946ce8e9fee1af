/*
 * Replacement for FlashCap's core (a stand-in written from its callers in this repo): the internal
 * helpers the back ends lean on. NativeMethods holds the platform check, the native memory of the
 * frame header and the standard modes that ranges are expanded with. V4L2CameraControls maps each
 * control type onto V4L2 control ids, with the automatic switch where the type has one, and works
 * only through the four delegates a back end gives it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using FlashCap.Utilities;

namespace FlashCap.Internal
{
    internal static class ArrayEx
    {
        public static T[] Empty<T>() => Array.Empty<T>();
    }

    internal static class TaskCompat
    {
        public static Task CompletedTask => Task.CompletedTask;
    }

    /// <summary>
    /// Time since the last Restart, in microseconds; frames are stamped with it.
    /// </summary>
    internal sealed class TimestampCounter
    {
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();

        public void Restart() => stopwatch.Restart();

        public long ElapsedMicroseconds =>
            stopwatch.ElapsedTicks * 1_000_000 / Stopwatch.Frequency;
    }

    internal static class NativeMethods
    {
        [SupportedOSPlatformGuard("linux")]
        public static bool IsLinux() => OperatingSystem.IsLinux();

        /// <summary>
        /// Common camera sizes, largest first; a size range offers those that fall inside it.
        /// </summary>
        public static readonly (int Width, int Height)[] DefactoStandardResolutions =
        [
            (3840, 2160), (2560, 1440), (1920, 1200), (1920, 1080), (1600, 1200),
            (1280, 1024), (1280, 960), (1280, 800), (1280, 720), (1024, 768),
            (960, 540), (800, 600), (800, 450), (640, 480), (640, 360),
            (424, 240), (352, 288), (320, 240), (320, 180), (176, 144), (160, 120),
        ];

        /// <summary>
        /// Common frame rates, fastest first, including the NTSC ones (30000/1001 and so on).
        /// </summary>
        public static readonly Fraction[] DefactoStandardFramesPerSecond =
        [
            new(120, 1), new(60, 1), new(60000, 1001), new(50, 1), new(30, 1),
            new(30000, 1001), new(25, 1), new(24, 1), new(24000, 1001), new(20, 1),
            new(15, 1), new(10, 1), new(5, 1),
        ];

        public const uint BI_RGB = 0;
        public const uint BI_BITFIELDS = 3;
        // FourCC codes read as little-endian words: "YUY2", "UYVY", "NV12", "MJPG".
        public const uint FOURCC_YUY2 = 0x32595559;
        public const uint FOURCC_UYVY = 0x59565955;
        public const uint FOURCC_NV12 = 0x3231564E;
        public const uint FOURCC_MJPG = 0x47504A4D;

        [StructLayout(LayoutKind.Sequential)]
        public struct BITMAPINFOHEADER
        {
            public int biSize;
            public int biWidth;
            public int biHeight;
            public short biPlanes;
            public short biBitCount;
            public uint biCompression;
            public int biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public int biClrUsed;
            public int biClrImportant;
        }

        public static IntPtr AllocateMemory(int size) => Marshal.AllocHGlobal(size);

        public static void FreeMemory(IntPtr pointer) => Marshal.FreeHGlobal(pointer);

        /// <summary>
        /// Writes the DIB header that describes frames of this mode into new native memory, which
        /// the caller frees with FreeMemory. The height is positive: RGB rows are bottom-up, as in
        /// a DIB, and RGB rows are padded to four bytes. ARGB32 is told from RGB32 by BI_BITFIELDS
        /// (its fourth byte is alpha); the YUV formats and JPEG carry their FourCC.
        /// </summary>
        public static IntPtr AllocateBitmapHeader(VideoCharacteristics characteristics)
        {
            int width = characteristics.Width, height = characteristics.Height;
            (short bits, uint compression) = characteristics.PixelFormat switch
            {
                PixelFormats.RGB24 => ((short)24, BI_RGB),
                PixelFormats.RGB32 => ((short)32, BI_RGB),
                PixelFormats.ARGB32 => ((short)32, BI_BITFIELDS),
                PixelFormats.YUYV => ((short)16, FOURCC_YUY2),
                PixelFormats.UYVY => ((short)16, FOURCC_UYVY),
                PixelFormats.NV12 => ((short)12, FOURCC_NV12),
                PixelFormats.JPEG => ((short)24, FOURCC_MJPG),
                _ => throw new ArgumentException("Unsupported pixel format.", nameof(characteristics)),
            };
            int sizeImage = characteristics.PixelFormat switch
            {
                PixelFormats.JPEG => 0,
                PixelFormats.NV12 => checked(width * (height + (height + 1) / 2)),
                PixelFormats.YUYV or PixelFormats.UYVY => checked(width * 2 * height),
                _ => checked((width * bits / 8 + 3) & ~3) * height,
            };
            var header = new BITMAPINFOHEADER
            {
                biSize = Marshal.SizeOf<BITMAPINFOHEADER>(),
                biWidth = width,
                biHeight = height,
                biPlanes = 1,
                biBitCount = bits,
                biCompression = compression,
                biSizeImage = sizeImage,
            };
            var pointer = AllocateMemory(header.biSize);
            Marshal.StructureToPtr(header, pointer, false);
            return pointer;
        }
    }

    internal static class NativeMethods_V4L2
    {
        /// <summary>
        /// The part of V4L2's control description that the adapter uses.
        /// </summary>
        public struct v4l2_queryctrl
        {
            public int minimum;
            public int maximum;
            public int step;
            public int default_value;
        }
    }

    /// <summary>
    /// Reads and writes camera controls by V4L2 id through the back end's delegates: the range of
    /// an id (null when the device lacks it), its current value, a write, and whether a value is
    /// allowed.
    /// </summary>
    internal sealed class V4L2CameraControls
    {
        /// <summary>
        /// Id is the control's own id. AutoId, when not zero, is its automatic switch: Manual is
        /// the switch's value for manual mode, and AutoValues the values that mean automatic, in
        /// order of preference (exposure's menu: 3 aperture priority, 0 auto; 1 is manual).
        /// </summary>
        private readonly struct Map(uint id, uint autoId = 0, int manual = 0, params int[] autoValues)
        {
            public readonly uint Id = id;
            public readonly uint AutoId = autoId;
            public readonly int Manual = manual;
            public readonly int[] AutoValues = autoValues;
        }

        private static readonly Dictionary<CaptureDeviceControlTypes, Map> maps = new()
        {
            [CaptureDeviceControlTypes.Brightness] = new(0x00980900, 0x00980920, 0, 1),  // V4L2_CID_BRIGHTNESS, AUTOBRIGHTNESS
            [CaptureDeviceControlTypes.Contrast] = new(0x00980901),                      // V4L2_CID_CONTRAST
            [CaptureDeviceControlTypes.Saturation] = new(0x00980902),                    // V4L2_CID_SATURATION
            [CaptureDeviceControlTypes.Hue] = new(0x00980903, 0x00980919, 0, 1),         // V4L2_CID_HUE, HUE_AUTO
            [CaptureDeviceControlTypes.Gamma] = new(0x00980910),                         // V4L2_CID_GAMMA
            [CaptureDeviceControlTypes.Exposure] = new(0x009A0902, 0x009A0901, 1, 3, 0), // V4L2_CID_EXPOSURE_ABSOLUTE, EXPOSURE_AUTO
            [CaptureDeviceControlTypes.Gain] = new(0x00980913, 0x00980912, 0, 1),        // V4L2_CID_GAIN, AUTOGAIN
            [CaptureDeviceControlTypes.Sharpness] = new(0x0098091B),                     // V4L2_CID_SHARPNESS
        };

        private readonly Func<uint, NativeMethods_V4L2.v4l2_queryctrl?> getRange;
        private readonly Func<uint, int?> getValue;
        private readonly Func<uint, int, bool> setValue;
        private readonly Func<uint, int, bool> accepts;

        public V4L2CameraControls(
            Func<uint, NativeMethods_V4L2.v4l2_queryctrl?> getRange,
            Func<uint, int?> getValue,
            Func<uint, int, bool> setValue,
            Func<uint, int, bool> accepts)
        {
            this.getRange = getRange;
            this.getValue = getValue;
            this.setValue = setValue;
            this.accepts = accepts;
        }

        /// <summary>
        /// The automatic mode counts only when its switch takes both the manual value and an
        /// automatic one.
        /// </summary>
        private bool SupportsAuto(Map map) =>
            map.AutoId != 0 && getRange(map.AutoId) != null && accepts(map.AutoId, map.Manual) &&
            map.AutoValues.Any(value => accepts(map.AutoId, value));

        public CaptureDeviceControl[] GetControls() =>
        [
            .. maps.OrderBy(pair => pair.Key).
                Where(pair => getRange(pair.Value.Id) != null).
                Select(pair =>
                {
                    var range = getRange(pair.Value.Id)!.Value;
                    return new CaptureDeviceControl(pair.Key, range.minimum, range.maximum,
                        range.step, range.default_value, SupportsAuto(pair.Value));
                })
        ];

        /// <summary>
        /// Null when the device lacks the control or its value can't be read. IsAuto is true when
        /// the automatic switch holds anything but its manual value.
        /// </summary>
        public CaptureDeviceControlValue? GetValue(CaptureDeviceControlTypes type)
        {
            if (!maps.TryGetValue(type, out var map) || getRange(map.Id) == null ||
                getValue(map.Id) is not { } value) return null;
            bool isAuto = map.AutoId != 0 && getValue(map.AutoId) is { } mode && mode != map.Manual;
            return new(type, value, isAuto);
        }

        /// <summary>
        /// isAuto switches the automatic mode on and leaves the value alone. Otherwise the value is
        /// checked first, so nothing is written for a refused one; then an automatic mode that is
        /// on is switched off, and the value is written.
        /// </summary>
        public bool SetValue(CaptureDeviceControlTypes type, int value, bool isAuto)
        {
            if (!maps.TryGetValue(type, out var map) || getRange(map.Id) == null) return false;
            if (isAuto)
            {
                if (!SupportsAuto(map)) return false;
                // Already automatic (in any mode but the manual one): nothing to write.
                if (getValue(map.AutoId) is { } mode && mode != map.Manual) return true;
                return setValue(map.AutoId, map.AutoValues.First(candidate => accepts(map.AutoId, candidate)));
            }
            if (!accepts(map.Id, value)) return false;
            if (map.AutoId != 0 && getValue(map.AutoId) is { } current && current != map.Manual &&
                !setValue(map.AutoId, map.Manual)) return false;
            return setValue(map.Id, value);
        }
    }
}
