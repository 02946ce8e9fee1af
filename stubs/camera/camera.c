/*
 * Stand-in for a webcam (these machines have none). One PipeWire output stream node with
 * media.class Video/Source and media.role Camera that drives itself at 30 Hz and offers
 * YUY2, BGR, NV12 and MJPG (JPEG-encoded with libjpeg) at 640x480. Each frame is a moving
 * picture: colour bars, a bouncing square and a sweeping line. Like a V4L2 camera it offers
 * brightness (Step 0..255 step 1, default 128) and contrast (Range 0..64, default 32) as
 * PropInfo, their current values as Props, and applies and republishes a Props set through
 * param_changed (pw_stream does not keep it by itself).
 *
 * Build: gcc -O2 -o camera camera.c $(pkg-config --cflags --libs libpipewire-0.3) -ljpeg
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <signal.h>

#include <jpeglib.h>

#include <spa/param/video/format-utils.h>
#include <spa/param/props.h>
#include <spa/pod/builder.h>
#include <spa/pod/parser.h>
#include <spa/debug/types.h>
#include <pipewire/pipewire.h>

#define WIDTH 640
#define HEIGHT 480
#define RATE 30

struct data {
	struct pw_main_loop *loop;
	struct spa_source *timer;
	struct pw_stream *stream;
	struct spa_hook listener;
	uint32_t subtype;	/* SPA_MEDIA_SUBTYPE_raw or _mjpg */
	uint32_t format;	/* SPA_VIDEO_FORMAT_* when raw */
	int32_t brightness, contrast;
	uint64_t frame;
	uint8_t rgb[WIDTH * HEIGHT * 3];
};

static const struct spa_pod *build_props(struct spa_pod_builder *b, struct data *d)
{
	return spa_pod_builder_add_object(b,
		SPA_TYPE_OBJECT_Props, SPA_PARAM_Props,
		SPA_PROP_brightness, SPA_POD_Int(d->brightness),
		SPA_PROP_contrast, SPA_POD_Int(d->contrast));
}

static const struct spa_pod *build_raw(struct spa_pod_builder *b, uint32_t format)
{
	return spa_pod_builder_add_object(b,
		SPA_TYPE_OBJECT_Format, SPA_PARAM_EnumFormat,
		SPA_FORMAT_mediaType, SPA_POD_Id(SPA_MEDIA_TYPE_video),
		SPA_FORMAT_mediaSubtype, SPA_POD_Id(SPA_MEDIA_SUBTYPE_raw),
		SPA_FORMAT_VIDEO_format, SPA_POD_Id(format),
		SPA_FORMAT_VIDEO_size, SPA_POD_Rectangle(&SPA_RECTANGLE(WIDTH, HEIGHT)),
		SPA_FORMAT_VIDEO_framerate, SPA_POD_Fraction(&SPA_FRACTION(RATE, 1)));
}

/* Draws the next RGB picture, with brightness added and contrast scaled around mid-grey. */
static void draw(struct data *d)
{
	static const uint8_t bars[8][3] = {
		{ 235, 235, 235 }, { 235, 235, 16 }, { 16, 235, 235 }, { 16, 235, 16 },
		{ 235, 16, 235 }, { 235, 16, 16 }, { 16, 16, 235 }, { 16, 16, 16 } };
	int t = (int)d->frame;
	int span = WIDTH - 120, sx = t * 7 % (2 * span), sy = t * 5 % (2 * (HEIGHT - 120));
	int bx = sx < span ? sx : 2 * span - sx;
	int by = sy < HEIGHT - 120 ? sy : 2 * (HEIGHT - 120) - sy;
	int line = t * 4 % HEIGHT;
	int x, y, c;

	for (y = 0; y < HEIGHT; y++) {
		uint8_t *p = d->rgb + y * WIDTH * 3;
		for (x = 0; x < WIDTH; x++, p += 3) {
			const uint8_t *bar = bars[((x + t * 2) / (WIDTH / 8)) % 8];
			int v[3] = { bar[0], bar[1], bar[2] };
			if (x >= bx && x < bx + 120 && y >= by && y < by + 120)
				v[0] = 255, v[1] = 128, v[2] = 0;
			if (y == line || y == line + 1)
				v[0] = v[1] = v[2] = 255;
			for (c = 0; c < 3; c++) {
				int o = (v[c] - 128) * d->contrast / 32 + 128 + (d->brightness - 128);
				p[c] = o < 0 ? 0 : o > 255 ? 255 : o;
			}
		}
	}
}

static inline uint8_t clamp8(int v) { return v < 0 ? 0 : v > 255 ? 255 : v; }
static inline uint8_t luma(const uint8_t *p) { return clamp8((66 * p[0] + 129 * p[1] + 25 * p[2] + 128) / 256 + 16); }
static inline uint8_t cb(const uint8_t *p) { return clamp8((-38 * p[0] - 74 * p[1] + 112 * p[2] + 128) / 256 + 128); }
static inline uint8_t cr(const uint8_t *p) { return clamp8((112 * p[0] - 94 * p[1] - 18 * p[2] + 128) / 256 + 128); }

/* Writes the picture in the negotiated format; returns the byte count or 0 if it does not fit. */
static uint32_t fill(struct data *d, uint8_t *dst, uint32_t maxsize, int32_t *stride)
{
	const uint8_t *s = d->rgb;
	int x, y;

	if (d->subtype == SPA_MEDIA_SUBTYPE_mjpg) {
		struct jpeg_compress_struct cinfo;
		struct jpeg_error_mgr jerr;
		unsigned char *out = NULL;
		unsigned long len = 0;
		JSAMPROW row;

		cinfo.err = jpeg_std_error(&jerr);
		jpeg_create_compress(&cinfo);
		jpeg_mem_dest(&cinfo, &out, &len);
		cinfo.image_width = WIDTH;
		cinfo.image_height = HEIGHT;
		cinfo.input_components = 3;
		cinfo.in_color_space = JCS_RGB;
		jpeg_set_defaults(&cinfo);
		jpeg_set_quality(&cinfo, 80, TRUE);
		jpeg_start_compress(&cinfo, TRUE);
		while (cinfo.next_scanline < HEIGHT) {
			row = (JSAMPROW)(s + cinfo.next_scanline * WIDTH * 3);
			jpeg_write_scanlines(&cinfo, &row, 1);
		}
		jpeg_finish_compress(&cinfo);
		jpeg_destroy_compress(&cinfo);
		if (len > maxsize)
			len = 0;
		else
			memcpy(dst, out, len);
		free(out);
		*stride = 0;
		return len;
	}

	switch (d->format) {
	case SPA_VIDEO_FORMAT_YUY2:
		if (maxsize < WIDTH * HEIGHT * 2)
			return 0;
		for (y = 0; y < HEIGHT; y++)
			for (x = 0; x < WIDTH; x += 2, s += 6, dst += 4) {
				dst[0] = luma(s);
				dst[1] = (cb(s) + cb(s + 3)) / 2;
				dst[2] = luma(s + 3);
				dst[3] = (cr(s) + cr(s + 3)) / 2;
			}
		*stride = WIDTH * 2;
		return WIDTH * HEIGHT * 2;
	case SPA_VIDEO_FORMAT_BGR:
		if (maxsize < WIDTH * HEIGHT * 3)
			return 0;
		for (x = 0; x < WIDTH * HEIGHT; x++, s += 3, dst += 3)
			dst[0] = s[2], dst[1] = s[1], dst[2] = s[0];
		*stride = WIDTH * 3;
		return WIDTH * HEIGHT * 3;
	case SPA_VIDEO_FORMAT_NV12:
		if (maxsize < WIDTH * HEIGHT * 3 / 2)
			return 0;
		for (x = 0; x < WIDTH * HEIGHT; x++)
			dst[x] = luma(s + x * 3);
		dst += WIDTH * HEIGHT;
		for (y = 0; y < HEIGHT; y += 2)
			for (x = 0; x < WIDTH; x += 2, dst += 2) {
				const uint8_t *p = d->rgb + (y * WIDTH + x) * 3;
				dst[0] = (cb(p) + cb(p + 3) + cb(p + WIDTH * 3) + cb(p + WIDTH * 3 + 3)) / 4;
				dst[1] = (cr(p) + cr(p + 3) + cr(p + WIDTH * 3) + cr(p + WIDTH * 3 + 3)) / 4;
			}
		*stride = WIDTH;
		return WIDTH * HEIGHT * 3 / 2;
	}
	return 0;
}

static void on_process(void *userdata)
{
	struct data *d = userdata;
	struct pw_buffer *b;
	struct spa_buffer *buf;
	struct spa_data *sd;
	int32_t stride = 0;

	if ((b = pw_stream_dequeue_buffer(d->stream)) == NULL)
		return;
	buf = b->buffer;
	sd = &buf->datas[0];
	if (sd->data != NULL) {
		draw(d);
		sd->chunk->offset = 0;
		sd->chunk->size = fill(d, sd->data, sd->maxsize, &stride);
		sd->chunk->stride = stride;
		sd->chunk->flags = sd->chunk->size == 0 ? SPA_CHUNK_FLAG_CORRUPTED : 0;
	}
	d->frame++;
	pw_stream_queue_buffer(d->stream, b);
}

static void on_timeout(void *userdata, uint64_t expirations)
{
	struct data *d = userdata;
	pw_stream_trigger_process(d->stream);
}

static void on_state_changed(void *userdata, enum pw_stream_state old,
		enum pw_stream_state state, const char *error)
{
	struct data *d = userdata;
	struct timespec timeout = { 0, 0 }, interval = { 0, 0 };

	fprintf(stderr, "camera: %s%s%s\n", pw_stream_state_as_string(state),
		error ? ": " : "", error ? error : "");
	if (state == PW_STREAM_STATE_STREAMING) {
		timeout.tv_nsec = 1;
		interval.tv_nsec = 1000000000L / RATE;
	}
	pw_loop_update_timer(pw_main_loop_get_loop(d->loop), d->timer, &timeout, &interval, false);
}

static void on_param_changed(void *userdata, uint32_t id, const struct spa_pod *param)
{
	struct data *d = userdata;
	uint8_t buffer[1024];
	struct spa_pod_builder b = SPA_POD_BUILDER_INIT(buffer, sizeof(buffer));
	const struct spa_pod *params[1];
	uint32_t type, size, stride = 0;

	if (param == NULL)
		return;

	if (id == SPA_PARAM_Props) {
		/* Only the keys present change; values outside the ranges are clamped. */
		int32_t bright = d->brightness, contr = d->contrast;
		if (spa_pod_parse_object(param, SPA_TYPE_OBJECT_Props, NULL,
				SPA_PROP_brightness, SPA_POD_OPT_Int(&bright),
				SPA_PROP_contrast, SPA_POD_OPT_Int(&contr)) < 0)
			return;
		d->brightness = SPA_CLAMP(bright, 0, 255);
		d->contrast = SPA_CLAMP(contr, 0, 64);
		fprintf(stderr, "camera: brightness=%d contrast=%d\n", d->brightness, d->contrast);
		params[0] = build_props(&b, d);
		pw_stream_update_params(d->stream, params, 1);
		return;
	}
	if (id != SPA_PARAM_Format)
		return;

	if (spa_format_parse(param, &type, &d->subtype) < 0 || type != SPA_MEDIA_TYPE_video)
		return;
	if (d->subtype == SPA_MEDIA_SUBTYPE_raw) {
		struct spa_video_info_raw raw;
		if (spa_format_video_raw_parse(param, &raw) < 0)
			return;
		d->format = raw.format;
		stride = raw.format == SPA_VIDEO_FORMAT_YUY2 ? WIDTH * 2 :
			raw.format == SPA_VIDEO_FORMAT_BGR ? WIDTH * 3 : WIDTH;
		size = raw.format == SPA_VIDEO_FORMAT_NV12 ? WIDTH * HEIGHT * 3 / 2 : stride * HEIGHT;
		fprintf(stderr, "camera: format %s\n",
			spa_debug_type_find_short_name(spa_type_video_format, raw.format));
	} else if (d->subtype == SPA_MEDIA_SUBTYPE_mjpg) {
		size = WIDTH * HEIGHT * 3;
		fprintf(stderr, "camera: format MJPG\n");
	} else
		return;

	params[0] = spa_pod_builder_add_object(&b,
		SPA_TYPE_OBJECT_ParamBuffers, SPA_PARAM_Buffers,
		SPA_PARAM_BUFFERS_buffers, SPA_POD_CHOICE_RANGE_Int(4, 2, 16),
		SPA_PARAM_BUFFERS_blocks, SPA_POD_Int(1),
		SPA_PARAM_BUFFERS_size, SPA_POD_Int(size),
		SPA_PARAM_BUFFERS_stride, SPA_POD_Int(stride));
	pw_stream_update_params(d->stream, params, 1);
}

static const struct pw_stream_events stream_events = {
	PW_VERSION_STREAM_EVENTS,
	.process = on_process,
	.state_changed = on_state_changed,
	.param_changed = on_param_changed,
};

static void do_quit(void *userdata, int signal_number)
{
	struct data *d = userdata;
	pw_main_loop_quit(d->loop);
}

int main(int argc, char *argv[])
{
	static struct data d = { .brightness = 128, .contrast = 32 };
	uint8_t buffer[4096];
	struct spa_pod_builder b = SPA_POD_BUILDER_INIT(buffer, sizeof(buffer));
	const struct spa_pod *params[7];
	struct pw_loop *loop;

	pw_init(&argc, &argv);
	d.loop = pw_main_loop_new(NULL);
	loop = pw_main_loop_get_loop(d.loop);
	pw_loop_add_signal(loop, SIGINT, do_quit, &d);
	pw_loop_add_signal(loop, SIGTERM, do_quit, &d);
	d.timer = pw_loop_add_timer(loop, on_timeout, &d);

	d.stream = pw_stream_new_simple(loop, "standin-webcam",
		pw_properties_new(
			PW_KEY_MEDIA_CLASS, "Video/Source",
			PW_KEY_MEDIA_TYPE, "Video",
			PW_KEY_MEDIA_CATEGORY, "Capture",
			PW_KEY_MEDIA_ROLE, "Camera",
			PW_KEY_NODE_NAME, "standin_webcam",
			PW_KEY_NODE_NICK, "Stand-in Webcam",
			PW_KEY_NODE_DESCRIPTION, "Stand-in Webcam (PipeWire)",
			NULL),
		&stream_events, &d);

	params[0] = build_raw(&b, SPA_VIDEO_FORMAT_YUY2);
	params[1] = build_raw(&b, SPA_VIDEO_FORMAT_BGR);
	params[2] = build_raw(&b, SPA_VIDEO_FORMAT_NV12);
	params[3] = spa_pod_builder_add_object(&b,
		SPA_TYPE_OBJECT_Format, SPA_PARAM_EnumFormat,
		SPA_FORMAT_mediaType, SPA_POD_Id(SPA_MEDIA_TYPE_video),
		SPA_FORMAT_mediaSubtype, SPA_POD_Id(SPA_MEDIA_SUBTYPE_mjpg),
		SPA_FORMAT_VIDEO_size, SPA_POD_Rectangle(&SPA_RECTANGLE(WIDTH, HEIGHT)),
		SPA_FORMAT_VIDEO_framerate, SPA_POD_Fraction(&SPA_FRACTION(RATE, 1)));
	params[4] = spa_pod_builder_add_object(&b,
		SPA_TYPE_OBJECT_PropInfo, SPA_PARAM_PropInfo,
		SPA_PROP_INFO_id, SPA_POD_Id(SPA_PROP_brightness),
		SPA_PROP_INFO_name, SPA_POD_String("Brightness"),
		SPA_PROP_INFO_type, SPA_POD_CHOICE_STEP_Int(128, 0, 255, 1));
	params[5] = spa_pod_builder_add_object(&b,
		SPA_TYPE_OBJECT_PropInfo, SPA_PARAM_PropInfo,
		SPA_PROP_INFO_id, SPA_POD_Id(SPA_PROP_contrast),
		SPA_PROP_INFO_name, SPA_POD_String("Contrast"),
		SPA_PROP_INFO_type, SPA_POD_CHOICE_RANGE_Int(32, 0, 64));
	params[6] = build_props(&b, &d);

	if (pw_stream_connect(d.stream, PW_DIRECTION_OUTPUT, PW_ID_ANY,
			PW_STREAM_FLAG_DRIVER | PW_STREAM_FLAG_MAP_BUFFERS,
			params, 7) < 0) {
		fprintf(stderr, "camera: cannot connect the stream\n");
		return 1;
	}
	pw_main_loop_run(d.loop);

	pw_stream_destroy(d.stream);
	pw_main_loop_destroy(d.loop);
	pw_deinit();
	return 0;
}
