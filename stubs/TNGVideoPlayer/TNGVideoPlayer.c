/*
 * Stands in for the native TNGVideoPlayer library that Quasar.Video (QuasarVideo) calls through
 * TNGVideoPlayerAPI.cs. It exports the same C functions with the same argument blocks, written over
 * Debian's FFmpeg libraries (libavformat, libavcodec, libswscale, libavutil; libavdevice for
 * video4linux cameras, "cam:..." names).
 *
 * - Layouts: QuasarVideo hands the byte-packed (_Pack1) argument blocks unless CpuMgr.ProcessorName contains
 *   "ARM", and the naturally aligned ones otherwise. Every block starts with its size, so each entry
 *   point accepts both and tells them apart by that size (a size matching neither is an error).
 * - play_video: a player window is a renderer (a display, an OpenGL texture per frame for the frame
 *   filter), which this library does not have: it reports that on stdout and returns an error.
 *   vidopen/vidreadframe decode frames without it.
 * - Frames are packed RGB: height x width x 3 bytes (16 bits per color on write: native-endian shorts).
 */
#include <dirent.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ctype.h>
#include <unistd.h>
#include <libavdevice/avdevice.h>
#include <libavformat/avformat.h>
#include <libavcodec/avcodec.h>
#include <libswscale/swscale.h>
#include <libavutil/pixdesc.h>

#define MSG 512

/* Field lists of the argument blocks, in the order of TNGVideoPlayerAPI.cs. */
#define PLAY_FIELDS(X) X(int, size) X(char, windowTitle, [256]) X(int, windowWidth) X(int, windowHeight) \
	X(char, centerVideo) X(char, showVersionInfo) X(char, showFullscreen) X(char, cycle) X(char, preload) \
	X(int, cycleCount) X(double, playbackSpeed) X(char, videoFileName, [256]) X(frame_filter, frameFilter) \
	X(float, denoisingLevel) X(float, sharpeningLevel) X(float, contrast) X(float, brightness) \
	X(float, recFilterThresh) X(char, demoMode)
#define OPEN_FIELDS(X) X(int, size) X(char, videoFileName, [MSG]) X(char, errorMsg, [MSG]) X(void *, handle) \
	X(int, cam_input) X(int, frame_width) X(int, frame_height) X(int, frame_bytes) X(int, bit_rate) \
	X(double, duration_sec) X(double, avg_frame_rate) X(int, video_bit_rate) X(double, pixel_aspect_ratio) \
	X(char, codec_name, [MSG]) X(int, frame_count) X(int, bits_per_color)
#define READ_FIELDS(X) X(int, size) X(void *, handle) X(int, key_only) X(int, dim1) X(int, dim2) X(int, dim3) \
	X(void *, data) X(double, pts) X(char, errorMsg, [MSG])
#define SAVE_FIELDS(X) X(int, size) X(char, videoFileName, [MSG]) X(char, errorMsg, [MSG]) X(void *, handle) \
	X(char, encoder_name, [32]) X(int, frame_width) X(int, frame_height) X(int, video_bit_rate) X(int, gop_size) \
	X(int, frame_rate) X(int, bits_per_color)
#define SEEK_FIELDS(X) X(int, size) X(void *, handle) X(double, pts) X(char, errorMsg, [MSG])
#define WRITE_FIELDS(X) X(int, size) X(void *, handle) X(int, dim1) X(int, dim2) X(int, dim3) X(void *, data) \
	X(double, pts) X(char, errorMsg, [MSG])

typedef int (*frame_filter)(void *args);
#define DECL(t, n, ...) t n __VA_ARGS__;
#define COPY(t, n, ...) memcpy(&d->n, &s->n, sizeof d->n);
/* T: the naturally aligned block; T_p1: the packed one; T_in/T_out convert a packed block. */
#define BLOCK(T, FIELDS) \
	typedef struct { FIELDS(DECL) } T; \
	_Pragma("pack(push, 1)") typedef struct { FIELDS(DECL) } T##_p1; _Pragma("pack(pop)") \
	static void T##_in(T *d, const T##_p1 *s) { FIELDS(COPY) } \
	static void T##_out(T##_p1 *d, const T *s) { FIELDS(COPY) }
BLOCK(play_args, PLAY_FIELDS)
BLOCK(open_args, OPEN_FIELDS)
BLOCK(read_args, READ_FIELDS)
BLOCK(save_args, SAVE_FIELDS)
BLOCK(seek_args, SEEK_FIELDS)
BLOCK(write_args, WRITE_FIELDS)

/* Exported entry point NAME(T *) that runs NAME_impl on the natural layout, converting a packed block. */
#define ENTRY(NAME, T) \
	static int NAME##_impl(T *a); \
	int NAME(void *p) \
	{ \
		int size = p ? *(int *)p : 0; \
		if (size == (int)sizeof(T)) return NAME##_impl((T *)p); \
		if (size == (int)sizeof(T##_p1)) { \
			T a; T##_in(&a, (T##_p1 *)p); \
			int r = NAME##_impl(&a); \
			T##_out((T##_p1 *)p, &a); \
			return r; \
		} \
		printf("TNGVideoPlayer: %s: argument block of %d bytes; expected %d (aligned) or %d (packed)\n", \
			#NAME, size, (int)sizeof(T), (int)sizeof(T##_p1)); \
		fflush(stdout); \
		return -2; \
	}

#define MAGIC 0x54564944u

/* The stream behind a handle: a decoder (open_video) or an encoder (save_video). */
typedef struct {
	unsigned magic;
	int writer, cam;
	AVFormatContext *fmt;
	AVCodecContext *cc;
	AVStream *st;
	AVFrame *frame;
	AVPacket *pkt;
	struct SwsContext *sws;
	/* reading */
	int64_t start;
	int draining;
	double step, last_pts, seek_to;
	/* writing */
	const AVCodec *codec;
	int width, height, bit_rate, gop, fps, bits;
	int64_t next_pts;
} stream;

static int fail(char *msg, const char *fmt, ...)
{
	va_list ap;
	va_start(ap, fmt);
	vsnprintf(msg, MSG, fmt, ap);
	va_end(ap);
	return -1;
}

static stream *get_stream(void *h, int writer, char *msg)
{
	stream *s = h;
	if (!s || s->magic != MAGIC) {
		fail(msg, "invalid video stream handle");
		return NULL;
	}
	if (s->writer != writer) {
		fail(msg, writer ? "the video stream was opened for reading" : "the video stream was opened for writing");
		return NULL;
	}
	return s;
}

static void free_stream(stream *s)
{
	sws_freeContext(s->sws);
	av_packet_free(&s->pkt);
	av_frame_free(&s->frame);
	avcodec_free_context(&s->cc);
	s->magic = 0;
	free(s);
}

/* Sorted indices N of the /dev/videoN devices (at most max). */
static int v4l_devices(int *idx, int max)
{
	int n = 0;
	DIR *d = opendir("/dev");
	struct dirent *e;
	if (!d) return 0;
	while ((e = readdir(d)) && n < max) {
		char *end;
		long i;
		if (strncmp(e->d_name, "video", 5) || !isdigit((unsigned char)e->d_name[5])) continue;
		i = strtol(e->d_name + 5, &end, 10);
		if (*end) continue;
		int k = n++;
		for (; k > 0 && idx[k - 1] > i; k--) idx[k] = idx[k - 1];
		idx[k] = (int)i;
	}
	closedir(d);
	return n;
}

/* The card name of /dev/videoN (from sysfs), or the device path. */
static void v4l_name(int i, char *out, int size)
{
	char path[64];
	FILE *f;
	snprintf(path, sizeof path, "/sys/class/video4linux/video%d/name", i);
	out[0] = 0;
	if ((f = fopen(path, "r"))) {
		if (fgets(out, size, f)) out[strcspn(out, "\r\n")] = 0;
		fclose(f);
	}
	if (!out[0]) snprintf(out, size, "/dev/video%d", i);
}

/*
 * Camera connection string (after "cam:"): "video=<name or path>,video_size=WxH,frame_rate=N" or
 * "[v4l|dv1394|<device path>|<index>][:pal|secam|ntsc]". Fills the device, input format and options.
 */
static int camera_url(const char *spec, char *dev, const AVInputFormat **ifmt, AVDictionary **opts, char *msg)
{
	char buf[MSG], *tok, *save = NULL;
	const char *fmtname = "video4linux2";
	snprintf(buf, sizeof buf, "%s", spec);
	strcpy(dev, "/dev/video0");
	for (tok = strtok_r(buf, ",", &save); tok; tok = strtok_r(NULL, ",", &save)) {
		char *eq = strchr(tok, '=');
		if (eq) {
			*eq++ = 0;
			if (strcmp(tok, "video")) {
				av_dict_set(opts, strcmp(tok, "frame_rate") ? tok : "framerate", eq, 0);
				continue;
			}
			if (eq[0] == '/') {
				snprintf(dev, MSG, "%s", eq);
				continue;
			}
			int idx[64], n = v4l_devices(idx, 64), k;
			char name[256];
			for (k = 0; k < n; k++) {
				v4l_name(idx[k], name, sizeof name);
				if (!strcmp(name, eq)) break;
			}
			if (k == n) return fail(msg, "no video input device named '%s'", eq);
			snprintf(dev, MSG, "/dev/video%d", idx[k]);
			continue;
		}
		char *standard = strchr(tok, ':');
		if (standard) {
			*standard++ = 0;
			for (char *c = standard; *c; c++) *c = toupper((unsigned char)*c);
			av_dict_set(opts, "standard", standard, 0);
		}
		if (!strcmp(tok, "dv1394")) {
			fmtname = "iec61883";
			strcpy(dev, "auto");
		} else if (tok[0] == '/') {
			snprintf(dev, MSG, "%s", tok);
		} else if (isdigit((unsigned char)tok[0])) {
			snprintf(dev, MSG, "/dev/video%d", atoi(tok));
		} else if (tok[0] && strcmp(tok, "v4l") && strcmp(tok, "v4l2")) {
			return fail(msg, "unknown camera device type '%s'", tok);
		}
	}
	avdevice_register_all();
	if (!(*ifmt = av_find_input_format(fmtname)))
		return fail(msg, "no %s input in this FFmpeg build", fmtname);
	if (strcmp(dev, "auto") && access(dev, F_OK))
		return fail(msg, "no video input device: %s does not exist", dev);
	return 0;
}

ENTRY(open_video, open_args)
static int open_video_impl(open_args *a)
{
	const AVInputFormat *ifmt = NULL;
	const AVCodec *dec = NULL;
	AVDictionary *opts = NULL;
	char dev[MSG];
	const char *url = a->videoFileName;
	int r;
	stream *s = calloc(1, sizeof *s);
	s->magic = MAGIC;
	a->handle = NULL;
	av_log_set_level(AV_LOG_ERROR);
	s->cam = a->cam_input = !strncmp(url, "cam:", 4);
	if (s->cam) {
		if (camera_url(url + 4, dev, &ifmt, &opts, a->errorMsg)) goto failed;
		url = dev;
	}
	r = avformat_open_input(&s->fmt, url, ifmt, &opts);
	av_dict_free(&opts);
	if (r < 0) {
		fail(a->errorMsg, "cannot open '%s': %s", url, av_err2str(r));
		goto failed;
	}
	if ((r = avformat_find_stream_info(s->fmt, NULL)) < 0) {
		fail(a->errorMsg, "cannot read stream information of '%s': %s", url, av_err2str(r));
		goto failed;
	}
	if ((r = av_find_best_stream(s->fmt, AVMEDIA_TYPE_VIDEO, -1, -1, &dec, 0)) < 0) {
		fail(a->errorMsg, "'%s' has no video stream that can be decoded: %s", url, av_err2str(r));
		goto failed;
	}
	s->st = s->fmt->streams[r];
	s->cc = avcodec_alloc_context3(dec);
	avcodec_parameters_to_context(s->cc, s->st->codecpar);
	if ((r = avcodec_open2(s->cc, dec, NULL)) < 0) {
		fail(a->errorMsg, "cannot open the %s decoder: %s", dec->name, av_err2str(r));
		goto failed;
	}
	s->frame = av_frame_alloc();
	s->pkt = av_packet_alloc();
	s->start = s->st->start_time != AV_NOPTS_VALUE ? s->st->start_time : 0;
	s->seek_to = -1;

	double fps = av_q2d(s->st->avg_frame_rate);
	if (!(fps > 0)) fps = av_q2d(s->st->r_frame_rate);
	if (!(fps > 0)) fps = 0;
	double dur = s->fmt->duration != AV_NOPTS_VALUE ? s->fmt->duration / (double)AV_TIME_BASE
		: s->st->duration != AV_NOPTS_VALUE ? s->st->duration * av_q2d(s->st->time_base) : 0;
	AVRational sar = av_guess_sample_aspect_ratio(s->fmt, s->st, NULL);
	s->step = fps > 0 ? 1 / fps : 0;
	s->last_pts = -s->step;
	a->frame_width = s->cc->width;
	a->frame_height = s->cc->height;
	a->frame_bytes = 3 * s->cc->width * s->cc->height;
	a->bit_rate = (int)s->fmt->bit_rate;
	a->video_bit_rate = (int)(s->st->codecpar->bit_rate ? s->st->codecpar->bit_rate : s->fmt->bit_rate);
	a->duration_sec = dur;
	a->avg_frame_rate = fps;
	a->pixel_aspect_ratio = sar.num > 0 && sar.den > 0 ? av_q2d(sar) : 1.0;
	snprintf(a->codec_name, MSG, "%s", dec->name);
	a->frame_count = s->st->nb_frames > 0 ? (int)s->st->nb_frames : (int)(dur * fps + 0.5);
	a->bits_per_color = 8;
	a->handle = s;
	return 0;
failed:
	avformat_close_input(&s->fmt);
	free_stream(s);
	return -1;
}

ENTRY(read_frame, read_args)
static int read_frame_impl(read_args *a)
{
	stream *s = get_stream(a->handle, 0, a->errorMsg);
	AVFrame *f;
	int r;
	if (!s) return -1;
	if (!a->data || a->dim1 <= 0 || a->dim2 <= 0 || a->dim3 != 3)
		return fail(a->errorMsg, "read_frame: the frame buffer must be height x width x 3 (got %d x %d x %d)",
			a->dim1, a->dim2, a->dim3);
	f = s->frame;
	for (;;) {
		r = avcodec_receive_frame(s->cc, f);
		if (r == 0) {
			int64_t ts = f->best_effort_timestamp;
			double t = ts != AV_NOPTS_VALUE ? (ts - s->start) * av_q2d(s->st->time_base) : s->last_pts + s->step;
			s->last_pts = t;
			/* after a seek, frames before the target are decoded and dropped */
			if ((a->key_only && !f->key_frame) || (s->seek_to >= 0 && t < s->seek_to - 0.5 * (s->step > 0 ? s->step : 1e-3))) {
				av_frame_unref(f);
				continue;
			}
			s->seek_to = -1;
			break;
		}
		if (r == AVERROR_EOF) return fail(a->errorMsg, "read_and_decode failed: end of the video stream");
		if (r != AVERROR(EAGAIN)) return fail(a->errorMsg, "read_and_decode failed: %s", av_err2str(r));
		r = av_read_frame(s->fmt, s->pkt);
		if (r == AVERROR(EAGAIN)) {
			usleep(1000);
			continue;
		}
		if (r == AVERROR_EOF || (r < 0 && s->fmt->pb && avio_feof(s->fmt->pb))) {
			if (!s->draining) avcodec_send_packet(s->cc, NULL);
			s->draining = 1;
			continue;
		}
		if (r < 0) return fail(a->errorMsg, "read_and_decode failed: %s", av_err2str(r));
		if (s->pkt->stream_index == s->st->index) {
			r = avcodec_send_packet(s->cc, s->pkt);
			/* a damaged packet is skipped */
			if (r < 0 && r != AVERROR_INVALIDDATA) {
				av_packet_unref(s->pkt);
				return fail(a->errorMsg, "read_and_decode failed: %s", av_err2str(r));
			}
		}
		av_packet_unref(s->pkt);
	}
	/* converted (and scaled, should the buffer differ from the frame) into the caller's buffer */
	s->sws = sws_getCachedContext(s->sws, f->width, f->height, f->format, a->dim2, a->dim1, AV_PIX_FMT_RGB24,
		SWS_BICUBIC, NULL, NULL, NULL);
	if (!s->sws) {
		av_frame_unref(f);
		return fail(a->errorMsg, "read_frame: cannot convert %s frames to RGB", av_get_pix_fmt_name(f->format));
	}
	uint8_t *dst[4] = { a->data };
	int lines[4] = { 3 * a->dim2 };
	sws_scale(s->sws, (const uint8_t *const *)f->data, f->linesize, 0, f->height, dst, lines);
	a->pts = s->last_pts;
	av_frame_unref(f);
	return 0;
}

ENTRY(seek_frame, seek_args)
static int seek_frame_impl(seek_args *a)
{
	stream *s = get_stream(a->handle, 0, a->errorMsg);
	int r;
	if (!s) return -1;
	if (s->cam) return fail(a->errorMsg, "seek_frame: a camera stream cannot seek");
	double t = a->pts > 0 ? a->pts : 0;
	int64_t ts = s->start + llrint(t / av_q2d(s->st->time_base));
	/* to the last key frame at or before the target; read_frame decodes on up to it */
	r = avformat_seek_file(s->fmt, s->st->index, INT64_MIN, ts, ts, 0);
	if (r < 0) r = av_seek_frame(s->fmt, s->st->index, ts, AVSEEK_FLAG_BACKWARD);
	if (r < 0) return fail(a->errorMsg, "seek_frame: cannot seek to %g s: %s", t, av_err2str(r));
	avcodec_flush_buffers(s->cc);
	s->draining = 0;
	s->seek_to = t;
	s->last_pts = t - s->step;
	return 0;
}

static enum AVPixelFormat rgb_format(int bits)
{
	return bits == 16 ? AV_PIX_FMT_RGB48 : AV_PIX_FMT_RGB24;
}

/* Opens the encoder for frames of width x height and writes the container header. */
static int open_encoder(stream *s, int width, int height, char *msg)
{
	AVCodecContext *cc = s->cc = avcodec_alloc_context3(s->codec);
	int r;
	cc->width = width;
	cc->height = height;
	cc->time_base = (AVRational){ 1, s->fps };
	cc->framerate = (AVRational){ s->fps, 1 };
	if (s->bit_rate > 0) cc->bit_rate = s->bit_rate;
	if (s->gop > 0) cc->gop_size = s->gop;
	cc->pix_fmt = s->codec->pix_fmts
		? avcodec_find_best_pix_fmt_of_list(s->codec->pix_fmts, rgb_format(s->bits), 0, NULL) : AV_PIX_FMT_YUV420P;
	if (s->fmt->oformat->flags & AVFMT_GLOBALHEADER) cc->flags |= AV_CODEC_FLAG_GLOBAL_HEADER;
	if ((r = avcodec_open2(cc, s->codec, NULL)) < 0)
		return fail(msg, "cannot open the %s encoder for %d x %d at %d fps: %s", s->codec->name, width, height,
			s->fps, av_err2str(r));
	s->st = avformat_new_stream(s->fmt, NULL);
	avcodec_parameters_from_context(s->st->codecpar, cc);
	s->st->time_base = cc->time_base;
	s->st->avg_frame_rate = cc->framerate;
	if ((r = avformat_write_header(s->fmt, NULL)) < 0)
		return fail(msg, "cannot write the header of '%s': %s", s->fmt->url, av_err2str(r));
	s->frame = av_frame_alloc();
	s->frame->format = cc->pix_fmt;
	s->frame->width = width;
	s->frame->height = height;
	if ((r = av_frame_get_buffer(s->frame, 0)) < 0) return fail(msg, "out of memory: %s", av_err2str(r));
	s->pkt = av_packet_alloc();
	return 0;
}

/* Sends a frame (NULL: flush) and writes every packet the encoder returns. */
static int encode(stream *s, AVFrame *f, char *msg)
{
	int r = avcodec_send_frame(s->cc, f);
	if (r < 0) return msg ? fail(msg, "cannot encode the frame: %s", av_err2str(r)) : r;
	while ((r = avcodec_receive_packet(s->cc, s->pkt)) == 0) {
		av_packet_rescale_ts(s->pkt, s->cc->time_base, s->st->time_base);
		s->pkt->stream_index = s->st->index;
		if ((r = av_interleaved_write_frame(s->fmt, s->pkt)) < 0)
			return msg ? fail(msg, "cannot write the frame: %s", av_err2str(r)) : r;
	}
	return r == AVERROR(EAGAIN) || r == AVERROR_EOF ? 0 : msg ? fail(msg, "encoder error: %s", av_err2str(r)) : r;
}

ENTRY(save_video, save_args)
static int save_video_impl(save_args *a)
{
	const char *file = a->videoFileName;
	int r;
	stream *s = calloc(1, sizeof *s);
	s->magic = MAGIC;
	s->writer = 1;
	a->handle = NULL;
	av_log_set_level(AV_LOG_ERROR);
	if ((r = avformat_alloc_output_context2(&s->fmt, NULL, NULL, file)) < 0) {
		fail(a->errorMsg, "no container format for '%s': %s", file, av_err2str(r));
		goto failed;
	}
	/* an empty encoder name: the container's usual video codec for the file extension */
	if (a->encoder_name[0]) {
		const AVCodecDescriptor *desc;
		s->codec = avcodec_find_encoder_by_name(a->encoder_name);
		if (!s->codec && (desc = avcodec_descriptor_get_by_name(a->encoder_name)))
			s->codec = avcodec_find_encoder(desc->id);
	} else {
		s->codec = avcodec_find_encoder(av_guess_codec(s->fmt->oformat, NULL, file, NULL, AVMEDIA_TYPE_VIDEO));
	}
	if (!s->codec || s->codec->type != AVMEDIA_TYPE_VIDEO) {
		fail(a->errorMsg, "no video encoder '%s'", a->encoder_name[0] ? a->encoder_name : "for this file type");
		goto failed;
	}
	s->bits = a->bits_per_color ? a->bits_per_color : 8;
	if (s->bits != 8 && s->bits != 16) {
		fail(a->errorMsg, "%d bits per color cannot be encoded (8 or 16)", s->bits);
		goto failed;
	}
	s->width = a->frame_width;
	s->height = a->frame_height;
	s->bit_rate = a->video_bit_rate;
	s->gop = a->gop_size;
	s->fps = a->frame_rate > 0 ? a->frame_rate : 25;
	if (!(s->fmt->oformat->flags & AVFMT_NOFILE) && (r = avio_open(&s->fmt->pb, file, AVIO_FLAG_WRITE)) < 0) {
		fail(a->errorMsg, "cannot create '%s': %s", file, av_err2str(r));
		goto failed;
	}
	/* without a frame size, the first frame written gives it */
	if (s->width > 0 && s->height > 0 && open_encoder(s, s->width, s->height, a->errorMsg)) {
		avio_closep(&s->fmt->pb);
		goto failed;
	}
	a->handle = s;
	return 0;
failed:
	avformat_free_context(s->fmt);
	free_stream(s);
	return -1;
}

ENTRY(write_frame, write_args)
static int write_frame_impl(write_args *a)
{
	stream *s = get_stream(a->handle, 1, a->errorMsg);
	int r;
	if (!s) return -1;
	if (!a->data || a->dim1 <= 0 || a->dim2 <= 0 || a->dim3 != 3)
		return fail(a->errorMsg, "write_frame: the frame must be height x width x 3 (got %d x %d x %d)",
			a->dim1, a->dim2, a->dim3);
	if (!s->cc && open_encoder(s, a->dim2, a->dim1, a->errorMsg)) return -1;
	if (!s->pkt) return fail(a->errorMsg, "write_frame: the encoder could not be opened");
	if ((r = av_frame_make_writable(s->frame)) < 0) return fail(a->errorMsg, "out of memory: %s", av_err2str(r));
	/* frames of another size than the stream's are rescaled (bicubic) */
	s->sws = sws_getCachedContext(s->sws, a->dim2, a->dim1, rgb_format(s->bits), s->cc->width, s->cc->height,
		s->cc->pix_fmt, SWS_BICUBIC, NULL, NULL, NULL);
	if (!s->sws) return fail(a->errorMsg, "cannot convert RGB frames to %s", av_get_pix_fmt_name(s->cc->pix_fmt));
	const uint8_t *src[4] = { a->data };
	int lines[4] = { 3 * a->dim2 * s->bits / 8 };
	sws_scale(s->sws, src, lines, 0, a->dim1, s->frame->data, s->frame->linesize);
	/* pts in seconds, on the frame-rate grid; it never goes back */
	int64_t pts = llrint(a->pts * s->fps);
	if (pts < s->next_pts) pts = s->next_pts;
	s->frame->pts = pts;
	s->next_pts = pts + 1;
	a->pts = pts / (double)s->fps;
	return encode(s, s->frame, a->errorMsg);
}

int close_video(void *handle)
{
	stream *s = handle;
	int r = 0;
	if (!s || s->magic != MAGIC) return -1;
	if (s->writer) {
		if (s->pkt) {
			r = encode(s, NULL, NULL);
			int t = av_write_trailer(s->fmt);
			if (!r) r = t;
		}
		if (!(s->fmt->oformat->flags & AVFMT_NOFILE)) avio_closep(&s->fmt->pb);
		avformat_free_context(s->fmt);
	} else {
		avformat_close_input(&s->fmt);
	}
	free_stream(s);
	return r < 0 ? -1 : 0;
}

ENTRY(play_video, play_args)
static int play_video_impl(play_args *a)
{
	printf("TNGVideoPlayer: cannot play '%s': playback needs a display window and a renderer, which this "
		"library does not have; read the frames with vidopen/vidreadframe instead.\n", a->videoFileName);
	fflush(stdout);
	return -1;
}

/* Writes the names of the video4linux devices (/dev/videoN) into device_names (count strings of
   buf_size bytes) and sets count to the number written. */
int list_videoinput_devicenames(char **device_names, int *count, int buf_size)
{
	int idx[256], n = v4l_devices(idx, 256), k, m = 0;
	for (k = 0; k < n && m < *count; k++)
		if (device_names && device_names[m] && buf_size > 0) v4l_name(idx[k], device_names[m++], buf_size);
	*count = m;
	return 0;
}
