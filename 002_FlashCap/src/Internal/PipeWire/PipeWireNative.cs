/*
 * Declares the PipeWire and libc entry points, the native struct layouts and the callback
 * signatures, and calls interface methods by reading them from a native method table. Each wrapper
 * reads the interface header at the given pointer and fetches a function pointer by slot. It wraps
 * that pointer in a Cdecl delegate and invokes it with the interface's Data pointer as the first
 * argument. Check turns negative results into IOException, and Require does the same for zero
 * pointers. CreateEvents and AllocateZero build zero-filled native event tables that start with a
 * version word followed by callback pointers.
 */
using System;
using System.Runtime.InteropServices;

namespace FlashCap.Internal.PipeWire;

internal static class PipeWireNative
{
    private const string Library = "libpipewire-0.3.so.0";

    // Values from the PipeWire 0.3 and SPA 0.2 headers (pipewire/core.h, permission.h, node.h,
    // stream.h; spa/param/param.h, spa/buffer/buffer.h).
    internal const uint PW_ID_CORE = 0;
    internal const uint PW_ID_ANY = 0xffffffff;
    internal const uint PW_PERM_READ = 0x100;     // 0400
    internal const uint PW_PERM_EXECUTE = 0x40;   // 0100
    internal const uint ReadExecute = PW_PERM_READ | PW_PERM_EXECUTE;
    internal const string PW_TYPE_INTERFACE_Node = "PipeWire:Interface:Node";
    internal const int PW_STREAM_STATE_STREAMING = 3;
    internal const int PW_DIRECTION_INPUT = 0;
    internal const uint PW_STREAM_FLAG_AUTOCONNECT = 1 << 0;
    internal const uint PW_STREAM_FLAG_INACTIVE = 1 << 1;
    internal const uint PW_STREAM_FLAG_MAP_BUFFERS = 1 << 2;
    internal const uint SPA_PARAM_PropInfo = 1;
    internal const uint SPA_PARAM_Props = 2;
    internal const uint SPA_PARAM_EnumFormat = 3;
    internal const uint SPA_PARAM_Format = 4;
    internal const uint SPA_DATA_MemPtr = 1;
    internal const uint SPA_DATA_MemFd = 2;
    internal const int CHUNK_FLAG_CORRUPTED = 1 << 0;
    internal const int CHUNK_FLAG_EMPTY = 1 << 1;
    /// <summary>
    /// The stream links itself to its target, starts inactive until pw_stream_set_active, and
    /// has its buffers mapped into this process.
    /// </summary>
    internal const uint DefaultStreamFlags =
        PW_STREAM_FLAG_AUTOCONNECT | PW_STREAM_FLAG_INACTIVE | PW_STREAM_FLAG_MAP_BUFFERS;

    [DllImport(Library)] internal static extern void pw_init(nint argc, nint argv);
    [DllImport(Library)] internal static extern nint pw_thread_loop_new(
        [MarshalAs(UnmanagedType.LPStr)] string name, nint properties);
    [DllImport(Library)] internal static extern void pw_thread_loop_destroy(nint loop);
    [DllImport(Library)] internal static extern nint pw_thread_loop_get_loop(nint loop);
    [DllImport(Library)] internal static extern int pw_thread_loop_start(nint loop);
    [DllImport(Library)] internal static extern void pw_thread_loop_stop(nint loop);
    [DllImport(Library)] internal static extern void pw_thread_loop_lock(nint loop);
    [DllImport(Library)] internal static extern void pw_thread_loop_unlock(nint loop);
    [DllImport(Library)] internal static extern nint pw_context_new(
        nint loop, nint properties, nuint userSize);
    [DllImport(Library)] internal static extern void pw_context_destroy(nint context);
    [DllImport(Library)] internal static extern nint pw_context_connect(
        nint context, nint properties, nuint userSize);
    [DllImport(Library)] internal static extern nint pw_context_connect_fd(
        nint context, int fd, nint properties, nuint userSize);
    [DllImport(Library)] internal static extern int pw_core_disconnect(nint core);
    [DllImport(Library)] internal static extern nint pw_core_get_client(nint core);
    [DllImport(Library)] internal static extern void pw_proxy_destroy(nint proxy);
    [DllImport(Library)] internal static extern uint pw_proxy_get_id(nint proxy);
    [DllImport(Library)] internal static extern nint pw_properties_new(nint firstKey);
    [DllImport(Library)] internal static extern void pw_properties_free(nint properties);
    [DllImport(Library, CharSet = CharSet.Ansi)] internal static extern int pw_properties_set(
        nint properties, string key, string value);
    [DllImport(Library, CharSet = CharSet.Ansi)] internal static extern nint pw_stream_new(
        nint core, string name, nint properties);
    [DllImport(Library)] internal static extern void pw_stream_destroy(nint stream);
    [DllImport(Library)] internal static extern int pw_stream_disconnect(nint stream);
    [DllImport(Library)] internal static extern void pw_stream_add_listener(
        nint stream, nint hook, nint events, nint data);
    [DllImport(Library)] internal static extern int pw_stream_connect(nint stream,
        int direction, uint targetId, uint flags, nint[] parameters, uint count);
    [DllImport(Library)] internal static extern int pw_stream_set_active(
        nint stream, [MarshalAs(UnmanagedType.U1)] bool active);
    [DllImport(Library)] internal static extern int pw_stream_update_params(
        nint stream, nint[] parameters, uint count);
    [DllImport(Library)] internal static extern nint pw_stream_dequeue_buffer(nint stream);
    [DllImport(Library)] internal static extern int pw_stream_queue_buffer(
        nint stream, nint buffer);
    [DllImport("libc")] internal static extern int close(int fd);

    /// <summary>
    /// Slots are counted after the first pointer-sized entry of the method table. Slot 0 is read at
    /// offset IntPtr.Size, and on a 64-bit process slot 5 is read at byte 48. A new delegate is
    /// created on every call.
    /// </summary>
    private static nint Method(Interface iface, int slot) =>
        Marshal.ReadIntPtr(iface.Methods, checked(IntPtr.Size * (slot + 1)));
    /// <summary>
    /// The user-data argument is always passed as a zero pointer. A negative status from the native
    /// method throws.
    /// </summary>
    internal static void AddListener(nint instance, nint hook, nint events)
    {
        var spa = Marshal.PtrToStructure<Interface>(instance);
        Check(Marshal.GetDelegateForFunctionPointer<AddListenerMethod>(Method(spa, 0))
            .Invoke(spa.Data, hook, events, IntPtr.Zero), "subscribe");
    }
    /// <summary>
    /// The user-data argument is a zero pointer here too; the callbacks capture what they need.
    /// </summary>
    internal static void AddStreamListener(nint stream, nint hook, nint events) =>
        pw_stream_add_listener(stream, hook, events, IntPtr.Zero);
    /// <summary>
    /// Names the node a stream links to: by a target object the caller holds for it (a portal
    /// camera's PortalTarget), by object.serial or by node.name. Each is a value of the stream's
    /// target.object property.
    /// </summary>
    internal readonly struct NodeTarget
    {
        internal readonly string Value;
        private NodeTarget(string value) => Value = value;
        internal static NodeTarget Object(string target) => new(target);
        internal static NodeTarget Serial(string serial) => new(serial);
        internal static NodeTarget Name(string nodeName) => new(nodeName);
    }
    /// <summary>
    /// A zero registry pointer becomes an IOException from Require instead of being returned.
    /// </summary>
    internal static nint GetRegistry(nint core)
    {
        var spa = Marshal.PtrToStructure<Interface>(core);
        return Require(Marshal.GetDelegateForFunctionPointer<GetRegistryMethod>(Method(spa, 5))
            .Invoke(spa.Data, 3u, UIntPtr.Zero), "get registry");
    }
    /// <summary>
    /// Returns once the thread loop has run every job queued before the call: an empty job is
    /// invoked with block set (slot 3 of the spa_loop behind the pw_loop's second pointer). Called
    /// with the loop's lock held, the loop's hooks give the lock up while waiting and take it back.
    /// </summary>
    internal static void Flush(nint threadLoop)
    {
        var spa = Marshal.PtrToStructure<Interface>(
            Marshal.ReadIntPtr(pw_thread_loop_get_loop(threadLoop), IntPtr.Size));
        Check(Marshal.GetDelegateForFunctionPointer<InvokeMethod>(Method(spa, 3))
            .Invoke(spa.Data, IntPtr.Zero, 0, IntPtr.Zero, UIntPtr.Zero, true, IntPtr.Zero), "flush loop");
    }
    /// <summary>
    /// Returns the sequence number the call produced, once Check has rejected a negative one.
    /// </summary>
    internal static int Sync(nint core)
    {
        var spa = Marshal.PtrToStructure<Interface>(core);
        int sequence = Marshal.GetDelegateForFunctionPointer<SyncMethod>(Method(spa, 2))
            .Invoke(spa.Data, 0u, 0);
        Check(sequence, "synchronize");
        return sequence;
    }
    /// <summary>
    /// The requested version is capped at 3, so a node that advertises a higher version is still
    /// bound at 3.
    /// </summary>
    internal static nint BindNode(nint registry, uint id, uint version)
    {
        var spa = Marshal.PtrToStructure<Interface>(registry);
        return Require(Marshal.GetDelegateForFunctionPointer<BindMethod>(Method(spa, 1))
            .Invoke(spa.Data, id, PW_TYPE_INTERFACE_Node,
                Math.Min(version, 3u), UIntPtr.Zero), "bind camera node");
    }
    /// <summary>
    /// The sequence number from EnumParams is dropped here.
    /// </summary>
    internal static void EnumFormats(nint node)
    {
        EnumParams(node, SPA_PARAM_EnumFormat);
    }
    /// <summary>
    /// Asks for every entry of the given id: it starts at index 0, uses a count of uint.MaxValue
    /// and passes no filter. Only a negative status is treated as failure.
    /// </summary>
    internal static int EnumParams(nint node, uint id)
    {
        var spa = Marshal.PtrToStructure<Interface>(node);
        int sequence = Marshal.GetDelegateForFunctionPointer<EnumParamsMethod>(Method(spa, 2))
            .Invoke(spa.Data, 0, id, 0, uint.MaxValue, IntPtr.Zero);
        Check(sequence, "enumerate parameters");
        return sequence;
    }
    /// <summary>
    /// The pod array stays pinned only while the native call runs. Its address is not valid after
    /// the fixed block ends.
    /// </summary>
    internal static unsafe void SetProps(nint node, byte[] pod)
    {
        var spa = Marshal.PtrToStructure<Interface>(node);
        fixed (byte* ptr = pod)
            Check(Marshal.GetDelegateForFunctionPointer<SetParamMethod>(Method(spa, 3))
                .Invoke(spa.Data, SPA_PARAM_Props, 0, (nint)ptr), "set camera control");
    }
    /// <summary>
    /// Requests every permission entry from index 0. Only the status of the call is checked here.
    /// </summary>
    internal static void GetPermissions(nint client)
    {
        var spa = Marshal.PtrToStructure<Interface>(client);
        Check(Marshal.GetDelegateForFunctionPointer<GetPermissionsMethod>(Method(spa, 3))
            .Invoke(spa.Data, 0, uint.MaxValue), "query client permissions");
    }
    /// <summary>
    /// Items are read as consecutive key and value pointer pairs. A pair with a null key or value
    /// is skipped, and a repeated key keeps its last value. A zero pointer yields an empty
    /// dictionary.
    /// </summary>
    internal static System.Collections.Generic.Dictionary<string, string> ReadDictionary(nint pointer)
    {
        var result = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
        if (pointer == IntPtr.Zero) return result;
        var dictionary = Marshal.PtrToStructure<Dictionary>(pointer);
        for (uint index = 0; index < dictionary.Count; index++)
        {
            // With 8-byte pointers, each pair is 16 bytes wide, so item 3 starts 48 bytes past
            // Items.
            nint item = dictionary.Items + checked((int)index * IntPtr.Size * 2);
            string? key = Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(item));
            string? value = Marshal.PtrToStringAnsi(
                Marshal.ReadIntPtr(item, IntPtr.Size));
            if (key != null && value != null) result[key] = value;
        }
        return result;
    }
    /// <summary>
    /// Zero-fills the block by copying a fresh managed array into it. The memory is not released
    /// here.
    /// </summary>
    internal static nint AllocateZero(int length)
    {
        nint pointer = Marshal.AllocHGlobal(length);
        Marshal.Copy(new byte[length], 0, pointer, length);
        return pointer;
    }
    /// <summary>
    /// The version is written as a 32-bit value into the first pointer-sized slot, and the rest of
    /// that slot stays zero. Callback i goes into slot i + 1, so two callbacks take three slots, or
    /// 24 bytes on 64-bit.
    /// </summary>
    internal static nint CreateEvents(uint version, params nint[] callbacks)
    {
        nint pointer = AllocateZero(checked((callbacks.Length + 1) * IntPtr.Size));
        Marshal.WriteInt32(pointer, unchecked((int)version));
        for (int index = 0; index < callbacks.Length; index++)
            Marshal.WriteIntPtr(pointer, (index + 1) * IntPtr.Size, callbacks[index]);
        return pointer;
    }
    internal static void Check(int result, string operation)
    {
        // Only negative results count as failures. Zero and positive values, such as sequence
        // numbers, pass unchanged.
        if (result < 0) throw new System.IO.IOException(
            $"FlashCap PipeWire could not {operation}: {result}.");
    }
    internal static nint Require(nint pointer, string operation) =>
        pointer == IntPtr.Zero
        ? throw new System.IO.IOException("FlashCap PipeWire could not " + operation + ".")
        : pointer;

    /// <summary>
    /// The private delegates match methods fetched through Method and invoked with the interface's
    /// Data pointer first.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int AddListenerMethod(nint data, nint hook, nint events, nint userData);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint BindMethod(nint data, uint id,
        [MarshalAs(UnmanagedType.LPStr)] string type, uint version, nuint userSize);
    /// <summary>
    /// These structs use the default sequential layout, so field order and field widths decide the
    /// offsets used when native memory is read into them.
    /// </summary>
    internal struct Buffer
    {
        internal uint MetadataCount;
        internal uint DataCount;
        internal nint Metadata;
        internal nint Data;
    }

    internal struct Chunk
    {
        internal uint Offset;
        internal uint Size;
        internal int Stride;
        internal int Flags;
    }

    internal struct Data
    {
        internal uint Type;
        internal uint Flags;
        /// <summary>
        /// FileDescriptor is 64 bits wide, so MapOffset follows it eight bytes later.
        /// </summary>
        internal long FileDescriptor;
        internal uint MapOffset;
        internal uint MaximumSize;
        internal nint Pointer;
        internal nint Chunk;
    }

    private struct Dictionary
    {
        internal uint Flags;
        internal uint Count;
        internal nint Items;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void DoneCallback(nint data, uint id, int sequence);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int EnumParamsMethod(nint data, int sequence, uint id, uint start,
        uint count, nint filter);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void ErrorCallback(nint data, uint id, int sequence,
        int result, nint message);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetPermissionsMethod(nint data, uint index, uint count);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint GetRegistryMethod(nint data, uint version, nuint userSize);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void GlobalCallback(nint data, uint id, uint permissions,
        nint type, uint version, nint properties);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int InvokeMethod(nint data, nint function, uint sequence, nint values,
        nuint size, [MarshalAs(UnmanagedType.U1)] bool block, nint userData);
    /// <summary>
    /// Mirrors the header read at the start of every wrapper: Methods points at the method table,
    /// and Data is passed as the first argument of each method.
    /// </summary>
    private struct Interface
    {
        internal nint Type;
        internal uint Version;
        internal nint Methods;
        internal nint Data;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void ParamCallback(nint data, int sequence, uint id, uint index,
        uint next, nint parameter);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void PermissionsCallback(nint data, uint index, uint count, nint permissions);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void StreamProcessCallback(nint data);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void RemoveCallback(nint data, uint id);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SetParamMethod(nint data, uint id, uint flags, nint parameter);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void StreamParamChangedCallback(nint data, uint id, nint parameter);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void StreamStateChangedCallback(nint data, int previous, int state, nint error);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SyncMethod(nint data, uint id, int sequence);
}
