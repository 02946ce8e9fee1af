/*
 * Holds one parsed capture format: the media subtype and raw format code that
 * CreateFormatParameters writes back, plus its VideoCharacteristics.
 */
namespace FlashCap.Internal.PipeWire
{
    internal sealed class PipeWireFormat
    {
        internal readonly uint MediaSubtype;
        internal readonly uint SpaFormat;
        internal readonly VideoCharacteristics Characteristics;

        internal PipeWireFormat(uint subtype, uint spaFormat, VideoCharacteristics characteristics)
        {
            MediaSubtype = subtype;
            SpaFormat = spaFormat;
            Characteristics = characteristics;
        }
    }
}
