/*
 * Reads format objects copied from native memory, expands their size and rate choices into
 * concrete capture formats, and builds the format and buffer objects sent back. Parse gets a
 * key-to-Choice map from ReadProperties. For each supported pixel format, it uses Expand to pair
 * every allowed size with every allowed rate, then drops duplicates. CreateFormatParameters writes
 * the same keys that Parse reads, through BuildObject.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using FlashCap.Utilities;

#pragma warning disable CA1031, CA2201, IDE0057

namespace FlashCap.Internal.PipeWire
{
    internal static class PipeWireFormats
    {
        private const uint MediaType = 1;
        private const uint MediaSubtype = 2;
        private const uint VideoFormat = 0x00020001;
        private const uint VideoSize = 0x00020003;
        private const uint VideoRate = 0x00020004;

        /// <summary>
        /// Values of the media type and subtype properties: video, raw and JPEG.
        /// </summary>
        private const uint VideoMediaType = 2;
        private const uint RawSubtype = 1;
        private const uint JpegSubtype = 0x00020002;

        /// <summary>
        /// The first word is the body size; the copy adds the 8-byte prefix, and negative sizes or
        /// sizes above 0x1000000 are rejected before allocating.
        /// </summary>
        internal static byte[] ReadPod(nint pointer)
        {
            var length = Marshal.ReadInt32(pointer);
            if (length is < 0 or > 0x1000000) throw
                new InvalidDataException("Invalid PipeWire format parameter size.");

            var result = new byte[length + 8];
            Marshal.Copy(pointer, result, 0, result.Length);
            return result;
        }

        #region Choice class

        /// <summary>
        /// Values holds one array per element: one word for 4-byte types and two words, such as
        /// width and height, for 8-byte types.
        /// </summary>
        private sealed class Choice
        {
            internal readonly uint Kind;
            internal readonly uint ElementType;
            internal readonly uint[][] Values;
            internal uint First => Values[0][0];
            internal Choice(uint kind, uint elementType, uint[][] values)
            {
                Kind = kind;
                ElementType = elementType;
                Values = values;
            }
        }

        #endregion

        internal static PipeWireFormat[] Parse(byte[] pod)
        {
            var properties = ReadProperties(pod, out var hasDmaBufModifier);
            // Gives up on formats with a DMA-BUF modifier, a media type value other than 2, or
            // sizes and rates that are not the two-word types 10 and 11.
            if (hasDmaBufModifier || !properties.TryGetValue(MediaType, out var media) ||
                media.First != VideoMediaType ||
                !properties.TryGetValue(MediaSubtype, out var subtype) ||
                !properties.TryGetValue(VideoSize, out var sizes) || sizes.ElementType != 10 ||
                !properties.TryGetValue(VideoRate, out var rates) || rates.ElementType != 11)
                return [];

            uint[] rawFormats;
            // Subtype 0x00020002 maps to JPEG and has no raw format list, so a single 0 makes the
            // loop run once. Subtype 1 needs a list of type-3 formats.
            if (subtype.First == JpegSubtype) rawFormats = [0];
            else if (subtype.First == RawSubtype &&
                properties.TryGetValue(VideoFormat, out var formats) &&
                formats.ElementType == 3) rawFormats = [.. formats.Values.Select(value => value[0]).Distinct()];
            else return [];

            var accumulator =
                new List<PipeWireFormat>();
            foreach (var raw in rawFormats)
            {
                var format = subtype.First == JpegSubtype
                    ? PixelFormats.JPEG
                    : raw switch {
                        4 => PixelFormats.YUYV,
                        5 => PixelFormats.UYVY,
                        8 => PixelFormats.RGB32,
                        12 => PixelFormats.ARGB32,
                        16 => PixelFormats.RGB24,
                        23 => PixelFormats.NV12,
                        _ => PixelFormats.Unknown
                    };
                if (format == PixelFormats.Unknown) continue;
                foreach (var size in Expand(sizes, NativeMethods.DefactoStandardResolutions.Select(value => new[] {
                    (uint)value.Width, (uint)value.Height
                }), false))
                    foreach (var rate in Expand(rates,
                        NativeMethods.DefactoStandardFramesPerSecond.Select(value => new[] {
                            (uint)value.Numerator, (uint)value.Denominator
                        }), true))
                    {
                        // Skips zero sizes or rates, parts above int.MaxValue, and NV12 with an
                        // odd width.
                        if (size[0] == 0 || size[1] == 0 || size[0] > int.MaxValue ||
                            size[1] > int.MaxValue || rate[0] == 0 || rate[1] == 0 ||
                            rate[0] > int.MaxValue || rate[1] > int.MaxValue ||
                            (format == PixelFormats.NV12 && (size[0] & 1) != 0)) continue;

                        // Raw formats are named by their code, so raw 4 gives "SPA:4".
                        var name = format == PixelFormats.JPEG
                            ? "MJPEG" : "SPA:" + raw;
                        accumulator.Add(new(subtype.First, raw, new VideoCharacteristics(
                            format, (int)size[0], (int)size[1], new((int)rate[0], (int)rate[1]), name,
                            sizes.Kind is 0 or 3 && rates.Kind is 0 or 3, name)));
                    }
            }
            // Range candidates can repeat, for example when the default equals a standard value,
            // so only the first format with equal characteristics is kept.
            return [.. accumulator
                .GroupBy(value => value.Characteristics)
                .Select(group => group.First())];
        }

        /// <summary>
        /// Kinds 0 and 3 return their values unchanged. Kinds 1 and 2 need a default, a minimum and
        /// a maximum, with an optional step. Their candidates are those three values plus the
        /// standard list, kept only if they fall within the range. Any other kind gives nothing.
        /// </summary>
        private static IEnumerable<uint[]> Expand(Choice choice,
            IEnumerable<uint[]> standards, bool fraction)
        {
            if (choice.Kind is 0 or 3) return choice.Values;
            if (choice.Kind is not (1 or 2) || choice.Values.Length < 3) return [];

            var min = choice.Values[1];
            var max = choice.Values[2];
            var step = choice.Kind == 2 && choice.Values.Length >= 4 ? choice.Values[3] : null;
            // Rates are compared as fractions by cross-multiplying in ulong, which can't overflow
            // for uint parts. With min 1/1 and max 30/1, 60/2 passes because 60x1 is at least 1x2
            // and at most 30x2. The range tests run before the step tests, so the unsigned
            // subtraction never wraps.
            return choice.Values.Take(3).Concat(standards).Where(value =>
                fraction
                    ? value[1] != 0 && min[1] != 0 && max[1] != 0 &&
                      (ulong)value[0] * min[1] >= (ulong)min[0] * value[1] &&
                      (ulong)value[0] * max[1] <= (ulong)max[0] * value[1] &&
                      (step == null || FractionStepMatches(value, min, step))
                    : value[0] >= min[0] && value[0] <= max[0] &&
                      value[1] >= min[1] && value[1] <= max[1] &&
                      (step == null || (step[0] > 0 && step[1] > 0 &&
                      (value[0] - min[0]) % step[0] == 0 &&
                      (value[1] - min[1]) % step[1] == 0)));
        }

        /// <summary>
        /// (v0/v1 - m0/m1) divided by (s0/s1) reduces to (v0m1 - m0v1)s1 over v1m1s0, and the value
        /// matches when this has no remainder. With min 15/1, step 5/1 and value 25/1, 10 % 5 is 0,
        /// so it matches. Decimal holds these products without overflow.
        /// </summary>
        private static bool FractionStepMatches(uint[] value, uint[] min, uint[] step)
        {
            if (step[0] == 0 || step[1] == 0) return false;
            var offset = (decimal)value[0] * min[1] - (decimal)min[0] * value[1];
            var scaled = offset * step[1];
            var denominator = (decimal)value[1] * min[1] * step[0];
            return scaled % denominator == 0;
        }

        /// <summary>
        /// Uses the same layout as the control reader: a 16-byte object header, 16-byte property
        /// headers, an optional 16-byte choice header and 8-byte alignment. The DMA-BUF modifier
        /// key is recorded even though its value is skipped.
        /// </summary>
        private static Dictionary<uint, Choice> ReadProperties(byte[] pod,
            out bool hasDmaBufModifier)
        {
            uint Read(int offset)
                => BitConverter.ToUInt32(pod, offset);

            hasDmaBufModifier = false;
            if (pod.Length < 16 || Read(0) != pod.Length - 8 ||
                Read(4) != 15 || Read(8) != 0x00040003) throw
                new InvalidDataException("Invalid PipeWire format object.");

            var properties = new Dictionary<uint, Choice>();
            var offset = 16;
            while (offset < pod.Length)
            {
                if (pod.Length - offset < 16) throw
                    new InvalidDataException("Truncated PipeWire property.");

                var key = Read(offset);
                hasDmaBufModifier |= key == 0x00020002U;
                var length = Read(offset + 8);
                var type = Read(offset + 12);
                if ((ulong)length > (uint)(pod.Length - offset - 16)) throw
                    new InvalidDataException("Truncated PipeWire value.");

                var valueStart = offset + 16;
                var valueEnd = checked(valueStart + (int)length);
                var kind = 0U;
                var elementLength = length;

                if (type == 19)
                {
                    if (length < 16) throw
                        new InvalidDataException("Truncated PipeWire choice.");
                    kind = Read(valueStart);
                    elementLength = Read(valueStart + 8);
                    type = Read(valueStart + 12);
                    valueStart += 16;
                }

                if ((type is 3 or 4 && elementLength == 4) ||
                    (type is 10 or 11 && elementLength == 8))
                {
                    // At least one whole element is required, so Choice.First always exists.
                    if (valueStart == valueEnd || (valueEnd - valueStart) % elementLength != 0) throw
                        new InvalidDataException("Invalid PipeWire choice values.");

                    var values = new List<uint[]>();
                    while (valueStart < valueEnd)
                    {
                        values.Add(elementLength == 4
                            ? [Read(valueStart)]
                            : [Read(valueStart), Read(valueStart + 4)]);
                        valueStart += (int)elementLength;
                    }
                    properties[key] = new(kind, type, values.ToArray());
                }
                offset = checked(valueEnd + 7) & ~7;
                if (offset > pod.Length) throw
                    new InvalidDataException("Invalid PipeWire property alignment.");
            }
            return properties;
        }

        private readonly struct Property
        {
            internal readonly uint Key;
            internal readonly uint Type;
            internal readonly uint[] Values;
            internal Property(uint key, uint type, params uint[] values)
            {
                Key = key;
                Type = type;
                Values = values;
            }
        }

        /// <summary>
        /// Writes a zero size first and patches it at the end, because the length is known only
        /// after padding. A one-word property pads to 24 bytes; a two-word property needs no
        /// padding.
        /// </summary>
        private static byte[] BuildObject(uint objectType, uint id,
            params Property[] properties)
        {
            var data = new List<byte>();
            void add(uint value)
                => data.AddRange(BitConverter.GetBytes(value));

            add(0);
            add(15); // SPA_TYPE_Object
            add(objectType);
            add(id);

            foreach (var property in properties)
            {
                add(property.Key);
                add(0);
                add((uint)(property.Values.Length * 4));
                add(property.Type);
                foreach (var value in property.Values) add(value);
                while ((data.Count & 7) != 0) data.Add(0);
            }
            var result = data.ToArray();
            Array.Copy(BitConverter.GetBytes((uint)(result.Length - 8)), result, 4);
            return result;
        }

        internal static byte[] CreateFormatParameters(PipeWireFormat format)
        {
            var characteristics = format.Characteristics;
            var properties = new List<Property>
            {
                new(MediaType, 3, VideoMediaType),
                new(MediaSubtype, 3, format.MediaSubtype),
                new(VideoSize, 10, (uint)characteristics.Width, (uint)characteristics.Height),
                new(VideoRate, 11,
                    (uint)characteristics.FramesPerSecond.Numerator,
                    (uint)characteristics.FramesPerSecond.Denominator)
            };
            // Only the raw subtype, value 1, carries a format code; JPEG requests have none.
            if (format.MediaSubtype == RawSubtype)
                properties.Add(new(VideoFormat, 3, format.SpaFormat));

            return BuildObject(0x00040003, 3, [.. properties]);
        }

        internal static byte[] CreateBufferParameters()
            => BuildObject(0x00040004, 5, new Property(6, 4, 6));
    }
}
