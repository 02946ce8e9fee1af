//--------------------------------------------------------------------------------
// Communication with PipeWire.
//--------------------------------------------------------------------------------
using System.Diagnostics;
using System.Runtime.InteropServices;
using static FlashCap.Internal.PipeWire.PipeWireNative;

namespace FlashCap.Internal.PipeWire;

//================================================================================
// Manages a PipeWire remote and selects one capture stream.
//================================================================================
internal sealed class PipeWireConnection : IDisposable
{
    /// <summary>
    /// Runs the library's global initialization at most once per process, the first time any
    /// connection is initialized. Lazy's default thread-safe mode keeps two connections opened at
    /// the same moment from running it twice.
    /// </summary>
    private static readonly Lazy<bool> initialized = new(() =>
    {
        pw_init(0, 0);
        return true;
    });

    /// <summary>
    /// When true, the remote comes from a descriptor that CameraPortal hands over; when false, the
    /// connection is made directly and locally. The flag picks the connect call, skips the
    /// permissions query and is copied into every PipeWireCamera this connection creates.
    /// </summary>
    private readonly bool usePortal;

    /// <summary>
    /// Keeps the core, client and registry listener blocks and their delegates alive for the whole
    /// connection. They are freed only in Dispose, after the loop has been stopped and the objects
    /// destroyed.
    /// </summary>
    private readonly Listeners listeners = new();
    /// <summary>
    /// Discovered camera nodes keyed by registry global id. AddNode and the remove callback change
    /// it on the loop thread; every other thread reads it only while holding the loop lock.
    /// </summary>
    private readonly Dictionary<uint, Node> nodes = [];
    /// <summary>
    /// Outstanding SynchronizeAsync waits keyed by the sequence number Sync returned. The done
    /// callback completes the matching entry and Fail faults all of them.
    /// </summary>
    private readonly Dictionary<int, TaskCompletionSource<bool>> pending = [];
    /// <summary>
    /// Listener storage for the current stream only. StartAsync replaces it and DestroyStream
    /// releases it.
    /// </summary>
    private Listeners? streamListeners;

    private nint loop, context, core, registry, stream;
    /// <summary>
    /// requestingPermissions is true only from just before the permissions query until the first
    /// round trip in OpenAsync finishes. The error callback reads it to tolerate the query's
    /// rejection.
    /// </summary>
    private bool loopStarted, disposed, requestingPermissions;
    /// <summary>
    /// Holds the first asynchronous error. Once it is set, ThrowIfFailed rejects later calls and
    /// Fail ignores any further errors.
    /// </summary>
    private Exception? failure;
    /// <summary>
    /// Awaited by StartAsync. CompleteStart completes it once both streaming and formatReady are
    /// set, and Fail faults it.
    /// </summary>
    private TaskCompletionSource<bool>? streamReady;
    /// <summary>
    /// Serial of the camera being captured. If a node with this serial is removed, the whole
    /// connection fails.
    /// </summary>
    private string? targetSerial;
    private Action<PipeWirePlane[]>? capture;
    /// <summary>
    /// Reused for every frame and reallocated only when the buffer's plane count changes. Its
    /// contents are overwritten by the next frame.
    /// </summary>
    private PipeWirePlane[] planes = new PipeWirePlane[1];
    /// <summary>
    /// Both flags are reset in DestroyStream. Start completes only when both are true, whichever
    /// one becomes true last.
    /// </summary>
    private bool formatReady, streaming;

    /// <summary>
    /// Raised from Fail. That runs on the loop thread for asynchronous errors, or on the caller's
    /// thread from Dispose.
    /// </summary>
    internal event Action? Disconnected;
    /// <summary>
    /// Set only by the permissions callback, so it stays false for portal connections. It is true
    /// only when the entry with id uint.MaxValue grants read and execute and no other listed entry
    /// lacks them.
    /// </summary>
    internal bool HasUnrestrictedAccess { get; private set; }

    //============================================================================
    // Represents one video source exposed by the PipeWire server.
    //============================================================================
    private sealed class Node(PipeWireCamera camera, nint proxy)
    {
        public readonly PipeWireCamera Camera = camera;
        public readonly nint Proxy = proxy;
        /// <summary>
        /// True when the node's object.path starts with "v4l2:". It is passed to PipeWireControls
        /// when controls are read.
        /// </summary>
        public bool V4L2;
        /// <summary>
        /// Non-null only while RequestControlsAsync has a request in flight for this node. The
        /// callbacks append replies to it or mark it failed.
        /// </summary>
        public ControlReply? ControlReply;
        public readonly Listeners Listeners = new();
        /// <summary>
        /// Collects every EnumFormat reply for the node, duplicates included. GetCameras removes
        /// duplicates by Characteristics.
        /// </summary>
        public readonly List<PipeWireFormat> Formats = [];
    }

    //============================================================================
    // Holds the completion of one asynchronous node request.
    //============================================================================
    private sealed class ControlReply
    {
        /// <summary>
        /// The sequence EnumParams returned for a read. Parameter replies carrying any other
        /// sequence are ignored; for a write it stays zero.
        /// </summary>
        public int Sequence;
        /// <summary>
        /// Set by a node error, by the node's removal, or by a reply pod that cannot be read.
        /// RequestControlsAsync then returns null.
        /// </summary>
        public bool Failed;
        public readonly List<byte[]> Parameters = [];
    }

    //============================================================================
    // Keeps PipeWire listener structures alive until the proxy is destroyed.
    //============================================================================
    private sealed class Listeners : IDisposable
    {
        /// <summary>
        /// Unmanaged hook and event blocks, released with FreeHGlobal in Dispose.
        /// </summary>
        private readonly List<nint> allocations = [];
        /// <summary>
        /// Holding each delegate stops the garbage collector from collecting it while native code
        /// still holds its function pointer. Native code does not keep this object reachable, and a
        /// caller awaiting a completion that only a callback sets may hold nothing that does, so
        /// the list is rooted by a handle until Dispose.
        /// </summary>
        private readonly List<Delegate> callbacks = [];
        private GCHandle root;

        public nint Hook()
        {
            // Zeroed unmanaged memory of six pointer-sized words serves as the listener hook.
            // Because it is allocated natively, its address stays fixed for as long as the
            // listener is registered.
            nint hook = AllocateZero(6 * IntPtr.Size);
            allocations.Add(hook);
            return hook;
        }

        public nint Callback<T>(T callback)
            where T : Delegate
        {
            // The delegate is stored before its pointer is returned, so it outlives every native
            // call through that pointer.
            if (!root.IsAllocated) root = GCHandle.Alloc(callbacks);
            callbacks.Add(callback);
            return Marshal.GetFunctionPointerForDelegate(callback);
        }

        public nint Events(params nint[] events)
        {
            // The block lists handlers in argument order. Zero entries are slots this connection
            // leaves unhandled.
            nint block = CreateEvents(0, events);
            allocations.Add(block);
            return block;
        }

        public void Dispose()
        {
            // Must run only after the owning proxy or stream has been destroyed; otherwise native
            // code could still call into freed hooks or tables.
            foreach (nint allocation in allocations) Marshal.FreeHGlobal(allocation);
            allocations.Clear();
            // The handle keeps the delegate list reachable up to this point, and only then is the
            // list released.
            if (root.IsAllocated) root.Free();
            callbacks.Clear();
        }
    }

    //============================================================================
    // Creates an unconnected PipeWire endpoint when supported by the library.
    //============================================================================
    private PipeWireConnection(bool usePortal)
    {
        // Native objects are created later in Initialize, so a failed OpenAsync can still call
        // Dispose on a partly built instance.
        this.usePortal = usePortal;
    }

    //============================================================================
    // Opens the PipeWire access method chosen by the runtime.
    //============================================================================
    internal static async Task<PipeWireConnection> OpenAsync(bool usePortal, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!NativeMethods.IsLinux()) throw new PlatformNotSupportedException("PipeWire camera capture requires Linux.");

        // -1 stands for no descriptor, so the finally block closes nothing for a local connection.
        int descriptor = usePortal ? await CameraPortal.OpenRemoteAsync(ct).ConfigureAwait(false) : -1;
        var connection = new PipeWireConnection(usePortal);
        try
        {
            ct.ThrowIfCancellationRequested();
            // Initialize sets descriptor to -1 once it passes the descriptor to the connect call.
            // The finally block therefore closes it only if it was never handed over.
            connection.Initialize(ref descriptor);
            // The first round trip lets the registry globals and the permissions reply arrive.
            // Format queries sent from those callbacks may still be outstanding at this point.
            await connection.SynchronizeAsync(ct).ConfigureAwait(false);
            // From here on, errors from the permissions query are no longer tolerated.
            connection.requestingPermissions = false;
            // The second sync is queued after the EnumFormats requests made during the first. Once
            // it completes, the format lists are filled and GetCameras can report them.
            await connection.SynchronizeAsync(ct).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            // Releases whatever Initialize managed to create before the error, then rethrows.
            connection.Dispose(); throw;
        }
        finally
        {
            if (descriptor >= 0) close(descriptor);
        }
    }

    //============================================================================
    // Creates the PipeWire objects owned by this connection.
    //============================================================================
    private void Initialize(ref int descriptor)
    {
        _ = initialized.Value;
        // The thread loop runs all callbacks on its own thread. From other threads, nodes, pending
        // and the stream are touched only under pw_thread_loop_lock.
        loop = Require(pw_thread_loop_new("FlashCap camera", 0), "create loop");
        context = Require(pw_context_new(pw_thread_loop_get_loop(loop), 0, 0), "create context");
        if (usePortal)
        {
            // Clearing the caller's copy before connecting moves ownership of the descriptor into
            // the connect call, so OpenAsync does not close it as well.
            int fd = descriptor; descriptor = -1;
            core = Require(pw_context_connect_fd(context, fd, 0, 0), "connect portal remote");
        }
        else core = Require(pw_context_connect(context, 0, 0), "connect local remote");

        DoneCallback onDone = (_, id, sequence) =>
        {
            // Only a done event for the core whose sequence is still pending completes a wait. A
            // done that arrives after a cancelled wait removed its entry finds nothing.
            if (id == PW_ID_CORE && pending.TryGetValue(sequence, out var completion))
                completion.TrySetResult(true);
        };

        ErrorCallback onError = (_, id, sequence, result, message) =>
        {
            // While permissions are being requested, errors for object id 1 with these result
            // codes are dropped, so the query's rejection does not fail the connection.
            if (id == 1 && requestingPermissions &&
                result is -95 or -13 or -1) return;
            // An error that belongs to a node proxy only fails that node's pending control
            // request. It is traced and never fails the connection.
            foreach (var node in nodes.Values)
                if (pw_proxy_get_id(node.Proxy) == id)
                {
                    if (node.ControlReply is { } reply) reply.Failed = true;
                    Trace.WriteLine(
                        $"FlashCap PipeWire node request failed: {Marshal.PtrToStringAnsi(message)} ({result}).");
                    return;
                }
            // Any other error is fatal: Fail records it, faults every waiter and raises
            // Disconnected.
            Fail(new IOException(
                $"FlashCap PipeWire: {Marshal.PtrToStringAnsi(message)} ({result})."));
        };

        // Table positions map to core events: the second slot receives done and the fourth
        // receives error.
        AddListener(core, listeners.Hook(), listeners.Events(
            0, listeners.Callback(onDone), 0, listeners.Callback(onError), 0, 0, 0, 0));
        if (!usePortal)
        {
            nint client = Require(pw_core_get_client(core), "get client");
            // The reply is an array of entries of two 32-bit words each: an object id followed by
            // its permission bits. For example, a count of 2 reads ids at offsets 0 and 8 and
            // permissions at offsets 4 and 12.
            PermissionsCallback onPermissions = (_, index, count, values) =>
            {
                try
                {
                    bool allowMetadata = false, denyNodes = false;
                    for (uint entry = 0; entry < count; entry++)
                    {
                        // An overflow throws OverflowException, which the catch below passes to
                        // Fail.
                        int offset = checked((int)entry * 8);
                        uint id = (uint)Marshal.ReadInt32(values, offset);
                        uint permissions = (uint)Marshal.ReadInt32(values, offset + 4);
                        bool allowed = (permissions & ReadExecute) == ReadExecute;
                        // The uint.MaxValue entry alone decides allowMetadata. Any other entry
                        // without both read and execute marks access as restricted.
                        if (id == uint.MaxValue)
                            allowMetadata = allowed;
                        else if (!allowed) denyNodes = true;
                    }
                    HasUnrestrictedAccess = allowMetadata && !denyNodes;
                }
                catch (Exception exception) { Fail(exception); }
            };
            AddListener(client, listeners.Hook(), listeners.Events(0,
                listeners.Callback(onPermissions)));
            // Set just before the query is sent, so the error callback already tolerates a
            // rejection of it.
            requestingPermissions = true;
            GetPermissions(client);
        }
        registry = GetRegistry(core);
        GlobalCallback onGlobal = (_, id, permissions, type, version, properties) =>
        {
            try
            {
                // Globals lacking read or execute permission are skipped and never appear as
                // cameras.
                if ((permissions & ReadExecute) == ReadExecute) AddNode(id, type, version, properties);
            }
            catch (Exception exception) { Fail(exception); }
        };

        RemoveCallback onRemove = (_, id) =>
        {
            // The node leaves the dictionary first and any pending control request is marked
            // failed. Its proxy is destroyed before its listener memory is freed.
            if (nodes.TryGetValue(id, out var node))
            {
                nodes.Remove(id);
                if (node.ControlReply is { } reply) reply.Failed = true;
                pw_proxy_destroy(node.Proxy); node.Listeners.Dispose();
                // Losing the camera being captured fails the whole connection. Any other removal
                // only shrinks the camera list.
                if (node.Camera.Serial == targetSerial) Fail(new IOException("The PipeWire camera was removed."));
            }
        };

        AddListener(registry, listeners.Hook(), listeners.Events(
            listeners.Callback(onGlobal), listeners.Callback(onRemove)));
        // Callbacks can run only after the loop starts, so everything above was set up without
        // locking. loopStarted tells Dispose whether the loop has to be stopped.
        Check(pw_thread_loop_start(loop), "start loop"); loopStarted = true;
    }

    //============================================================================
    // Creates a proxy and format listener for a discovered video node.
    //============================================================================
    private void AddNode(uint id, nint type, uint version, nint properties)
    {
        if (Marshal.PtrToStringAnsi(type) != PW_TYPE_INTERFACE_Node) return;
        // A global id that is reported again is ignored, so no node gets a second proxy.
        if (nodes.ContainsKey(id)) return;
        var values = ReadDictionary(properties);
        // A node qualifies only as a Video/Source that has both object.serial and node.name. Nodes
        // with a media.role other than Camera are skipped, while nodes with no role are kept.
        if (!values.TryGetValue("media.class", out string? mediaClass) ||
            mediaClass != "Video/Source" ||
            !values.TryGetValue("object.serial", out string? serial) ||
            !values.TryGetValue("node.name", out string? nodeName))
            return;
        if (values.TryGetValue("media.role", out string? role) && role != "Camera")
            return;

        // The display name prefers node.nick, then node.description, then node.name.
        string name = values.TryGetValue("node.nick", out string? nick) ? nick :
                      values.TryGetValue("node.description", out string? description) ? description :
                      nodeName;
        // The camera starts with no formats. GetCameras later copies in the formats that the
        // parameter callback collects.
        var camera = new PipeWireCamera(serial, nodeName, name, nodeName, [], usePortal);
        var node = new Node(camera, BindNode(registry, id, version));
        node.V4L2 = values.TryGetValue("object.path", out string? path) &&
                    path.StartsWith("v4l2:", StringComparison.Ordinal);
        nodes.Add(id, node);
        // The callback captures this node, and node.Listeners keeps it alive until the node is
        // removed or the connection disposed.
        ParamCallback onParameter = (_, sequence, paramId, _, _, value) =>
        {
            if (value == 0) return;
            // Property info and values are kept only for the request recorded in ControlReply with
            // a matching sequence. Stray replies are dropped without failing anything.
            if (paramId is SPA_PARAM_PropInfo or SPA_PARAM_Props)
            {
                if (node.ControlReply is { } reply && reply.Sequence == sequence)
                    try
                    {
                        reply.Parameters.Add(PipeWireFormats.ReadPod(value));
                    }
                    catch (Exception exception)
                    {
                        reply.Failed = true;
                        Trace.WriteLine("FlashCap PipeWire control response failed: " + exception);
                    }
                return;
            }
            // Every other parameter id except EnumFormat is ignored.
            if (paramId != SPA_PARAM_EnumFormat) return;
            try
            {
                // One reply can yield several formats. A parse error fails the whole connection,
                // not just this node.
                node.Formats.AddRange(PipeWireFormats.Parse(
                    PipeWireFormats.ReadPod(value)));
            }
            catch (Exception exception) { Fail(exception); }
        };

        AddListener(node.Proxy, node.Listeners.Hook(), node.Listeners.Events(
            0, node.Listeners.Callback(onParameter)));
        // Replies arrive later, on the loop thread, through onParameter.
        EnumFormats(node.Proxy);
    }

    //============================================================================
    // Throws when the PipeWire connection has already failed.
    //============================================================================
    private void ThrowIfFailed()
    {
        // Disposal is checked before any recorded failure, so after Dispose callers get
        // ObjectDisposedException even though Dispose also calls Fail.
        if (disposed) throw new ObjectDisposedException(nameof(PipeWireConnection));
        if (failure is { } exception) throw new IOException("The PipeWire connection failed.", exception);
    }

    //============================================================================
    // Records an asynchronous PipeWire failure.
    //============================================================================
    private void Fail(Exception exception)
    {
        // Only the first failure is kept, so Disconnected fires at most once.
        if (failure != null) return;
        failure = exception;
        // Clearing the handler stops frame delivery at once, even before the stream is destroyed.
        capture = null;
        foreach (var completion in pending.Values) completion.TrySetException(exception);
        streamReady?.TrySetException(exception);
        Disconnected?.Invoke();
    }

    //============================================================================
    // Waits until previously requested PipeWire events have been processed.
    //============================================================================
    private async Task SynchronizeAsync(CancellationToken ct)
    {
        TaskCompletionSource<bool> completion;
        int sequence;
        // The sequence is registered under the lock, so the done callback cannot run before the
        // entry exists.
        pw_thread_loop_lock(loop);
        try
        {
            ThrowIfFailed(); ct.ThrowIfCancellationRequested();
            sequence = Sync(core);
            // Asynchronous continuations keep the awaiting code from running inside the done
            // callback on the loop thread.
            completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            pending.Add(sequence, completion);
        }
        finally { pw_thread_loop_unlock(loop); }

        try
        {
            // Cancellation only abandons the wait; the sync already sent stays outstanding, and
            // its later done finds no entry.
            using var registration = ct.Register(() => completion.TrySetCanceled());
            await completion.Task.ConfigureAwait(false);
        }
        finally
        {
            pw_thread_loop_lock(loop);
            // The entry is removed whether the wait succeeded, failed or was cancelled.
            try { pending.Remove(sequence); }
            finally { pw_thread_loop_unlock(loop); }
        }
    }

    //============================================================================
    // Returns the formats known for each discovered video source.
    //============================================================================
    internal PipeWireCamera[] GetCameras()
    {
        pw_thread_loop_lock(loop);
        try
        {
            ThrowIfFailed();
            // Builds fresh PipeWireCamera snapshots. Formats with equal Characteristics collapse
            // to the first one seen, and nodes with no formats yet are left out.
            return [.. nodes.Values.Select(node => new PipeWireCamera(
                node.Camera.Serial, node.Camera.NodeName, node.Camera.Name, node.Camera.Description,
                [.. node.Formats.GroupBy(format => format.Characteristics).Select(
                    group => group.First())], usePortal))
                .Where(camera => camera.Formats.Length != 0)];
        }
        finally { pw_thread_loop_unlock(loop); }
    }

    //============================================================================
    // Reads properties from, or writes a property to, the selected camera node.
    //============================================================================
    private async Task<ControlReply?> RequestControlsAsync(
        PipeWireCamera camera, uint parameter, byte[]? write, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // After disposal, control requests return null instead of throwing.
        if (disposed) return null;
        Node? selected = null;
        var reply = new ControlReply();
        try
        {
            pw_thread_loop_lock(loop);
            try
            {
                ThrowIfFailed();
                // Matching by serial lets a camera returned by an earlier GetCameras still
                // resolve.
                selected = nodes.Values.FirstOrDefault(candidate =>
                    candidate.Camera.Serial == camera.Serial);
                if (selected == null) return null;
                // The reply is attached while the lock blocks callbacks, so none of the request's
                // replies can arrive before it is attached.
                selected.ControlReply = reply;
                // A read enumerates the parameter and records its sequence. A write sends the pod
                // with SetProps, and only a node error can mark it failed.
                if (write == null) reply.Sequence = EnumParams(selected.Proxy, parameter);
                else SetProps(selected.Proxy, write);
            }
            finally { pw_thread_loop_unlock(loop); }
            // The round trip guarantees that every reply or error for the request has been
            // delivered before Failed is checked.
            await SynchronizeAsync(ct).ConfigureAwait(false);
            return reply.Failed ? null : reply;
        }
        catch (IOException exception)
        { Trace.WriteLine("FlashCap PipeWire control request failed: " + exception); return null; }
        finally
        {
            pw_thread_loop_lock(loop);
            // Clearing ControlReply under the lock makes late callbacks for this request find
            // nothing.
            try { if (selected != null) selected.ControlReply = null; }
            finally { pw_thread_loop_unlock(loop); }
        }
    }

    //============================================================================
    // Reads the controls exposed by the selected camera.
    //============================================================================
    internal async Task<PipeWireControls?> ReadControlsAsync(
        PipeWireCamera camera, CancellationToken ct)
    {
        // Descriptions are read first, then current values. A null from either request makes the
        // whole read return null.
        var info = await RequestControlsAsync(camera, SPA_PARAM_PropInfo, null, ct).ConfigureAwait(false);
        if (info == null) return null;
        var current = await RequestControlsAsync(camera, SPA_PARAM_Props, null, ct).ConfigureAwait(false);
        if (current == null) return null;
        // The node is looked up again because it may have been removed between the two requests.
        pw_thread_loop_lock(loop);
        try
        {
            var selected = nodes.Values.FirstOrDefault(candidate =>
                candidate.Camera.Serial == camera.Serial);
            if (selected == null) return null;
            var controls = new PipeWireControls(selected.V4L2);
            foreach (byte[] pod in info.Parameters) controls.AddInfo(pod);
            controls.SetValues(current.Parameters);
            return controls;
        }
        catch (InvalidDataException exception)
        {
            // Malformed control pods are traced and reported as no controls rather than thrown.
            Trace.WriteLine("FlashCap PipeWire control data unavailable: " + exception);
            return null;
        }
        finally { pw_thread_loop_unlock(loop); }
    }

    //============================================================================
    // Writes one control and verifies the value reported after PipeWire processes it.
    //============================================================================
    internal async Task<bool> SetControlAsync(PipeWireCamera camera,
        CaptureDeviceControlTypes type, int value, bool isAuto, CancellationToken ct)
    {
        // Controls are read fresh on every call, so CreateWrites starts from the camera's current
        // values.
        var controls = await ReadControlsAsync(camera, ct).ConfigureAwait(false);
        var writes = controls?.CreateWrites(type, value, isAuto);
        // If no controls are read or no writes are created, false is returned without sending
        // anything.
        if (writes == null) return false;
        // Writes are applied and checked one at a time. A failure stops the loop, and any earlier
        // writes stay applied.
        foreach (byte[] write in writes)
        {
            var reply = await RequestControlsAsync(
                camera, SPA_PARAM_Props, write, ct).ConfigureAwait(false);
            if (reply == null) return false;
            var verification = await RequestControlsAsync(
                camera, SPA_PARAM_Props, null, ct).ConfigureAwait(false);
            if (verification == null) return false;
            try
            {
                // Refreshing the controls with the read-back values lets Matches compare each
                // write with what the camera now reports.
                controls!.SetValues(verification.Parameters);
                if (!controls.Matches(write)) return false;
            }
            catch (InvalidDataException exception)
            {
                Trace.WriteLine("FlashCap PipeWire control verification failed: " + exception);
                return false;
            }
        }
        // Reached only when every write was confirmed.
        return true;
    }

    //============================================================================
    // Creates and connects a PipeWire video stream.
    //============================================================================
    internal async Task StartAsync(
        PipeWireCamera camera, PipeWireFormat format, Action<PipeWirePlane[]> capture,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Any previous stream, its handler and its listeners are released first.
        Stop();
        // Set before the stream exists so that Process and the removal callback see them from the
        // first callback.
        this.capture = capture; targetSerial = camera.Serial;
        try
        {
            // Asynchronous continuations keep StartAsync's caller from resuming inside a stream
            // callback on the loop thread.
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            streamReady = completion;
            pw_thread_loop_lock(loop);
            try
            {
                ThrowIfFailed();
                // Portal cameras with a PortalTarget are targeted by object. All others are
                // targeted by serial.
                NodeTarget target = usePortal && !string.IsNullOrEmpty(camera.PortalTarget) ?
                    NodeTarget.Object(camera.PortalTarget) : NodeTarget.Serial(camera.Serial);
                stream = CreateStream("FlashCap camera", target,
                    DefaultStreamFlags);
                // If the first target yields no stream, creation is retried by node name. Require
                // below throws if both attempts return zero.
                if (stream == 0) stream = CreateStream("FlashCap camera",
                    NodeTarget.Name(camera.NodeName), DefaultStreamFlags);
                nint current = Require(stream, "create stream");
                streamListeners = new Listeners();
                StreamStateChangedCallback onState = (_, previous, state, error) =>
                {
                    // A negative state fails the connection. streaming is recomputed on every
                    // change, so leaving the streaming state clears it.
                    if (state < 0) Fail(new IOException("FlashCap PipeWire stream: " + Marshal.PtrToStringAnsi(error)));
                    streaming = state == PW_STREAM_STATE_STREAMING;
                    CompleteStart();
                };
                StreamParamChangedCallback onParameter = (_, id, value) =>
                {
                    // Only a non-empty negotiated Format is checked.
                    if (id != SPA_PARAM_Format || value == 0) return;
                    try
                    {
                        var formats = PipeWireFormats.Parse(PipeWireFormats.ReadPod(value));
                        // The negotiated format must match subtype, SPA format, pixel format,
                        // width and height. Other characteristics are not compared.
                        if (!formats.Any(candidate => candidate.MediaSubtype == format.MediaSubtype &&
                            candidate.SpaFormat == format.SpaFormat &&
                            candidate.Characteristics.PixelFormat == format.Characteristics.PixelFormat &&
                            candidate.Characteristics.Width == format.Characteristics.Width &&
                            candidate.Characteristics.Height == format.Characteristics.Height))
                            throw new IOException("PipeWire negotiated an unsupported camera format.");
                        // Buffer parameters are sent only after the format is accepted.
                        // formatReady then lets start complete.
                        UpdateParameters(stream, PipeWireFormats.CreateBufferParameters());
                        formatReady = true; CompleteStart();
                    }
                    catch (Exception exception) { Fail(exception); }
                };

                StreamProcessCallback onProcess = _ => Process();
                // Table positions map to stream events (pw_stream_events after its version): the
                // second slot is state, the fifth is parameter change and the eighth is process.
                AddStreamListener(current, streamListeners.Hook(), streamListeners.Events(
                    0, streamListeners.Callback(onState), 0, 0,
                    streamListeners.Callback(onParameter), 0, 0, streamListeners.Callback(onProcess), 0));
                // Only the requested format is offered for negotiation.
                UpdateParameters(current, PipeWireFormats.CreateFormatParameters(format));
                pw_stream_set_active(current, true);
            }
            finally { pw_thread_loop_unlock(loop); }
            // Cancellation faults the wait, and the catch then calls Stop to destroy the
            // half-started stream.
            using var registration = ct.Register(() => completion.TrySetCanceled());
            await completion.Task.ConfigureAwait(false);
        }
        catch { Stop(); throw; }
    }

    //============================================================================
    // Resolves the capture operation after both the stream and its format are available.
    //============================================================================
    private void CompleteStart()
    {
        // Called from both the state and format callbacks, since either may arrive last.
        // TrySetResult makes repeated calls harmless.
        if (streaming && formatReady) streamReady?.TrySetResult(true);
    }

    //============================================================================
    // Creates a capture stream aimed at one node and connects it.
    //============================================================================
    private nint CreateStream(string name, NodeTarget target, uint flags)
    {
        // Zero means the stream could not be set up for this target, so StartAsync can try
        // another one.
        nint properties = pw_properties_new(0);
        if (properties == 0) return 0;
        pw_properties_set(properties, "media.type", "Video");
        pw_properties_set(properties, "media.category", "Capture");
        pw_properties_set(properties, "media.role", "Camera");
        pw_properties_set(properties, "target.object", target.Value);
        // pw_stream_new takes the properties over and frees them itself when it fails.
        nint created = pw_stream_new(core, name, properties);
        if (created == 0) return 0;
        // No format is offered here: StartAsync sends the requested one before it activates the
        // stream.
        if (pw_stream_connect(created, PW_DIRECTION_INPUT, PW_ID_ANY, flags, [], 0) < 0)
        {
            pw_stream_destroy(created);
            return 0;
        }
        return created;
    }

    //============================================================================
    // Updates negotiated buffer and format constraints.
    //============================================================================
    private static unsafe void UpdateParameters(nint stream, byte[] pod)
    {
        // The pod stays pinned only for the duration of the call.
        fixed (byte* values = pod)
            Check(pw_stream_update_params(stream, [(IntPtr)values], 1), "set buffer parameters");
    }

    //============================================================================
    // Dequeues, maps, and returns one PipeWire buffer.
    //============================================================================
    private void Process()
    {
        // Runs on the loop thread. When no buffer is queued there is nothing to do, and every
        // dequeued buffer is requeued in the finally block.
        nint buffer = pw_stream_dequeue_buffer(stream);
        if (buffer == 0) return;
        try
        {
            // The first pointer in the dequeued structure leads to the buffer description read
            // here.
            var raw = Marshal.PtrToStructure<PipeWireNative.Buffer>(Marshal.ReadIntPtr(buffer));
            if (raw.DataCount == 0 || raw.DataCount > 2)
                throw new InvalidDataException("Unsupported PipeWire buffer plane count.");
            // Switching, for example, from one plane to two allocates a new array of length 2.
            if (planes.Length != raw.DataCount) planes = new PipeWirePlane[raw.DataCount];
            int dataSize = Marshal.SizeOf<Data>();
            for (int index = 0; index < planes.Length; index++)
            {
                var data = Marshal.PtrToStructure<Data>(IntPtr.Add(raw.Data, index * dataSize));
                // Only memory this process can read directly is accepted, and both the data
                // pointer and the chunk must be present.
                if (data.Type is not (SPA_DATA_MemPtr or SPA_DATA_MemFd) ||
                    data.Pointer == 0 || data.Chunk == 0)
                    throw new InvalidDataException("PipeWire did not provide a CPU-readable buffer.");
                var chunk = Marshal.PtrToStructure<Chunk>(data.Chunk);
                // An empty or corrupted chunk skips the whole frame without failing. The handler
                // is not called, and the buffer is still requeued.
                if ((chunk.Flags & (CHUNK_FLAG_EMPTY | CHUNK_FLAG_CORRUPTED)) != 0 || chunk.Size == 0) return;
                if (data.MaximumSize == 0)
                    throw new InvalidDataException("Empty PipeWire allocation.");
                // The offset is reduced into the allocation. For example, with MaximumSize 1000
                // and chunk.Offset 1200 it becomes 200; a size of 900 would then end at 1100 and
                // be rejected below.
                uint offset = chunk.Offset % data.MaximumSize;
                uint size = Math.Min(chunk.Size, data.MaximumSize);
                if (offset + checked((ulong)size) > data.MaximumSize ||
                    offset > int.MaxValue || size > int.MaxValue)
                    throw new InvalidDataException("Wrapped PipeWire video buffers are not supported.");
                // Each plane points into the mapped buffer, which is valid only until it is
                // requeued. The handler must therefore copy any data it needs during the call.
                planes[index] = new PipeWirePlane(
                    IntPtr.Add(data.Pointer, unchecked((int)offset)), unchecked((int)size), chunk.Stride);
            }
            capture?.Invoke(planes);
        }
        catch (Exception exception)
        { Fail(exception); Trace.WriteLine("FlashCap PipeWire capture failed: " + exception); }
        finally { pw_stream_queue_buffer(stream, buffer); }
    }

    //============================================================================
    // Stops capture while leaving the PipeWire remote available for discovery.
    //============================================================================
    internal void Stop()
    {
        // Everything runs under the lock, so no stream callback races the teardown. Once the
        // disconnect returns, the data thread queues no more frames for this stream.
        pw_thread_loop_lock(loop);
        try
        {
            capture = null;
            if (stream != 0) pw_stream_disconnect(stream);
            // Frames already queued on the loop still point at the stream: Flush lets the loop
            // run them (it gives the lock up while it waits), so the stream is freed only after
            // them.
            Flush(loop);
            DestroyStream();
        }
        finally { pw_thread_loop_unlock(loop); }
    }

    //============================================================================
    // Destroys the current stream and its capture registration.
    //============================================================================
    private void DestroyStream()
    {
        // Clearing the handler first stops Process from delivering any more frames.
        capture = null;
        if (stream != 0) { pw_stream_destroy(stream); stream = 0; }
        formatReady = streaming = false;
        // The next StartAsync installs its own completion.
        streamReady = null;
        // Listener memory is freed only after its stream has been destroyed.
        streamListeners?.Dispose(); streamListeners = null;
    }

    //============================================================================
    // Releases PipeWire remote objects and stops the event loop.
    //============================================================================
    public void Dispose()
    {
        // Repeated calls do nothing.
        if (disposed) return;
        disposed = true;
        // Faults pending waiters, a start in progress among them, and raises Disconnected before
        // Stop drops the start's completion and the subscribers are cleared below. The lock keeps
        // it from racing the callbacks.
        if (loopStarted) pw_thread_loop_lock(loop);
        try { Fail(new ObjectDisposedException(nameof(PipeWireConnection))); }
        finally { if (loopStarted) pw_thread_loop_unlock(loop); }
        // The stream goes next, while the loop runs (Stop). Stopping the loop then means no
        // callback runs during the rest of the teardown, so it proceeds without the lock.
        if (loopStarted) { Stop(); pw_thread_loop_stop(loop); }
        DestroyStream();
        // Each node proxy is destroyed before its listener memory is freed.
        foreach (var node in nodes.Values)
        {
            pw_proxy_destroy(node.Proxy); node.Listeners.Dispose();
        }
        nodes.Clear();
        // Teardown runs in reverse order of creation: registry, core, context, then loop.
        if (registry != 0) pw_proxy_destroy(registry);
        if (core != 0) pw_core_disconnect(core);
        if (context != 0) pw_context_destroy(context);
        if (loop != 0) pw_thread_loop_destroy(loop);
        // Core and registry listener blocks are freed last, after the objects that used them are
        // gone.
        listeners.Dispose();
        Disconnected = null;
    }
}
