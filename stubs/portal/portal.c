/*
 * Stand-in for the desktop camera portal (xdg-desktop-portal's org.freedesktop.portal.Camera),
 * which these machines do not run. Owns org.freedesktop.portal.Desktop on the session bus at
 * /org/freedesktop/portal/desktop. AccessCamera grants access at once: it returns the request
 * path /org/freedesktop/portal/desktop/request/<sender>/<handle_token> and then emits
 * org.freedesktop.portal.Request.Response(0, {}) on it. OpenPipeWireRemote returns a Unix fd
 * connected to the PipeWire socket ($PIPEWIRE_RUNTIME_DIR or $XDG_RUNTIME_DIR, name
 * $PIPEWIRE_REMOTE or pipewire-0).
 *
 * Build: gcc -O2 -o portal portal.c $(pkg-config --cflags --libs gio-unix-2.0)
 */
#include <errno.h>
#include <signal.h>
#include <string.h>
#include <unistd.h>
#include <sys/socket.h>
#include <sys/un.h>

#include <gio/gio.h>
#include <gio/gunixfdlist.h>
#include <glib-unix.h>

#define BUS_NAME "org.freedesktop.portal.Desktop"
#define OBJECT_PATH "/org/freedesktop/portal/desktop"

static const char introspection_xml[] =
	"<node>"
	"  <interface name='org.freedesktop.portal.Camera'>"
	"    <method name='AccessCamera'>"
	"      <arg type='a{sv}' name='options' direction='in'/>"
	"      <arg type='o' name='handle' direction='out'/>"
	"    </method>"
	"    <method name='OpenPipeWireRemote'>"
	"      <arg type='a{sv}' name='options' direction='in'/>"
	"      <arg type='h' name='fd' direction='out'/>"
	"    </method>"
	"    <property name='version' type='u' access='read'/>"
	"  </interface>"
	"  <interface name='org.freedesktop.portal.Request'>"
	"    <method name='Close'/>"
	"  </interface>"
	"</node>";

static GDBusNodeInfo *introspection;
static guint request_counter;

/* One pending request object; Response is sent from an idle callback after the method reply. */
struct request {
	GDBusConnection *connection;
	char *path;
	guint registration;
};

static void request_free(struct request *r)
{
	if (r->registration != 0)
		g_dbus_connection_unregister_object(r->connection, r->registration);
	g_object_unref(r->connection);
	g_free(r->path);
	g_free(r);
}

static void request_method(GDBusConnection *connection, const char *sender,
		const char *path, const char *iface, const char *method,
		GVariant *parameters, GDBusMethodInvocation *invocation, gpointer user_data)
{
	/* Close: the request is dropped and no Response follows. */
	struct request *r = user_data;
	g_dbus_connection_unregister_object(connection, r->registration);
	r->registration = 0;
	g_dbus_method_invocation_return_value(invocation, NULL);
}

static const GDBusInterfaceVTable request_vtable = { request_method, NULL, NULL };

static gboolean send_response(gpointer user_data)
{
	struct request *r = user_data;
	GError *error = NULL;

	if (r->registration != 0) {
		GVariantBuilder results;
		g_variant_builder_init(&results, G_VARIANT_TYPE_VARDICT);
		if (!g_dbus_connection_emit_signal(r->connection, NULL, r->path,
				"org.freedesktop.portal.Request", "Response",
				g_variant_new("(ua{sv})", 0u, &results), &error)) {
			g_printerr("portal: Response on %s failed: %s\n", r->path, error->message);
			g_error_free(error);
		}
	}
	request_free(r);
	return G_SOURCE_REMOVE;
}

static void access_camera(GDBusConnection *connection, const char *sender,
		GVariant *parameters, GDBusMethodInvocation *invocation)
{
	GVariant *options = g_variant_get_child_value(parameters, 0);
	const char *token = NULL;
	char *generated = NULL, *escaped, *p;
	struct request *r;
	GError *error = NULL;

	if (!g_variant_lookup(options, "handle_token", "&s", &token))
		token = generated = g_strdup_printf("t%u", ++request_counter);
	/* ":1.42" becomes "1_42". */
	escaped = g_strdup(sender[0] == ':' ? sender + 1 : sender);
	for (p = escaped; *p; p++)
		if (*p == '.')
			*p = '_';

	r = g_new0(struct request, 1);
	r->connection = g_object_ref(connection);
	r->path = g_strdup_printf(OBJECT_PATH "/request/%s/%s", escaped, token);
	g_free(escaped);
	g_free(generated);
	g_variant_unref(options);

	if (!g_variant_is_object_path(r->path)) {
		g_dbus_method_invocation_return_error(invocation, G_DBUS_ERROR,
			G_DBUS_ERROR_INVALID_ARGS, "Invalid handle_token");
		request_free(r);
		return;
	}
	r->registration = g_dbus_connection_register_object(connection, r->path,
		introspection->interfaces[1], &request_vtable, r, NULL, &error);
	if (r->registration == 0) {
		g_dbus_method_invocation_return_gerror(invocation, error);
		g_error_free(error);
		request_free(r);
		return;
	}
	g_print("portal: AccessCamera from %s -> %s\n", sender, r->path);
	g_dbus_method_invocation_return_value(invocation, g_variant_new("(o)", r->path));
	g_idle_add(send_response, r);
}

static void open_pipewire_remote(GDBusMethodInvocation *invocation)
{
	const char *dir = g_getenv("PIPEWIRE_RUNTIME_DIR");
	const char *name = g_getenv("PIPEWIRE_REMOTE");
	struct sockaddr_un address = { .sun_family = AF_UNIX };
	GUnixFDList *fds;
	GError *error = NULL;
	int fd, index;

	if (dir == NULL)
		dir = g_getenv("XDG_RUNTIME_DIR");
	if (name == NULL)
		name = "pipewire-0";
	if (dir == NULL || (size_t)g_snprintf(address.sun_path, sizeof(address.sun_path),
			"%s/%s", dir, name) >= sizeof(address.sun_path)) {
		g_dbus_method_invocation_return_error(invocation, G_IO_ERROR,
			G_IO_ERROR_NOT_FOUND, "No PipeWire socket path");
		return;
	}
	fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
	if (fd < 0 || connect(fd, (struct sockaddr *)&address, sizeof(address)) < 0) {
		int code = errno;
		if (fd >= 0)
			close(fd);
		g_dbus_method_invocation_return_error(invocation, G_IO_ERROR,
			g_io_error_from_errno(code), "Cannot connect to %s: %s",
			address.sun_path, g_strerror(code));
		return;
	}
	fds = g_unix_fd_list_new();
	index = g_unix_fd_list_append(fds, fd, &error);
	close(fd);
	if (index < 0) {
		g_dbus_method_invocation_return_gerror(invocation, error);
		g_error_free(error);
		g_object_unref(fds);
		return;
	}
	g_print("portal: OpenPipeWireRemote -> %s\n", address.sun_path);
	g_dbus_method_invocation_return_value_with_unix_fd_list(invocation,
		g_variant_new("(h)", index), fds);
	g_object_unref(fds);
}

static void camera_method(GDBusConnection *connection, const char *sender,
		const char *path, const char *iface, const char *method,
		GVariant *parameters, GDBusMethodInvocation *invocation, gpointer user_data)
{
	if (g_strcmp0(method, "AccessCamera") == 0)
		access_camera(connection, sender, parameters, invocation);
	else if (g_strcmp0(method, "OpenPipeWireRemote") == 0)
		open_pipewire_remote(invocation);
	else
		g_dbus_method_invocation_return_error(invocation, G_DBUS_ERROR,
			G_DBUS_ERROR_UNKNOWN_METHOD, "Unknown method %s", method);
}

static GVariant *camera_property(GDBusConnection *connection, const char *sender,
		const char *path, const char *iface, const char *property,
		GError **error, gpointer user_data)
{
	return g_variant_new_uint32(1);
}

static const GDBusInterfaceVTable camera_vtable = { camera_method, camera_property, NULL };

static void on_bus_acquired(GDBusConnection *connection, const char *name, gpointer user_data)
{
	GError *error = NULL;
	if (g_dbus_connection_register_object(connection, OBJECT_PATH,
			introspection->interfaces[0], &camera_vtable, NULL, NULL, &error) == 0) {
		g_printerr("portal: %s\n", error->message);
		g_main_loop_quit(user_data);
	}
}

static void on_name_acquired(GDBusConnection *connection, const char *name, gpointer user_data)
{
	g_print("portal: owns %s\n", name);
}

static void on_name_lost(GDBusConnection *connection, const char *name, gpointer user_data)
{
	g_printerr("portal: cannot own %s\n", name);
	g_main_loop_quit(user_data);
}

static gboolean on_signal(gpointer user_data)
{
	g_main_loop_quit(user_data);
	return G_SOURCE_REMOVE;
}

int main(void)
{
	GMainLoop *loop = g_main_loop_new(NULL, FALSE);
	guint owner;

	introspection = g_dbus_node_info_new_for_xml(introspection_xml, NULL);
	owner = g_bus_own_name(G_BUS_TYPE_SESSION, BUS_NAME, G_BUS_NAME_OWNER_FLAGS_NONE,
		on_bus_acquired, on_name_acquired, on_name_lost, loop, NULL);
	g_unix_signal_add(SIGINT, on_signal, loop);
	g_unix_signal_add(SIGTERM, on_signal, loop);
	g_main_loop_run(loop);

	g_bus_unown_name(owner);
	g_dbus_node_info_unref(introspection);
	g_main_loop_unref(loop);
	return 0;
}
