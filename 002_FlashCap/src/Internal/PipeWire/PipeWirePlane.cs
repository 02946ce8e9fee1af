/*
 * Value carriers for mapped frame memory: PipeWirePlane holds a pointer, byte length and row
 * stride for one plane, and PipeWireFrame a pointer and length; neither frees that memory.
 */
using System;

namespace FlashCap.Internal.PipeWire
{
    internal readonly struct PipeWirePlane
    {
        internal readonly nint Pointer;
        internal readonly int Length;
        internal readonly int Stride;

        internal PipeWirePlane(nint pointer, int length, int stride)
        {
            Pointer = pointer;
            Length = length;
            Stride = stride;
        }
    }

    internal readonly struct PipeWireFrame
    {
        internal readonly nint Pointer;
        internal readonly int Length;

        internal PipeWireFrame(nint pointer, int length)
        {
            Pointer = pointer;
            Length = length;
        }
    }
}
