/*
 * An immutable record of one camera. It holds the camera's identifying strings, its supported
 * formats, and a flag recording whether access goes through the portal; all values are set once in
 * the constructor.
 */
namespace FlashCap.Internal.PipeWire;

internal sealed class PipeWireCamera
{
    internal readonly string Serial;
    internal readonly string NodeName;
    internal readonly string Name;
    internal readonly string Description;
    internal readonly PipeWireFormat[] Formats;
    internal readonly bool UsePortal;
    /// <summary>
    /// The target.object a portal camera's stream is aimed at first: its node name, which the
    /// portal's remote shows as the direct one does. Null for direct cameras.
    /// </summary>
    internal string? PortalTarget => UsePortal ? NodeName : null;

    internal PipeWireCamera(
        string serial,
        string nodeName,
        string name,
        string description,
        PipeWireFormat[] formats,
        bool usePortal)
    {
        Serial = serial;
        NodeName = nodeName;
        Name = name;
        Description = description;
        Formats = formats;
        UsePortal = usePortal;
    }
}
