/*
 * Turns the server's binary control descriptions into ranges and menus, keeps a snapshot of
 * current control values, and encodes requests that change them. AddInfo parses one info object
 * into a Property keyed by its id, SetValues replaces the value snapshot, and Find maps a caller's
 * control id onto a stored property. Reads and writes run through a V4L2CameraControls adapter
 * built from delegates over this state, so AddInfo and SetValues must run first. CreateWrites
 * refuses any control that has no current value, and Matches checks a sent write against the
 * newest snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

#pragma warning disable CA1031, CA2201

namespace FlashCap.Internal.PipeWire
{
    internal sealed class PipeWireControls
    {
        /// <summary>
        /// The key of the id property inside an info object.
        /// </summary>
        internal const uint InfoId = 1;

        /// <summary>
        /// When v4l2 is set, Find first tries the raw control id plus this offset, before the fixed
        /// table.
        /// </summary>
        private const uint Custom = 0x01000000;

        private readonly bool v4l2;

        /// <summary>
        /// Keyed by Property.Id; a later AddInfo with the same id replaces the earlier entry.
        /// </summary>
        private readonly Dictionary<uint, Property> properties = [];
        /// <summary>
        /// Keyed by property key and rebuilt from scratch by each SetValues call.
        /// </summary>
        private readonly Dictionary<uint, Value> values = [];

        internal PipeWireControls(bool v4l2)
            => this.v4l2 = v4l2;

        #region Value class

        /// <summary>
        /// Kind is the choice kind and is 0 when the value is not a choice; Numbers holds every
        /// element in order.
        /// </summary>
        private sealed class Value
        {
            internal uint Type;
            internal uint Kind;
            internal uint Flags;
            /// <summary>
            /// Type 6 elements are read as floats, so Scale turns them into thousandths that fit
            /// integer controls: 0.25 becomes 250, and CreateWrites divides by 1000 to go back.
            /// </summary>
            internal int Scale => Type == 6 ? 1000 : 1;
            internal double[] Numbers = ArrayEx.Empty<double>();
        }

        #endregion

        /// <summary>
        /// Returns the 4-byte numeric properties by key and skips every other property while still
        /// moving past it. A bad header, a length past the buffer or broken alignment throws
        /// InvalidDataException.
        /// </summary>
        private static Dictionary<uint, Value> ReadObject(byte[] pod, uint objectType, out int labelsOffset)
        {
            uint Read(int offset)
                => BitConverter.ToUInt32(pod, offset);

            // The first word must equal the byte count after the 8-byte prefix, the second must be
            // 15 and the third the expected object type; bytes 12 to 15 are not read.
            if (pod.Length < 16 || Read(0) != pod.Length - 8 ||
                Read(4) != 15 || Read(8) != objectType) throw
                new InvalidDataException("Invalid PipeWire control object.");

            var result = new Dictionary<uint, Value>();
            labelsOffset = 0;
            var offset = 16;
            while (offset < pod.Length)
            {
                if (pod.Length - offset < 16) throw
                    new InvalidDataException("Truncated PipeWire control property.");

                var key = Read(offset);
                var length = Read(offset + 8);
                var type = Read(offset + 12);
                // The casts keep a huge length from wrapping, and the limit is what remains after
                // the 16-byte property header.
                if ((ulong)length > (uint)(pod.Length - offset - 16)) throw
                    new InvalidDataException("Truncated PipeWire control value.");

                var valueStart = offset + 16;
                var valueEnd = valueStart + (int)length;
                // Stores the position of the label property's length word, so AddInfo reads the
                // label body at labelsOffset + 8. Zero means no label property was found, because
                // any real position is at least 24.
                if (objectType == 0x00040001 && key == 4 && type == 14)
                    labelsOffset = offset + 8;

                var value = new Value {
                    Type = type,
                    Flags = Read(offset + 4)
                };
                var elementLength = length;

                // A choice value starts with its own 16 bytes: kind, an unread word, element size
                // and element type, followed by the elements.
                if (type == 19)
                {
                    if (length < 16) throw
                        new InvalidDataException("Truncated PipeWire control choice.");

                    value.Kind = Read(valueStart);
                    elementLength = Read(valueStart + 8);
                    value.Type = Read(valueStart + 12);
                    valueStart += 16;
                }

                // The values must be a non-empty whole number of elements, so any stored Value has
                // a Numbers[0].
                if (value.Type is 2 or 3 or 4 or 6 && elementLength == 4)
                {
                    if (valueStart == valueEnd || (valueEnd - valueStart) % 4 != 0) throw
                        new InvalidDataException("Invalid PipeWire control choice values.");

                    var numbers = new List<double>();
                    for (var valueOffset = valueStart; valueOffset < valueEnd; valueOffset += 4)
                        numbers.Add(value.Type == 6
                            ? (double)BitConverter.ToSingle(pod, valueOffset)
                            : BitConverter.ToInt32(pod, valueOffset));
                    value.Numbers = [.. numbers];
                    result[key] = value;
                }

                // Rounds up to a multiple of 8, so a value ending at 36 puts the next property at
                // 40; checked arithmetic throws instead of wrapping.
                offset = checked(valueEnd + 7) & ~7;
                if (offset > pod.Length) throw
                    new InvalidDataException("Invalid PipeWire control alignment.");
            }
            return result;
        }

        #region Property class

        private sealed class Property
        {
            internal uint Id;
            internal Value Value = new();
            internal NativeMethods_V4L2.v4l2_queryctrl Range = new();
            internal int[]? Menu;
            /// <summary>
            /// Subtracting in long avoids overflow at the int limits. With minimum 0 and step 5, 10
            /// passes and 12 fails. AddInfo makes sure step is positive before the first call.
            /// </summary>
            internal bool Accepts(int value)
                => value >= Range.minimum && value <= Range.maximum &&
                ((long)value - Range.minimum) % Range.step == 0 &&
                (Menu == null || Array.IndexOf(Menu, value) >= 0);
        }

        #endregion

        /// <summary>
        /// Silently skips info whose id is not type 3, whose value is not type 2, 4 or 6, whose
        /// kind is above 3, or whose scaled numbers don't fit in int.
        /// </summary>
        internal void AddInfo(byte[] pod)
        {
            var info = ReadObject(pod, 0x00040001, out var labelsOffset);
            if (!info.TryGetValue(InfoId, out var id) ||
                id.Type != 3 || !info.TryGetValue(3, out var value) ||
                value.Type is not (2 or 4 or 6) || value.Kind > 3) return;

            var numbers = value.Numbers.Select(number => number * value.Scale).ToArray();
            if (numbers.Any(number => double.IsNaN(number) || double.IsInfinity(number) ||
                number < int.MinValue || number > int.MaxValue)) return;
            var property = new Property {
                Id = (uint)id.Numbers[0],
                Value = value
            };
            // The numbers are default, minimum, maximum and, for kind 2 only, step. A float range
            // 0.0 to 1.0 becomes 0 to 1000 with step 1, and Ceiling and Floor keep fractional
            // limits inside the range.
            if (value.Kind is 1 or 2)
            {
                if (numbers.Length != (value.Kind == 2 ? 4 : 3)) return;
                property.Range.minimum = (int)Math.Ceiling(numbers[1]);
                property.Range.maximum = (int)Math.Floor(numbers[2]);
                property.Range.step = value.Kind == 2 ? (int)Math.Round(numbers[3]) : 1;
            }
            else
            {
                // Other kinds give a list of allowed values. ReadObject guarantees at least one
                // number, so Min and Max never see an empty list.
                var menu = numbers.Select(number => (int)Math.Round(number)).Distinct().ToList();
                if (labelsOffset != 0)
                {
                    var labelsEnd = labelsOffset + 8 + (int)BitConverter.ToUInt32(pod, labelsOffset);
                    var labelOffset = labelsOffset + 8;
                    // Each label entry has an 8-byte header with length and type. Only 4-byte
                    // entries of type 4 become menu values, and entries are aligned to 8 bytes as
                    // in ReadObject.
                    while (labelOffset < labelsEnd)
                    {
                        if (labelsEnd - labelOffset < 8) throw
                            new InvalidDataException("Truncated PipeWire control label.");

                        var labelLength = BitConverter.ToUInt32(pod, labelOffset);
                        if ((ulong)labelLength > (uint)(labelsEnd - labelOffset - 8)) throw
                            new InvalidDataException("Truncated PipeWire control label value.");

                        var labelType = BitConverter.ToUInt32(pod, labelOffset + 4);
                        if (labelType == 4 && labelLength == 4)
                            menu.Add(BitConverter.ToInt32(pod, labelOffset + 8));
                        labelOffset = (int)(((ulong)labelOffset + 8 + labelLength + 7UL) & ~7UL);
                        if (labelOffset > labelsEnd) throw
                            new InvalidDataException("Invalid PipeWire control label alignment.");
                    }
                }
                property.Menu = [.. menu.Distinct()];
                property.Range.minimum = menu.Min();
                property.Range.maximum = menu.Max();
                property.Range.step = 1;
            }
            // This check must come before Accepts runs, because a step of zero would make Accepts
            // divide by zero.
            if (property.Range.minimum > property.Range.maximum ||
                property.Range.step <= 0) return;
            // The first number is the default; if it is out of range, off-step or missing from the
            // menu, the minimum is used.
            var defaultValue = (int)Math.Round(numbers[0]);
            property.Range.default_value = property.Accepts(defaultValue)
                ? defaultValue
                : property.Range.minimum;
            properties[property.Id] = property;
        }

        internal void SetValues(IEnumerable<byte[]> pods)
        {
            // Clearing first drops keys that a newer set of objects no longer holds; if a key
            // appears twice, the last one wins.
            values.Clear();
            foreach (var pod in pods)
                foreach (var pair in ReadObject(pod, 0x00040002, out _))
                    values[pair.Key] = pair.Value;
        }

        private Property? Find(uint id)
        {
            if (v4l2 && properties.TryGetValue(Custom + id, out var raw))
                return raw;
            var lookup = id switch {
                0x00980900 => 0x00020001u,
                0x00980901 => 0x00020002u,
                0x00980902 => 0x00020003u,
                0x00980903 => 0x00020004u,
                0x00980910 => 0x00020005u,
                0x009A0902 => 0x00020006u,
                0x00980913 => 0x00020007u,
                0x0098091B => 0x00020008u,
                _ => 0u
            };
            return properties.TryGetValue(lookup, out var property) ? property : null;
        }

        private int? GetValue(Property property)
        {
            if (!values.TryGetValue(property.Id, out var value) ||
                value.Type != property.Value.Type) return null;

            // Only the first number is used. A type that differs from the info's type, or a result
            // outside int, gives null.
            var result = Math.Round(value.Numbers[0] * value.Scale);
            return !double.IsNaN(result) && !double.IsInfinity(result) &&
                result >= int.MinValue && result <= int.MaxValue ? (int)result : null;
        }

        private V4L2CameraControls CreateAdapter(Func<uint, int, bool> set)
            => new(id => Find(id)?.Range,
                id => Find(id) is { } property ? GetValue(property) : null,
                set, (id, value) => Find(id)?.Accepts(value) == true);

        /// <summary>
        /// Reading never sets a value, so a setter that always returns false is enough.
        /// </summary>
        internal CaptureDeviceControl[] GetControls()
            => CreateAdapter((_, _) => false).GetControls();

        internal CaptureDeviceControlValue? GetValue(CaptureDeviceControlTypes type)
            => CreateAdapter((_, _) => false).GetValue(type);

        internal byte[][]? CreateWrites(CaptureDeviceControlTypes type, int value, bool isAuto)
        {
            var writes = new List<byte[]>();
            var adapter = CreateAdapter((id, requested) =>
            {
                var property = Find(id);
                // Refuses values that Accepts rejects, controls with no current value, and current
                // values whose flags have bit 0 set.
                if (property?.Accepts(requested) != true ||
                    !values.TryGetValue(property.Id, out var current) ||
                    (current.Flags & 1) != 0) return false;

                var data = property.Value.Type == 6
                    ? BitConverter.GetBytes(requested / 1000f)
                    : BitConverter.GetBytes(requested);
                // Eight header words, a 4-byte value and 4 padding bytes make 40 bytes. The
                // leading 32 is therefore the length after the 8-byte prefix, and ReadObject
                // accepts the result.
                var header = new[] { 32u, 15u, 0x00040002u, 2u, property.Id, 0u, 4u, property.Value.Type }
                    .SelectMany(BitConverter.GetBytes);
                writes.Add([.. header.Concat(data).Concat(new byte[4])]);
                return true;
            });
            // Null means the adapter refused. Otherwise the requests are returned in the order the
            // setter collected them.
            if (!adapter.SetValue(type, value, isAuto)) return null;
            return [.. writes];
        }

        internal bool Matches(byte[] write)
        {
            var control = ReadObject(write, 0x00040002, out _).Single();
            // Scaling and rounding hides float round-off: a write of 0.5 and a current value of
            // 0.4996 both round to 500, so they match.
            return values.TryGetValue(control.Key, out var current) &&
                current.Type == control.Value.Type &&
                Math.Round(current.Numbers[0] * current.Scale) ==
                Math.Round(control.Value.Numbers[0] * control.Value.Scale);
        }
    }
}
