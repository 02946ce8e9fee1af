/*
 * Gets a PipeWire file descriptor from the desktop portal's camera interface by calling GLib's
 * D-Bus client through P/Invoke. OpenRemoteAsync moves the work onto a dedicated thread. There,
 * OpenRemote opens a private bus connection, subscribes to the request's Response signal and to
 * owner changes of the portal name, and then calls AccessCamera asynchronously. A private main
 * context dispatches the reply and signal callbacks, which pass results to the wait loop only
 * through captured local variables. Once access is granted, OpenPipeWireRemote is called
 * synchronously, and every native handle is released in one shared finally block.
 */
namespace FlashCap.Internal.PipeWire;

using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

internal static class CameraPortal
{
    private const string BusName = "org.freedesktop.portal.Desktop";
    private const string ObjectPath = "/org/freedesktop/portal/desktop";
    private const string CameraInterface = "org.freedesktop.portal.Camera";
    private const string RequestInterface = "org.freedesktop.portal.Request";
    private const int AuthenticationClient = 1;
    private const int MessageBusConnection = 8;
    private const string Glib = "libglib-2.0.so.0";
    private const string Gio = "libgio-2.0.so.0";
    private const string GObject = "libgobject-2.0.so.0";

    [DllImport(Glib)] private static extern nint g_main_context_new();
    [DllImport(Glib)] private static extern void g_main_context_unref(nint context);
    [DllImport(Glib)] private static extern void g_main_context_push_thread_default(nint context);
    [DllImport(Glib)] private static extern void g_main_context_pop_thread_default(nint context);
    [DllImport(Glib)] private static extern int g_main_context_iteration(nint context, int mayBlock);
    [DllImport(Glib)] private static extern void g_main_context_wakeup(nint context);
    [DllImport(Gio)] private static extern nint g_cancellable_new();
    [DllImport(Gio)] private static extern void g_cancellable_cancel(nint cancellable);
    [DllImport(GObject)] private static extern void g_object_unref(nint value);
    [DllImport(Glib)] private static extern void g_free(nint value);
    [DllImport(Glib)] private static extern void g_error_free(nint error);
    [DllImport(Glib)] private static extern nint g_variant_parse(nint type, string text, nint limit, nint end, out nint error);
    [DllImport(Glib)] private static extern void g_variant_unref(nint value);
    [DllImport(Glib)] private static extern nint g_variant_type_new(string type);
    [DllImport(Glib)] private static extern void g_variant_type_free(nint type);
    [DllImport(Glib)] private static extern int g_variant_is_of_type(nint value, nint type);
    [DllImport(Glib)] private static extern nint g_variant_get_child_value(nint value, nuint index);
    [DllImport(Glib)] private static extern uint g_variant_get_uint32(nint value);
    [DllImport(Glib)] private static extern int g_variant_get_handle(nint value);
    [DllImport(Glib)] private static extern nint g_variant_get_string(nint value, nint length);
    [DllImport(Gio)] private static extern nint g_dbus_address_get_for_bus_sync(int bus, nint cancellable, out nint error);
    [DllImport(Gio)] private static extern nint g_dbus_connection_new_for_address_sync(nint address, int flags, nint observer, nint cancellable, out nint error);
    [DllImport(Gio)] private static extern void g_dbus_connection_set_exit_on_close(nint connection, int exit);
    [DllImport(Gio)] private static extern int g_dbus_connection_close_sync(nint connection, nint cancellable, out nint error);
    [DllImport(Gio)] private static extern int g_dbus_connection_is_closed(nint connection);
    [DllImport(Gio)] private static extern int g_dbus_connection_flush_sync(nint connection, nint cancellable, out nint error);
    [DllImport(Gio)] private static extern nint g_dbus_connection_get_unique_name(nint connection);
    [DllImport(Gio)] private static extern uint g_dbus_connection_signal_subscribe(nint connection, string sender, string iface, string member, string path, string arg0, uint flags, SignalCallback callback, nint data, nint destroy);
    [DllImport(Gio)] private static extern void g_dbus_connection_signal_unsubscribe(nint connection, uint subscription);
    [DllImport(Gio)] private static extern void g_dbus_connection_call(nint connection, string bus, string path, string iface, string method, nint parameters, nint replyType, int flags, int timeout, nint cancellable, ReadyCallback callback, nint data);
    [DllImport(Gio)] private static extern nint g_dbus_connection_call_finish(nint connection, nint result, out nint error);
    [DllImport(Gio)] private static extern nint g_dbus_connection_call_with_unix_fd_list_sync(nint connection, string bus, string path, string iface, string method, nint parameters, nint replyType, int flags, int timeout, nint inFds, out nint outFds, nint cancellable, out nint error);
    [DllImport(Gio)] private static extern int g_unix_fd_list_get(nint list, int index, out nint error);

    /// <summary>
    /// The work runs on its own long-running thread because OpenRemote blocks in a main-loop
    /// iteration and pushes a thread-default context, which must not leak onto a pool thread.
    /// </summary>
    internal static Task<int> OpenRemoteAsync(CancellationToken ct)
        => Task.Factory.StartNew(
            () => OpenRemote(ct), ct,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);

    private static int OpenRemote(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        nint context = 0, cancellable = 0, bus = 0;
        uint subscription = 0, nameSub = 0;
        CancellationTokenRegistration registration = default;
        nint callResultType = 0, responseType = 0, handleType = 0;
        bool threadDefault = false;
        ReadyCallback? ready = null; SignalCallback? onResponse = null, onOwner = null;
        try
        {
            context = g_main_context_new(); cancellable = g_cancellable_new();
            callResultType = g_variant_type_new("(o)");
            responseType = g_variant_type_new("(ua{sv})");
            handleType = g_variant_type_new("(h)");
            // The context becomes thread-default so that the asynchronous call and the signal
            // subscriptions made below deliver their callbacks here, and only while this thread
            // iterates it.
            g_main_context_push_thread_default(context); threadDefault = true;
            // Cancellation aborts any GIO operation that uses the cancellable and wakes the
            // blocking iteration, so the wait loop can notice the token.
            registration = ct.Register(() => { g_cancellable_cancel(cancellable); g_main_context_wakeup(context); });

            nint address = g_dbus_address_get_for_bus_sync(2, cancellable, out var error);
            ThrowError(error, ct);
            // The message-bus flag makes the connection register with the bus, which gives it the
            // unique name read just below; the address is freed whether or not the connection
            // succeeds.
            try { bus = g_dbus_connection_new_for_address_sync(address, AuthenticationClient | MessageBusConnection, 0, cancellable, out error); ThrowError(error, ct); }
            finally { g_free(address); }
            // Turns off exit-on-close, so a dropped connection fails the call instead of ending
            // the process.
            g_dbus_connection_set_exit_on_close(bus, 0);
            string sender = Marshal.PtrToStringAnsi(g_dbus_connection_get_unique_name(bus))!;
            string token = "flashcap_" + Guid.NewGuid().ToString("N");
            // The portal's request object path is predicted from the unique name and token so that
            // Response can be subscribed before the call. For example, sender ":1.42" gives
            // ".../request/1_42/flashcap_<guid>".
            string requestPath = ObjectPath + "/request/" + sender[1..].Replace('.', '_') + "/" + token;
            uint? responseCode = null;
            Exception? failure = null;
            bool returned = false;
            onOwner = (_, _, _, _, _, parameters, _) =>
            {
                // NameOwnerChanged carries (name, old owner, new owner); an empty new owner means
                // the portal name lost its owner.
                nint name = g_variant_get_child_value(parameters, 2);
                try { if (Marshal.PtrToStringAnsi(g_variant_get_string(name, 0)) == "") failure = new IOException("The camera portal closed before responding."); }
                finally { g_variant_unref(name); }
            };
            // The arg0 filter limits this subscription to ownership changes of the portal's bus
            // name.
            nameSub = g_dbus_connection_signal_subscribe(bus, "org.freedesktop.DBus", "org.freedesktop.DBus", "NameOwnerChanged", "/org/freedesktop/DBus", BusName, 0, onOwner, 0, 0);
            onResponse = (_, _, _, _, _, parameters, _) =>
            {
                try
                {
                    // The response signature is checked before child 0 is read as the uint32
                    // response code; any exception becomes the failure rather than escaping into
                    // native code.
                    if (g_variant_is_of_type(parameters, responseType) == 0) throw new IOException("The camera portal returned an invalid response.");
                    nint value = g_variant_get_child_value(parameters, nuint.Zero);
                    try { responseCode = g_variant_get_uint32(value); }
                    finally { g_variant_unref(value); }
                }
                catch (Exception ex) { failure = ex; }
            };
            ready = (source, result, _) =>
            {
                try
                {
                    // Any error from the reply is stored in failure through the catch; returned is
                    // set in every case, so the wait loop always learns that the call completed.
                    nint reply = g_dbus_connection_call_finish(source, result, out var callError);
                    ThrowError(callError, ct);
                    try
                    {
                        nint value = g_variant_get_child_value(reply, nuint.Zero);
                        try
                        {
                            string handle = Marshal.PtrToStringAnsi(g_variant_get_string(value, 0))!;
                            // The returned handle must match the predicted path, otherwise the
                            // Response subscription would be listening on the wrong object.
                            if (handle != requestPath)
                                throw new IOException("The camera portal returned an unexpected request handle.");
                        }
                        finally { g_variant_unref(value); }
                    }
                    finally { g_variant_unref(reply); }
                }
                catch (Exception ex) { failure = ex; }
                finally { returned = true; }
            };
            // The subscription is made before AccessCamera is sent, so a Response that arrives
            // before the method reply is not missed.
            subscription = g_dbus_connection_signal_subscribe(bus, BusName, RequestInterface, "Response", requestPath, null, 0, onResponse, 0, 0);

            nint parameters = Parse("({'handle_token': <'" + token + "'>},)");
            try { g_dbus_connection_call(bus, BusName, ObjectPath, CameraInterface, "AccessCamera", parameters, callResultType, 0, -1, cancellable, ready, 0); }
            finally { g_variant_unref(parameters); }

            // The loop waits at least until the call's callback has run, and then until a
            // response, a failure or cancellation exists. For example, if the reply arrives first
            // with no response yet, the loop keeps iterating; if Response arrives first, it still
            // waits for the reply.
            while (!returned || (responseCode is null && failure is null && !ct.IsCancellationRequested))
            {
                // Blocks until an event is dispatched or until the cancellation registration wakes
                // the context.
                g_main_context_iteration(context, 1);
                if (g_dbus_connection_is_closed(bus) != 0) failure = new IOException("The session bus closed before the camera portal responded.");
            }

            if (ct.IsCancellationRequested)
            {
                // Closes the pending portal request without waiting for a reply. The flush sends
                // that message before the finally block closes the connection.
                g_dbus_connection_call(bus, BusName, requestPath, RequestInterface, "Close", 0, 0, 1, -1, 0, null, 0);
                g_dbus_connection_flush_sync(bus, 0, out var closeError);
                if (closeError != 0) g_error_free(closeError);
                ct.ThrowIfCancellationRequested();
            }
            if (failure is not null) throw failure;
            // Response code 0 is the only success; 1 is reported as a user cancellation and any
            // other value as a denial.
            if (responseCode == 1) throw new OperationCanceledException("Camera access was cancelled by the user.");
            if (responseCode != 0) throw new UnauthorizedAccessException("Camera access was denied by the portal.");

            // The @a{sv} annotation gives the empty options dictionary a type, which the text
            // parser cannot infer from {} alone.
            nint openParameters = Parse("(@a{sv} {},)");
            try
            {
                nint reply = g_dbus_connection_call_with_unix_fd_list_sync(bus, BusName, ObjectPath, CameraInterface, "OpenPipeWireRemote", openParameters, handleType, 0, -1, 0, out nint fdList, cancellable, out error);
                ThrowError(error, ct);
                try
                {
                    nint value = g_variant_get_child_value(reply, nuint.Zero);
                    try
                    {
                        // The reply's handle value is an index into the returned fd list, not a
                        // descriptor itself.
                        int descriptor = g_unix_fd_list_get(fdList, g_variant_get_handle(value), out error);
                        ThrowError(error, ct);
                        if (descriptor < 0) throw new IOException("The camera portal did not return a PipeWire descriptor.");
                        return descriptor;
                    }
                    finally { g_variant_unref(value); }
                }
                finally
                {
                    g_variant_unref(reply);
                    if (fdList != 0) g_object_unref(fdList);
                }
            }
            finally { g_variant_unref(openParameters); }
        }
        finally
        {
            // The registration is disposed first so that the cancellation callback cannot touch
            // the context or the cancellable after they are released below.
            registration.Dispose();
            if (bus != 0)
            {
                if (subscription != 0)
                    g_dbus_connection_signal_unsubscribe(bus, subscription);
                if (nameSub != 0)
                    g_dbus_connection_signal_unsubscribe(bus, nameSub);
                // Subscriptions are removed before the connection is closed and unreferenced;
                // close errors are freed and ignored.
                g_dbus_connection_close_sync(bus, 0, out var closeError);
                if (closeError != 0) g_error_free(closeError);
                g_object_unref(bus);
            }
            // The context is popped before it is unreferenced, and only if it was pushed.
            if (threadDefault) g_main_context_pop_thread_default(context);
            if (context != 0) g_main_context_unref(context);
            if (cancellable != 0) g_object_unref(cancellable);
            if (callResultType != 0) g_variant_type_free(callResultType);
            if (responseType != 0) g_variant_type_free(responseType);
            if (handleType != 0) g_variant_type_free(handleType);
            // Keeps the callback delegates reachable until this point, because native code holds
            // their function pointers while the subscriptions and the call are live.
            GC.KeepAlive(ready); GC.KeepAlive(onResponse); GC.KeepAlive(onOwner);
        }
    }

    /// <summary>
    /// Parses GVariant text into a value that the caller must unref; a parse error becomes an
    /// IOException.
    /// </summary>
    private static nint Parse(string text)
    {
        nint value = g_variant_parse(0, text, 0, 0, out var error);
        ThrowError(error, default);
        return value;
    }

    /// <summary>
    /// Frees the GError in every case after copying its message out, so the string is read while it
    /// is still valid.
    /// </summary>
    private static void ThrowError(nint error, CancellationToken ct)
    {
        if (error == 0) return;
        string message;
        try { message = Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(error, 8))!; }
        finally { g_error_free(error); }
        // A cancelled token takes priority, so errors caused by cancelling the GIO cancellable
        // surface as OperationCanceledException.
        ct.ThrowIfCancellationRequested();
        throw new IOException("FlashCap camera portal: " + message);
    }

    /// <summary>
    /// Matches the signature of GIO's async-ready callback, which delivers the AccessCamera reply.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ReadyCallback(nint source, nint result, nint data);

    /// <summary>
    /// Matches the signature of GIO's D-Bus signal callback, which both signal subscriptions use.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SignalCallback(nint connection, nint sender, nint path, nint iface, nint signal, nint parameters, nint data);
}
