/*
 * Replacement for FlashCap's core (a stand-in written from its callers in this repo): the value
 * types that describe a capture mode and a camera control. VideoCharacteristics compares by value,
 * because descriptors match a requested mode with Equals and group advertised modes on it; the
 * frame rate takes part by its rational value, so 60/2 and 30/1 are the same mode.
 */
using System;
using FlashCap.Utilities;

namespace FlashCap
{
    /// <summary>
    /// Pixel layouts a frame can arrive in. RGB24, RGB32 and ARGB32 use the byte order of a
    /// Windows DIB (blue first); YUYV, UYVY and NV12 are the usual YUV 4:2:2 and 4:2:0 layouts.
    /// </summary>
    public enum PixelFormats
    {
        Unknown,
        RGB24,
        RGB32,
        ARGB32,
        UYVY,
        YUYV,
        NV12,
        JPEG,
    }

    public enum DeviceTypes
    {
        VideoForWindows,
        PipeWire,
    }

    /// <summary>
    /// Auto keeps the frame as it came; PixelBuffer.ExtractImage converts YUV with BT.601 when the
    /// image is taken out.
    /// </summary>
    public enum TranscodeFormats
    {
        Auto,
    }

    public sealed class VideoCharacteristics : IEquatable<VideoCharacteristics>
    {
        public VideoCharacteristics(
            PixelFormats pixelFormat, int width, int height, Fraction framesPerSecond,
            string description, bool isDiscrete, string rawPixelFormat)
        {
            PixelFormat = pixelFormat;
            Width = width;
            Height = height;
            FramesPerSecond = framesPerSecond;
            Description = description;
            IsDiscrete = isDiscrete;
            RawPixelFormat = rawPixelFormat;
        }

        public PixelFormats PixelFormat { get; }
        public int Width { get; }
        public int Height { get; }
        public Fraction FramesPerSecond { get; }
        public string Description { get; }
        /// <summary>
        /// False when the mode was picked out of a range that the device advertised.
        /// </summary>
        public bool IsDiscrete { get; }
        public string RawPixelFormat { get; }

        /// <summary>
        /// Only the mode itself counts: pixel format, size and frame rate. The description, the
        /// raw format name and IsDiscrete are labels.
        /// </summary>
        public bool Equals(VideoCharacteristics? other) =>
            other is not null && PixelFormat == other.PixelFormat &&
            Width == other.Width && Height == other.Height &&
            FramesPerSecond.Equals(other.FramesPerSecond);

        public override bool Equals(object? obj) => Equals(obj as VideoCharacteristics);

        public override int GetHashCode() =>
            HashCode.Combine(PixelFormat, Width, Height, FramesPerSecond);
    }

    public enum CaptureDeviceControlTypes
    {
        Brightness,
        Contrast,
        Saturation,
        Hue,
        Gamma,
        Exposure,
        Gain,
        Sharpness,
    }

    /// <summary>
    /// One control a device offers: its range and step, its default, and whether it has an
    /// automatic mode that SetControlValueAsync can switch on.
    /// </summary>
    public sealed class CaptureDeviceControl
    {
        internal CaptureDeviceControl(CaptureDeviceControlTypes type,
            int minimum, int maximum, int step, int defaultValue, bool supportsAuto)
        {
            Type = type;
            Minimum = minimum;
            Maximum = maximum;
            Step = step;
            DefaultValue = defaultValue;
            SupportsAuto = supportsAuto;
        }

        public CaptureDeviceControlTypes Type { get; }
        public int Minimum { get; }
        public int Maximum { get; }
        public int Step { get; }
        public int DefaultValue { get; }
        public bool SupportsAuto { get; }
    }

    public sealed class CaptureDeviceControlValue
    {
        internal CaptureDeviceControlValue(CaptureDeviceControlTypes type, int value, bool isAuto)
        {
            Type = type;
            Value = value;
            IsAuto = isAuto;
        }

        public CaptureDeviceControlTypes Type { get; }
        public int Value { get; }
        public bool IsAuto { get; }
    }
}

namespace FlashCap.Utilities
{
    public readonly struct Fraction : IEquatable<Fraction>
    {
        public Fraction(int numerator, int denominator)
        {
            Numerator = numerator;
            Denominator = denominator;
        }

        public int Numerator { get; }
        public int Denominator { get; }

        /// <summary>
        /// Cross-multiplied in long, so 60/2 equals 30/1 and no product overflows.
        /// </summary>
        public bool Equals(Fraction other) =>
            (long)Numerator * other.Denominator == (long)other.Numerator * Denominator &&
            (Denominator == 0) == (other.Denominator == 0);

        public override bool Equals(object? obj) => obj is Fraction other && Equals(other);

        /// <summary>
        /// Hashes the reduced form, so equal values hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            long n = Numerator, d = Denominator, a = Math.Abs(n), b = Math.Abs(d);
            while (b != 0) (a, b) = (b, a % b);
            if (a == 0) return 0;
            if (d < 0) { n = -n; d = -d; }
            return HashCode.Combine(n / a, d / a);
        }

        public static explicit operator double(Fraction value) =>
            (double)value.Numerator / value.Denominator;
    }
}
