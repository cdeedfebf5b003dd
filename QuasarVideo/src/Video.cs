/*
 * Gives the Quasar runtime video decoding, encoding, playback and camera listing by filling native
 * argument structs and calling the TNGVideoPlayerAPI entry points. run has to execute on a thread
 * before anything else there, because it sets that thread's computation engine and evaluation
 * stack and chooses between the two struct layouts through use_pack1. vidopen and vidsave check
 * the file name, call the native open or save routine, and wrap the returned handle and metadata
 * in a VideoStream through create_stream. vidreadframe, vidwriteframe and vidseek then pass that
 * stream back as the handle. vidplay runs a blocking player that can route each frame through a
 * CUDA filter lambda. Failures go through error.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Computations.CPU;
using Quasar.Computations.CUDA;
using GASS.Types;
using GASS.CUDA;
using GASS.CUDA.Types;
using GASS.CUDA.OpenGL;
using System.IO;
using System.Runtime.InteropServices;

namespace Quasar.Video
{
    /// <summary>
    /// The library-level description joins the three documentation sections with newlines. Each
    /// public function below carries its own text through its own Description attribute.
    /// </summary>
    [System.ComponentModel.Category(Video.doc_category)]
	[System.ComponentModel.Description(doc_section_1 + "\n" + doc_section_2 + "\n" + doc_section_3)]
	public static class Video
	{
		/// <summary>
		/// Internal so the class attribute can refer to it. The function attributes below repeat
		/// the same "Video Processing" literal rather than using this constant, so a rename has to
		/// touch both.
		/// </summary>
		internal const string doc_category = "Video Processing";
        #region [DOCUMENTATION]

        const string doc_section_1 = @"Section: Overview
The video input/output library is a wrapper around 
FFMPEG encoding / decoding routines and provides a small number of functions
that make video processing really easy.
";
        /// <summary>
        /// The "cam:" prefix described in this text is the one CheckVideoFilename lets through
        /// without checking that a file exists or searching any directories.
        /// </summary>
        const string doc_section_2 = @"Section: Video camera inputs

Use the function <vidopen> to open a webcam video stream.
To connect to a webcam, it is necessary to specify a special camera connection string.
These connection strings start with ""cam:"".
On Windows platforms, the video camera is accessed using the DirectShow API. On 
Linux platforms, video4linux is normally used. The user specifies
which camera to use using the connection string of the following form:

: cam:video=[<camera_name>],video_size=[XXxYY],frame_rate=XX

For example:
: file_name = ""cam:video=Integrated Webcam""
: file_name = ""cam:video=QuickCam Orbit/Sphere MP,video_size=640x480,frame_rate=30""

Remark that it is also possible to specify the frame size and frame rate, through the camera
connection string. You can list the installed cameras using the FFMPEG tool:
: ffmpeg -f dshow -list_devices true -i list

On Linux platforms, we support two types of devices: VideoForLinux and DV1394. Again, the user 
specifies which camera to use with the filename:

: cam:[device_type][:standard]
where
device_type - 'v4l' for VideoForLinux, 'dv1394' for DV1394. By default 'v4l'
standard - 'pal', 'secam' or 'ntsc'. By default 'ntsc'
The driver name is constructed automatically from the device type:
: v4l : /dev/video<camIdx>
: dv1394: /dev/dv1394/<camIdx>
If you have different driver name, you can specify the driver name explicitly
instead of device type. Examples of valid camera connection strings:

: cam:/dev/v4l/video0:pal
: cam:/dev/ieee1394/1:ntsc
: cam:dv1394:secam
: cam:v4l:pal

";
		const string doc_section_3 = @"Section: Supported video codecs

This video library supports all video codecs of FFMPEG. You can obtain a list
through the command 
:ffmpeg -decoders
:ffmpeg -encoders

The supported video formats are listed below.
: V..... = Video
: A..... = Audio
: S..... = Subtitle
: .F.... = Frame-level multithreading
: ..S... = Slice-level multithreading
: ...X.. = Codec is experimental
: ....B. = Supports draw_horiz_band
: .....D = Supports direct rendering method 1
: V.S.BD mpeg1video MPEG-1 video
: V.S.BD mpeg2video MPEG-2 video
: V.S.BD mpegvideo MPEG-1 video (codec mpeg2video)
: V....D h261 H.261
: V...BD h263 H.263 / H.263-1996, H.263+ / H.263-1998 / H.263 version 2
: V....D rv10 RealVideo 1.0
: V....D rv20 RealVideo 2.0
: V....D mjpeg MJPEG (Motion JPEG)
: V....D mjpegb Apple MJPEG-B
: V....D sp5x Sunplus JPEG (SP5X)
: V....D jpegls JPEG-LS
: VF..BD mpeg4 MPEG-4 part 2
: V..... rawvideo raw video
: V...BD msmpeg4v1 MPEG-4 part 2 Microsoft variant version 1
: V...BD msmpeg4v2 MPEG-4 part 2 Microsoft variant version 2
: V...BD msmpeg4 MPEG-4 part 2 Microsoft variant version 3 (codec msmpeg4v3)
: V...BD wmv1 Windows Media Video 7
: V...BD wmv2 Windows Media Video 8
: V...BD h263p H.263 / H.263-1996, H.263+ / H.263-1998 / H.263 version 2
: V...BD h263i Intel H.263
: V...BD flv FLV / Sorenson Spark / Sorenson H.263 (Flash Video) (codec flv1)
: V....D svq1 Sorenson Vector Quantizer 1 / Sorenson Video 1 / SVQ1
: V...BD svq3 Sorenson Vector Quantizer 3 / Sorenson Video 3 / SVQ3
: V.S..D dvvideo DV (Digital Video)
: VF..BD huffyuv Huffyuv / HuffYUV
: V....D cyuv Creative YUV (CYUV)
: VFS..D h264 H.264 / AVC / MPEG-4 AVC / MPEG-4 part 10
: V..... indeo3 Intel Indeo 3
: VF..BD vp3 On2 VP3
: VF..BD theora Theora
: V....D asv1 ASUS V1
: V....D asv2 ASUS V2
: V.S..D ffv1 FFmpeg video codec #1
: V....D 4xm 4X Movie
: V....D vcr1 ATI VCR1
: V....D cljr Cirrus Logic AccuPak
: VF...D mdec Sony PlayStation MDEC (Motion DECoder)
: V....D roqvideo id RoQ video (codec roq)
: V....D interplayvideo Interplay MVE video
: V....D xan_wc3 Wing Commander III / Xan
: V....D xan_wc4 Wing Commander IV / Xxan
: V....D rpza QuickTime video (RPZA)
: V....D cinepak Cinepak
: V....D vqavideo Westwood Studios VQA (Vector Quantized Animation) video (codec ws_vqa)
: V....D msrle Microsoft RLE
: V....D msvideo1 Microsoft Video 1
: V....D idcinvideo id Quake II CIN video (codec idcin)
: V....D 8bps QuickTime 8BPS video
: V....D smc QuickTime Graphics (SMC)
: V....D flic Autodesk Animator Flic video
: V....D truemotion1 Duck TrueMotion 1.0
: V....D vmdvideo Sierra VMD video
: V....D mszh LCL (LossLess Codec Library) MSZH
: V....D zlib LCL (LossLess Codec Library) ZLIB
: V....D qtrle QuickTime Animation (RLE) video
: V....D snow Snow
: V....D camtasia TechSmith Screen Capture Codec (codec tscc)
: V....D ultimotion IBM UltiMotion (codec ulti)
: V....D qdraw Apple QuickDraw
: V....D xl Miro VideoXL (codec vixl)
: V....D qpeg Q-team QPEG
: V....D png PNG (Portable Network Graphics) image
: V....D ppm PPM (Portable PixelMap) image
: V....D pbm PBM (Portable BitMap) image
: V....D pgm PGM (Portable GrayMap) image
: V....D pgmyuv PGMYUV (Portable GrayMap YUV) image
: V....D pam PAM (Portable AnyMap) image
: VF..BD ffvhuff Huffyuv FFmpeg variant
: VF...D rv30 RealVideo 3.0
: VF...D rv40 RealVideo 4.0
: V....D vc1 SMPTE VC-1
: V....D wmv3 Windows Media Video 9
: V....D loco LOCO
: V....D wnv1 Winnov WNV1
: V....D aasc Autodesk RLE
: V....D indeo2 Intel Indeo 2
: VF...D fraps Fraps
: V....D truemotion2 Duck TrueMotion 2.0
: V....D bmp BMP (Windows and OS/2 bitmap)
: V....D camstudio CamStudio (codec cscd)
: V....D mmvideo American Laser Games MM Video
: V....D zmbv Zip Motion Blocks Video
: V....D avs AVS (Audio Video Standard) video
: V....D smackvid Smacker video (codec smackvideo)
: V....D nuv NuppelVideo/RTJPEG
: V....D kmvc Karl Morton's video codec
: V....D flashsv Flash Screen Video v1
: V....D cavs Chinese AVS (Audio Video Standard) (AVS1-P2, JiZhun profile)
: V..X.. j2k JPEG 2000 (codec jpeg2000)
: VF...D libopenjpeg OpenJPEG JPEG 2000 (codec jpeg2000)
: V....D vmnc VMware Screen Codec / VMware Video
: V....D vp5 On2 VP5
: V....D vp6 On2 VP6
: V....D vp6f On2 VP6 (Flash version)
: V....D targa Truevision Targa image
: V....D dsicinvideo Delphine Software International CIN video
: V....D tiertexseqvideo Tiertex Limited SEQ video
: V....D tiff TIFF image
: V....D gif GIF (Graphics Interchange Format)
: V....D dxa Feeble Files/ScummVM DXA
: VF...D dnxhd VC3/DNxHD
: V....D thp Nintendo Gamecube THP video
: V....D sgi SGI image
: V....D c93 Interplay C93
: V....D bethsoftvid Bethesda VID video
: V....D ptx V.Flash PTX image
: V....D txd Renderware TXD (TeXture Dictionary) image
: V....D vp6a On2 VP6 (Flash version, with alpha channel)
: V..... amv AMV Video
: V..... vb Beam Software VB
: V....D pcx PC Paintbrush PCX image
: V....D sunrast Sun Rasterfile image
: V..... indeo4 Intel Indeo Video Interactive 4
: V..... indeo5 Intel Indeo Video Interactive 5
: VF...D mimic Mimic
: V....D rl2 RL2 video
: V....D escape124 Escape 124
: V..... dirac BBC Dirac VC-2
: V..... libschroedinger libschroedinger Dirac 2.2 (codec dirac)
: V....D bfi Brute Force & Ignorance
: V....D eacmv Electronic Arts CMV video (codec cmv)
: V....D motionpixels Motion Pixels video
: V..... eatgv Electronic Arts TGV video (codec tgv)
: V....D eatgq Electronic Arts TGQ video (codec tgq)
: V....D eatqi Electronic Arts TQI Video (codec tqi)
: V....D aura Auravision AURA
: V....D aura2 Auravision Aura 2
: V....D v210x Uncompressed 4:2:2 10-bit
: V....D tmv 8088flex TMV
: V....D v210 Uncompressed 4:2:2 10-bit
: V....D dpx DPX image
: V....D eamad Electronic Arts Madcow Video (codec mad)
: V....D frwu Forward Uncompressed
: V....D flashsv2 Flash Screen Video v2
: V....D cdgraphics CD Graphics video
: V....D r210 Uncompressed RGB 10-bit
: V....D anm Deluxe Paint Animation
: V..... binkvideo Bink video
: V....D iff_ilbm IFF ILBM
: V....D iff_byterun1 IFF ByteRun1
: V..... kgv1 Kega Game Video
: V..... yop Psygnosis YOP Video
: VFS..D vp8 On2 VP8
: V..... libvpx libvpx VP8 (codec vp8)
: V....D pictor Pictor/PC Paint
: V....D ansi ASCII/ANSI art
: V....D r10k AJA Kona 10-bit RGB Codec
: V....D mxpeg Mobotix MxPEG video
: VF...D lagarith Lagarith lossless
: V.S..D prores ProRes
: V.S..D prores_lgpl Apple ProRes (iCodec Pro) (codec prores)
: V....D jv Bitmap Brothers JV video
: V....D dfa Chronomaster DFA
: V....D wmv3image Windows Media Video 9 Image
: V....D vc1image Windows Media Video 9 Image v2
: VF...D utvideo Ut Video
: V..... libutvideo Ut Video (codec utvideo)
: V....D bmv_video Discworld II BMV video
: V....D vble VBLE Lossless Codec
: V....D dxtory Dxtory
: V....D v410 Uncompressed 4:4:4 10-bit
: V....D xwd XWD (X Window Dump) image
: V....D cdxl Commodore CDXL video
: V....D xbm XBM (X BitMap) image
: V....D zerocodec ZeroCodec Lossless Video
: V....D mss1 MS Screen 1
: V....D msa1 MS ATC Screen
: V....D tscc2 TechSmith Screen Codec 2
: V....D mts2 MS Expression Encoder Screen
: V....D cllc Canopus Lossless Codec
: V....D mss2 MS Windows Media Video V9 Screen
: V....D y41p Uncompressed YUV 4:1:1 12-bit
: V....D escape130 Escape 130
: VF...D exr OpenEXR image
: V....D avrp Avid 1:1 10-bit RGB Packer
: V....D avui AVID Meridien
: V....D ayuv Uncompressed packed MS 4:4:4:4
: V....D v308 Uncompressed packed 4:4:4
: V....D v408 Uncompressed packed QT 4:4:4:4
: V....D yuv4 Uncompressed packed 4:2:0
: V....D sanm LucasArts SMUSH video
: V....D paf_video Amazing Studio Packed Animation File Video
: V....D avrn Avid AVI Codec
: V....D cpia CPiA video format
";

        /// <summary>
        /// Shared by all three vidplay overloads through their Description attributes.
        /// </summary>
        private const string doc_vidplay = @"Function: vidplay

Opens and plays the specified video file using TNGVideoPlayer. The function
also allows for real-time video filtering through the ""filter"" argument.

: function [] = vidplay(filename : string)
: function [] = vidplay(filename : string, filter : [?? -> ()])

Parameters:
filename - the filename of the video to play. Note that webcams can also
    be specified as filename (see <Video Processing>).
filter - a real-time filtering function to apply to the video data.

: function [] = filter(x)

Parameters:
x.frame - a matrix (""cube"") of dimensions [x.frame_height x x.frame_width x 3]
          containing RGB color values for the frame that needs to be processed.
x.frame_width - the width of the frame
x.frame_height - the height of the frame
x.spat_ups_factor - TNGVideoPlayer's spatial upsampling factor
x.temp_ups_factor - TNGVideoPlayer's temporal upsampling factor
x.mb_size_x - the width of the macroblocks (for MPEG type codecs)
x.mb_size_y - the height of the macroblocks (for MPEG type codes)
x.av_sync_source - the audio/video synchronization source
: 0 (AV_SYNC_AUDIO_MASTER) - synchronizes to the audio signal
: 1 (AV_SYNC_VIDEO_MASTER) - synchronizes to the video signal
: 2 (AV_SYNC_EXTERNAL_CLOCK) - synchronizes to the external clock
x.pts - the presentation timestamp of the frame (in seconds)
x.temp_subframe_pos - when upsampling temporally, gives the index 
    (from 0..x.temp_ups_factor-1) of the current sub-frame
x.video_clock - the video clock (in seconds)
x.master_clock - the master clock (in seconds)

Notes:
o The function vidplay is *blocking*. This means that no other
actions can be performed rather then processing the video. Also
only one video can be processed at the time. If this is not 
desired, have a look at the functions <vidopen>, <vidreadframe>.

o Below is a simple video filter to illustrate the real-time
video processing capabilities of this library.

Example:

: function [] = filter(x)
:     function [] = __kernel__ kernel (y : cube, pos : ivec2)
:         x = y[pos[0],pos[1],0..2]
: 
:         if pos[0] > 100 && pos[0] < size(y,0)-100 && _
:            pos[1] > 100 && pos[1] < size(y,1)-100
: 
:             %switch R and B
:             tmp = x[0]
:             x[2] = tmp
:             x[0] = x[2]
:             y[pos[0],pos[1],0..2] = x
:         endif
:     end
:     im = x.frame
:     parallel_do(size(im,0..1),im,kernel)
: end
: 
: file_name = ""cam:video=Integrated Webcam""
: vidplay(file_name, filter)
";
        private const string doc_vidopen = @"Function: vidopen
Opens the specified video file for reading (and decoding)

: function [stream: qvideostream] = vidopen(file_name : string)

Parameters:
file_name - the filename of the video to play. Note that webcams can also
    be specified as filename (see <Video Processing>).
stream - the input video stream
stream.rgb_data - contains RGB color data of the last decoded frame (the type is 'cube[uint8]')
stream.pts - the presentation timestamp of the last decoded frame, in seconds.
stream.cam_input - indicates whether the stream corresponds to a camera input stream
stream.frame_width - the frame width of the video
stream.frame_height - the frame height of the video
stream.frame_bytes - the number of (uncompressed) bytes needed to store one frame 
          (for buffering purposes)
stream.duration_sec - the duration of the video stream (in seconds)
stream.avg_frame_rate - the average frame rate
stream.video_bit_rate - the bit rate of the video stream (in bits/second)
stream.pixel_aspect_ratio - the aspect ratio of an individual pixel
stream.codec - the name of the codec (see <Video Processing>)

Notes:
o The function vidopen allows multiple video streams to be opened and processed
  simultaneously.
";
        /// <summary>
        /// The keys listed here are the ones vidsave reads from the settings object. vidsave also
        /// accepts optional gop_size and bits_per_color keys, which this text does not list.
        /// </summary>
        private const string doc_vidsave = @"Function: vidsave
Opens the specified video file for writing (by encoding)

: function [stream: qvideostream] = vidsave(file_name : string, codec_settings)

Parameters:
file_name - the filename of the video to write to. 
codec_settings - an untyped object (<object>) containing encoder settings
codec_settings.video_bit_rate - the bit rate of the video stream (in bits/second)
codec_settings.encoder - the name of the codec (see <Video Processing>)
    Specify an empty string """" to automatically detect the codec from the file
    extension.
codec_settings.frame_width - the frame width of the video
codec_settings.frame_height - the frame height of the video
codec_settings.avg_frame_rate - the average frame rate of the video (e.g. 25)
codec_settings.gop_size - the size of one video group of pictures (GOP) - contains
    the maximal periodicity of I frames.
stream - the output video stream
stream.frame_width - the frame width of the video
stream.frame_height - the frame height of the video
stream.frame_bytes - the number of (uncompressed) bytes needed to store one frame 
          (for buffering purposes)
stream.duration_sec - the duration of the video stream (in seconds)
stream.avg_frame_rate - the average frame rate
stream.video_bit_rate - the bit rate of the video stream (in bits/second)
stream.pixel_aspect_ratio - the aspect ratio of an individual pixel
stream.codec - the name of the selected codec (see <Video Processing>)

Notes:
o The function vidsave allows multiple video streams to be saved
  simultaneously.
o When codec_settings.frame_width and codec_settings.frame_height do not match
  the input data, automatic frame rescaling will be performed, using bicubic
  interpolation.
";
        /// <summary>
        /// The False result described here corresponds to a native error message that starts with
        /// "read_and_decode failed". Any other native failure goes through error instead.
        /// </summary>
        private const string doc_vidreadframe = @"Function: vidreadframe
Reads and decodes one frame of the video sequence

: function success = vidreadframe(stream : qvideostream)

Parameters:
stream - a video stream, opened with <vidopen>

Returns:
True when successful, otherwise False (for example when at the end of the video sequence.";
        private const string doc_vidwriteframe = @"Function: vidwriteframe
Encodes and writes one frame to an output video stream

: function [] = vidwriteframe(stream : qvideostream, pts : scalar, RGB_data : cube[uint8])

Parameters:
stream - a video stream, opened with <vidsave>
pts - the presentation timestamp of the frame, in seconds.
RGB_data - the RGB color data for the frame (type cube[uint8])
";
        private const string doc_vidseek = @"Function: vidseek
Jumps to the specified position within the video sequence

: function [] = vidseek(stream : qvideostream, pts : scalar)

Parameters:
stream - a video stream, opened with <vidsave>
pts - the presentation timestamp of the new position
";
        private const string doc_vidcamlist = @"Function: vidcamlist
Returns a list of all the camera devices (e.g. webcams) in the system

: function [list : vec[string]] = vidcamlist()

Returns:
list: a vector of string values, where each string value is a camera device name
";
        #endregion

		#region [members]
        /// <summary>
        /// Each thread has its own engine reference, and only run sets it for the calling thread.
        /// On a thread where run has not executed, every use of ce meets null.
        /// </summary>
        [ThreadStatic]
        static IComputationEngine ce;
        /// <summary>
        /// Like ce, this is per thread. When it is null, error throws an ApplicationException
        /// instead of pushing onto the stack.
        /// </summary>
        [ThreadStatic]
        static IEvaluationStack es;

        /// <summary>
        /// Not thread-static, so the value written by the latest run call is seen by all threads.
        /// When true, every native call below uses the _Pack1 struct and the matching *_pack1 entry
        /// point. Otherwise it uses the default struct and entry point.
        /// </summary>
        internal static bool use_pack1;
		/// <summary>
		/// Passed to BeginLibCall in vidreadframe so the engine's trace can attribute the call to
		/// this library.
		/// </summary>
		const string ModuleName = "Quasar.Video.dll";
		#endregion

		#region [Quasar interface]
		/// <summary>
		/// Stores the engine and stack for the calling thread and recomputes the layout choice on
		/// every call.
		/// </summary>
		public static void run(IComputationEngine ce, IEvaluationStack es)
		{
			Video.ce = ce; Video.es = es;
            // A processor name containing "ARM" gives false and so selects the default layouts.
            // Any other name selects the Pack1 layouts.
            use_pack1 = !CpuMgr.ProcessorName.Contains("ARM");
        }

        public static void main(QValue args)
        {
        }

        public static void cleanup()
        {
        }
        #endregion
		
		#region [function implementations]
        [System.ComponentModel.Description(doc_vidplay)]
        [System.ComponentModel.Category("Video Processing")]
        public static void vidplay(params QValue[] args)
        {
            // The variadic form only dispatches on the argument count: one argument means no
            // filter, two mean file name plus filter.
            switch(args.Length)
            {
                // QObject.Null is the value the two-argument overload accepts as "no filter", so
                // the player runs without a frame callback.
                case 1:
                    vidplay(args[0], QObject.Null);
                    break;
                case 2:
                    vidplay(args[0], args[1]);
                    break;
                // Zero or three-plus arguments are reported through error rather than thrown
                // directly.
                default:
                    error("(vidplay) Invalid arguments for function call.");
                    break;
            }

        }
        
        [System.ComponentModel.Description(doc_vidplay)]
        [System.ComponentModel.Category("Video Processing")]
        public static void vidplay(QValue fileName)
        {
            vidplay(fileName, QObject.Null);
        }

        /// <summary>
        /// Fills both native argument layouts, optionally attaches a per-frame CUDA filter built
        /// from the lambda, and then blocks in the native player until it returns. A non-zero
        /// result is turned into a Quasar error, and frameData is released on every exit path.
        /// </summary>
        [System.ComponentModel.Description(doc_vidplay)]
        [System.ComponentModel.Category("Video Processing")]
        public static void vidplay(QValue fileName, QValue callbackFunction)
		{
            QObject frameData;
            // write is false, so the file must exist or be found by the directory search, unless
            // the name starts with "cam:".
            string fname = CheckVideoFilename("vidplay", fileName, false);
            // Only two forms pass: an untyped object whose value is null, which is how
            // QObject.Null arrives from the overloads, or a lambda expression. Anything else is
            // reported as an error.
            if (callbackFunction.type != QValue.Types.QVT_UNTYPEDOBJECT || callbackFunction.value != null)
            {
                if (callbackFunction.type != QValue.Types.QVT_LAMBDAEXPRESSION)
                {
                    error("(vidplay) Second argument should be a lambda expression!");
                }
            }
            // Both struct layouts are filled in full because use_pack1 is only checked when the
            // player is called. Note that the filter delegate below is stored in both args and
            // args_p1.
            TNG_PlayVideoArgs args = new TNG_PlayVideoArgs();
            // The struct records its own marshaled size. The Pack1 copy below records the size of
            // its own layout in the same way.
            args.size = Marshal.SizeOf(typeof(TNG_PlayVideoArgs));
            args.windowTitle = "Quasar Video";
            args.windowWidth = 800;
            args.windowHeight = 600;
            args.centerVideo = false;
            args.showVersionInfo = false;
            args.showFullscreen = false;
            args.cycle = true;
            args.playbackSpeed = 1.00;
            args.videoFileName = fname;
            // Without a lambda the delegate stays null in both structs, so the native player gets
            // no filter.
            args.frameFilter = null;
            args.recFilterThresh = 1f;
            TNG_PlayVideoArgs_Pack1 args_p1 = new TNG_PlayVideoArgs_Pack1();
            args_p1.size = Marshal.SizeOf(typeof(TNG_PlayVideoArgs_Pack1));
            args_p1.windowTitle = "Quasar Video";
            args_p1.windowWidth = 800;
            args_p1.windowHeight = 600;
            args_p1.centerVideo = false;
            args_p1.showVersionInfo = false;
            args_p1.showFullscreen = false;
            args_p1.cycle = true;
            args_p1.playbackSpeed = 1.00;
            args_p1.videoFileName = fname;
            args_p1.frameFilter = null;
            args_p1.recFilterThresh = 1f;
            // One object is created per vidplay call and reused for every frame. The callback
            // overwrites its fields each time, and the "frame" entry changes only when the buffer
            // is reallocated.
            frameData = new QObject();

            if (callbackFunction.type == QValue.Types.QVT_LAMBDAEXPRESSION)
            {
                QLambdaExpression qLe = (QLambdaExpression)callbackFunction.value;
                // The filter is invoked with exactly one argument, the frameData object, so a
                // lambda taking any other number of inputs is rejected before playback starts.
                if (qLe.TypeInfo.inArgTypes.Length != 1)
                {
                    error("(vidplay) Lambda expression should have only one input argument!");
                }
                // The filter path moves frames through CUDA–OpenGL interop into a CuMatrix's
                // device memory, and that only works with the CUDA engine.
                if (!(ce is CuEngine))
                {
                    error("(vidplay) Real-time filtering is currently only supported for the CUDA computation engine!");
                }

                // The frame buffer is allocated as float and filled with 4 floats per pixel from
                // the texture, so the engine's float type must match.
                if (ce.FltType != typeof(float))
                {
                    error("(vidplay) Video real-time processing is only supported for single precision floating point data (for performance reasons)!");
                }

                // Captured by the lambda, so it persists across frames. It stays null until the
                // first frame arrives.
                CuMatrix frameBuffer = null;
                // The native player calls this delegate once per frame with a pointer to the frame
                // argument struct. Returning false reports a failed filter step to the player.
                args.frameFilter = new TNG_FrameFilter_Callback(
                    (pframeArgs) =>
                    {
                        #region [process arguments]
                        int gl_tex_id;
                        int gl_tex_tgt;
                        int frame_width;
                        int frame_height;
                        // The pointer is read with the same layout the player was called with.
                        // Both branches fill the same frameData keys and the same four locals.
                        if (use_pack1)
                        {
                            TNG_FrameFilterArgs_Pack1 frameArgs = (TNG_FrameFilterArgs_Pack1)Marshal.PtrToStructure(pframeArgs, typeof(TNG_FrameFilterArgs_Pack1));
                            frameData["frame_width"] = new QValue(frameArgs.frame_width);
                            frameData["frame_height"] = new QValue(frameArgs.frame_height);
                            frameData["spat_ups_factor"] = new QValue(frameArgs.spat_ups_factor);
                            frameData["temp_ups_factor"] = new QValue(frameArgs.temp_ups_factor);
                            frameData["mb_size_x"] = new QValue(frameArgs.mb_size_x);
                            frameData["mb_size_y"] = new QValue(frameArgs.mb_size_y);
                            frameData["av_sync_source"] = new QValue(frameArgs.av_sync_source);
                            frameData["pts"] = new QValue(frameArgs.pts);
                            frameData["temp_subframe_pos"] = new QValue(frameArgs.temp_subframe_pos);
                            frameData["video_clock"] = new QValue(frameArgs.video_clock);
                            frameData["master_clock"] = new QValue(frameArgs.master_clock);
                            // The texture id and target identify the OpenGL texture that is
                            // registered with CUDA below for this frame only.
                            gl_tex_id = frameArgs.gl_tex_id;
                            gl_tex_tgt = frameArgs.gl_tex_tgt;
                            frame_width = frameArgs.frame_width;
                            frame_height = frameArgs.frame_height;
                        }
                        else
                        {
                            TNG_FrameFilterArgs frameArgs = (TNG_FrameFilterArgs)Marshal.PtrToStructure(pframeArgs, typeof(TNG_FrameFilterArgs));
                            frameData["frame_width"] = new QValue(frameArgs.frame_width);
                            frameData["frame_height"] = new QValue(frameArgs.frame_height);
                            frameData["spat_ups_factor"] = new QValue(frameArgs.spat_ups_factor);
                            frameData["temp_ups_factor"] = new QValue(frameArgs.temp_ups_factor);
                            frameData["mb_size_x"] = new QValue(frameArgs.mb_size_x);
                            frameData["mb_size_y"] = new QValue(frameArgs.mb_size_y);
                            frameData["av_sync_source"] = new QValue(frameArgs.av_sync_source);
                            frameData["pts"] = new QValue(frameArgs.pts);
                            frameData["temp_subframe_pos"] = new QValue(frameArgs.temp_subframe_pos);
                            frameData["video_clock"] = new QValue(frameArgs.video_clock);
                            frameData["master_clock"] = new QValue(frameArgs.master_clock);
                            gl_tex_id = frameArgs.gl_tex_id;
                            gl_tex_tgt = frameArgs.gl_tex_tgt;
                            frame_width = frameArgs.frame_width;
                            frame_height = frameArgs.frame_height;
                        }
                        #endregion
                        #region [get frame]
                        // Registration is done anew for every frame. The finally block below
                        // unmaps and unregisters it, so no registration outlives a single
                        // callback.
                        CUGraphicsResource cuResource = new CUGraphicsResource();
                        CheckError(CUOpenGLDriver.cuGraphicsGLRegisterImage(ref cuResource, (uint)gl_tex_id, (uint)gl_tex_tgt, CUGraphicsRegisterFlags.None), "cuGraphicsGLRegisterImage");
                        CUstream stream = new CUstream();
                        // Maps one resource on a freshly constructed CUstream. The unmap in the
                        // finally block uses the same count, resource and stream.
                        CheckError(CUDADriver.cuGraphicsMapResources(1, ref cuResource, stream), "cuGraphicsMapResources");
                        CUarray tex = new CUarray();

                        // Array index 0 and mip level 0 are requested, so only the base image of
                        // the texture is read and written.
                        CheckError(CUDADriver.cuGraphicsSubResourceGetMappedArray(ref tex, cuResource, 0, 0), "cuGraphicsSubResourceGetMappedArray");
                        // The buffer is reallocated only when the frame size changes. For example,
                        // a first 1280x720 frame allocates a 720x1280x4 float matrix, and later
                        // frames of the same size reuse it.
                        if (frameBuffer == null || frameBuffer.dim1 != frame_height || frameBuffer.dim2 != frame_width)
                        {
                            frameBuffer = (CuMatrix)ce.MatrixFactory.Alloc(AllocationFlags.None, typeof(float), new int[] { frame_height, frame_width, 4 });
                            // The "frame" key is replaced only here, so the filter sees a new
                            // matrix object only after a size change.
                            frameData["frame"] = new QValue(QValue.Types.QVT_MATRIX, frameBuffer);
                            frameBuffer.Release();
                        }
                        CUDAMemCpy2D cpy = new CUDAMemCpy2D();
                        cpy.srcArray = tex;
                        cpy.srcMemoryType = CUMemoryType.Array;
                        cpy.srcXInBytes = 0;
                        cpy.srcY = 0;
                        // Row length in bytes. For a 1280-pixel-wide frame this is 1280*4*4 =
                        // 20480 bytes.
                        cpy.WidthInBytes = (SizeT)(frame_width * 4 * sizeof(float)); // 4 channels per pixel
                        cpy.Height = (SizeT)frame_height;
                        cpy.dstDevice = frameBuffer.deviceptr;
                        cpy.dstMemoryType = CUMemoryType.Device;
                        cpy.dstXInBytes = 0;
                        cpy.dstY = 0;
                        // The destination pitch equals the row length, so the rows land back to
                        // back in the matrix with no padding.
                        cpy.dstPitch = cpy.WidthInBytes;
                        CuMgr.cuda.Copy2DUnaligned(cpy);
                        #endregion
                        #region [invoke frame filter lambda expression]
                        try
                        {
                            // A reference is added on each frame before frameData is wrapped in a
                            // QValue and handed to the lambda.
                            frameData.Addref();
                            qLe.Invoke(new QValue(QValue.Types.QVT_UNTYPEDOBJECT, frameData));
                            // The same copy descriptor is reused in the reverse direction, from
                            // the device buffer back into the mapped texture array. Whatever the
                            // filter wrote into x.frame therefore ends up in the texture the
                            // player supplied.
                            cpy.dstArray = tex;
                            cpy.dstMemoryType = CUMemoryType.Array;
                            cpy.dstXInBytes = 0;
                            cpy.dstY = 0;
                            cpy.WidthInBytes = (SizeT)(frame_width * 4 * sizeof(float)); // 4 channels per pixel
                            cpy.Height = (SizeT)frame_height;
                            cpy.srcDevice = frameBuffer.deviceptr;
                            cpy.srcMemoryType = CUMemoryType.Device;
                            cpy.srcXInBytes = 0;
                            cpy.srcY = 0;
                            // The source pitch matches the packed layout of the first copy, so the
                            // rows are read back exactly as they were written.
                            cpy.srcPitch = (SizeT)(frame_width * 4 * sizeof(float)); // 4 channels per pixel
                            CuMgr.cuda.Copy2DUnaligned(cpy);
                        }
                        catch(Exception e)
                        {
                            // Any exception from the filter or the copy back is printed and the
                            // callback returns false, so it never propagates into the native
                            // player.
                            System.Console.WriteLine(e.Message);
                            return false;
                        }
                        finally
                        {
                            // Runs on success and on failure alike, undoing the map and then the
                            // registration in reverse order of setup. A CUDA failure here is
                            // reported through CheckError.
                            CheckError(CUDADriver.cuGraphicsUnmapResources(1, ref cuResource, stream), "cuGraphicsUnmapResources");
                            CheckError(CUDADriver.cuGraphicsUnregisterResource(cuResource), "cuGraphicsUnregisterResource");
                        }
                        #endregion
                        return true;
                    }
                    );
                args_p1.frameFilter = args.frameFilter;
            }
            try
            {
                int res;
                // The player gets the struct whose layout matches use_pack1. Both structs carry
                // the same settings and the same filter delegate.
                if (use_pack1)
                {
                    res = TNGVideoPlayerAPI.play_video_pack1(ref args_p1);
                }
                else
                {
                    res = TNGVideoPlayerAPI.play_video(ref args);
                }
                if (res != 0)
                {
                    error("(vidplay) Video player returned an error code. Check stdout to see the exact details.");
                }

            }
            finally
            {
                // Runs even when the player call or error throws, balancing the frameData object
                // created for this call.
                if (frameData != null)
                {
                    frameData.Release();
                }
            }
		}

        /// <summary>
        /// Returns the path to open. For reading, a missing file is looked up through
        /// RuntimeSystem.LocateFile, which can rewrite the path. Camera strings and output paths
        /// are returned unchanged.
        /// </summary>
        private static string CheckVideoFilename(string src, QValue fileName, bool write)
        {
            // Stays at its default value unless LocateFile runs and sets it.
            RuntimeSystem.LocateFileDirs dirs = default(RuntimeSystem.LocateFileDirs);
            if (fileName.type != QValue.Types.QVT_STRING)
            {
                error(string.Format("({0}) First argument 'filename' should be a string!", src));
            }
            string file = (string)fileName.value;
            // The search runs only for a non-camera name, in read mode, when the file does not
            // exist as given.
            if (!file.StartsWith("cam:")
                && !write
                && !File.Exists(file))
            {
                // if we can't find it right away, lets look around in the quasar-specific system and test directories.
                // the latter will contain test files needed by the unit-tests.
                List<string> dirList = new List<string>();
                // LocateFile can replace file with the path where it was found and fills dirList
                // with the directories it tried, which the error message below lists.
                if (!RuntimeSystem.LocateFile(ref file, ref dirList, RuntimeSystem.LocateFileDirs.All, out dirs))
                {
                    // A rooted path gets the short "does not exist" message. A relative name such
                    // as "clip.mp4" gets a message listing every searched directory, one per line.
                    if (Path.IsPathRooted(file))
                    {
                        throw new ApplicationException(string.Format("File '{0}' does not exist!", file));
                    }
                    throw new ApplicationException(string.Format("({0}) Could not find video file '{1}', despite my efforts by looking in the following dirs:\n{2}!", src, Path.GetFileName(file), string.Join("\n", dirList)));
                }
                // Finding the file in the system directories is silent; a match
                // anywhere else is announced on the console.
                switch (dirs) 
                {
                    case RuntimeSystem.LocateFileDirs.QuasarSystemDir:
                        break;
                    default:
                        Console.WriteLine("Got ya! Just found '{0}' in directory '{1}'.", Path.GetFileName(file), Path.GetDirectoryName(file));
                        break;
                }
            }
            // Either the name as given or the path LocateFile found.
            return file;
        }

        /// <summary>
        /// Opens a stream for decoding, allocates the engine-side RGB buffers sized to its frames,
        /// and wraps both in a VideoStream.
        /// </summary>
        [System.ComponentModel.Description(doc_vidopen)]
        [QObject.MemberVisible]
        [System.ComponentModel.Category("Video Processing")]
		public static VideoStream vidopen(QValue fileName)
		{
			TNG_OpenVideoArgs args = new TNG_OpenVideoArgs();
            args.size = Marshal.SizeOf(typeof(TNG_OpenVideoArgs));
            args.videoFileName = CheckVideoFilename("vidopen", fileName, false);
            args.codec_name = string.Empty;
            args.errorMsg = string.Empty;

            // The Pack1 struct is seeded from args so either layout starts with the same file
            // name, codec name and message.
            TNG_OpenVideoArgs_Pack1 args_p1 = new TNG_OpenVideoArgs_Pack1();
            args_p1.size = Marshal.SizeOf(typeof(TNG_OpenVideoArgs_Pack1));
            args_p1.videoFileName = args.videoFileName;
            args_p1.codec_name = args.codec_name;
            args_p1.errorMsg = args.errorMsg;
            int res;
            // After the Pack1 call, its outputs are copied field by field into args, so everything
            // after this branch works from the default layout alone.
            if (use_pack1)
            {
                res = TNGVideoPlayerAPI.open_video_pack1(ref args_p1);
                args.frame_bytes = args_p1.frame_bytes;
                args.bits_per_color = args_p1.bits_per_color;
                args.frame_count = args_p1.frame_count;
                args.frame_width = args_p1.frame_width;
                args.frame_height = args_p1.frame_height;
                args.codec_name = args_p1.codec_name;
                args.errorMsg = args_p1.errorMsg;
                // The Pack1 layout reports cam_input as bool while the default layout holds an
                // int. true becomes 1 and false becomes 0.
                args.cam_input = args_p1.cam_input ? 1 : 0;
                args.duration_sec = args_p1.duration_sec;
                args.avg_frame_rate = args_p1.avg_frame_rate;
                args.handle = args_p1.handle;
                args.pixel_aspect_ratio = args_p1.pixel_aspect_ratio;
                args.bit_rate = args_p1.bit_rate;
                args.video_bit_rate = args_p1.video_bit_rate;
            }
            else
            {
                res = TNGVideoPlayerAPI.open_video(ref args);
            }

            if (res != 0)
            {
                // Reported with the native side's error message appended.
                error("(vidopen) ", args.errorMsg);
            }
            System.Type mtype;
            // Chooses the element type of the RGB buffers from the decoded bit depth. 0 is treated
            // like 8. This mapping must stay in step with GetMatrixElemTypeId, or vidreadframe
            // will reject the buffers allocated here.
            switch (args.bits_per_color)
            {
                case 8:
                case 0:
                    mtype = typeof(byte);
                    break;
                case 16:
                    mtype = typeof(ushort);
                    break;
                case 32:
                    mtype = typeof(uint);
                    break;
                default:
                    // Any depth other than 0, 8, 16 or 32 (for example 10) throws instead of
                    // calling error.
                    throw new NotSupportedException(string.Format("Unsupported bit depth: {0}", args.bits_per_color));
            }

            int numBufs = 1;
            object numRgbBuffers;
            // The engine may report how many RGB buffers to use. If it does not answer the query,
            // a single buffer is allocated.
            if (ce.QueryProperty(EngineProperties.NumRgbBuffers, 0, out numRgbBuffers))
            {
                numBufs = (int)numRgbBuffers;
            }
            Matrix[] rgb_data = new Matrix[numBufs];
            for (int i = 0; i < numBufs; ++i)
            {
                // Each buffer is height x width x 3 of the chosen element type. For example, an
                // 8-bit 1920x1080 stream gives 1080x1920x3 bytes, which is 6,220,800 bytes per
                // buffer.
                rgb_data[i] = ce.MatrixFactory.Alloc(AllocationFlags.None, mtype, args.frame_height, args.frame_width, 3);
            }
			return create_stream(ref args, rgb_data); 
        }

        /// <summary>
        /// Builds the VideoStream from the filled open arguments. The args struct itself is also
        /// passed to the constructor, and vidreadframe later checks the buffer dimensions against
        /// st.args.
        /// </summary>
        private static VideoStream create_stream(ref TNG_OpenVideoArgs args, Matrix[] rgb_data)
        {
            VideoStream obj = new VideoStream(args);
            obj.SetRgbBuffers(rgb_data);
            // Any non-zero cam_input becomes true.
            obj.cam_input = Convert.ToBoolean(args.cam_input);
            obj.frame_width = args.frame_width;
            obj.frame_height = args.frame_height;
            obj.frame_bytes = args.frame_bytes;
            obj.num_frames = args.frame_count;
            obj.bit_rate = args.bit_rate;
            obj.duration_sec = args.duration_sec;
            obj.avg_frame_rate = args.avg_frame_rate;
            obj.avg_video_bit_rate = args.video_bit_rate;
            obj.pixel_aspect_ratio = args.pixel_aspect_ratio;
            obj.codec = args.codec_name;
            obj.bits_per_color = args.bits_per_color;
            return obj;
        }
        
        [System.ComponentModel.Description(doc_vidsave)]
        [QObject.MemberVisible]
        [System.ComponentModel.Category("Video Processing")]
        public static VideoStream vidsave(QValue[] args)
        {
            // One argument means no codec settings (QObject.Null is passed). Other counts throw
            // ArgumentException instead of going through error.
            switch (args.Length)
            {
                case 1:
                    return vidsave(args[0], QObject.Null);
                case 2:
                    return vidsave(args[0], args[1]);
                default:
                    throw new ArgumentException("Invalid number of arguments for function vidsave!");
            }
        }
        [System.ComponentModel.Description(doc_vidsave)]
        [QObject.MemberVisible]
        [System.ComponentModel.Category("Video Processing")]
        public static VideoStream vidsave(QValue fileName)
        {
            return vidsave(fileName, QObject.Null);
        }
        
        /// <summary>Create a video file.</summary>
        [System.ComponentModel.Description(doc_vidsave)]
        [QObject.MemberVisible]
        [System.ComponentModel.Category("Video Processing")]
        public static VideoStream vidsave(QValue fileName, QValue vcodecSettings)
        {
            // The type error is pushed and raised directly through the engine's error function
            // rather than through the error helper.
            if (vcodecSettings.type != QValue.Types.QVT_UNTYPEDOBJECT)
            {
                es.Push("(vidsave) Second argument should be an untyped object!");
                ce.FunctionCall("error", 1);
            }
            TNG_SaveVideoArgs args = new TNG_SaveVideoArgs();
            args.size = Marshal.SizeOf(typeof(TNG_SaveVideoArgs));
            // write is true, so the output path is neither checked for existence nor searched for.
            args.videoFileName = CheckVideoFilename("vidsave", fileName, true);
            args.bits_per_color = 8;
            // When the settings value is not a QObject, only the file name and the 8-bit depth are
            // set. The other numeric fields keep their default of 0 and encoder_name stays null.
            QObject vcodec_settings = vcodecSettings.value as QObject;
            if (vcodec_settings != null)
            {
                QValue video_bit_rate = vcodec_settings["video_bit_rate"];
                args.video_bit_rate = video_bit_rate.ToInt();
                QValue encoder = vcodec_settings["encoder"];
                args.encoder_name = encoder.ToString();
                QValue frame_width = vcodec_settings["frame_width"];
                args.frame_width = frame_width.ToInt();
                QValue frame_height = vcodec_settings["frame_height"];
                args.frame_height = frame_height.ToInt();
                QValue avg_frame_rate = vcodec_settings["avg_frame_rate"];
                args.frame_rate = avg_frame_rate.ToInt();
                QValue gop_size;
                // gop_size is optional and defaults to 1 when the key is absent.
                if (!vcodec_settings.TryGetValue("gop_size", out gop_size))
                {
                    gop_size = new QValue(1.0);
                }
                args.gop_size = gop_size.ToInt();

                QValue bits_per_color;
                // bits_per_color is optional and defaults to 8. It also drives the element type
                // vidwriteframe requires.
                if (!vcodec_settings.TryGetValue("bits_per_color", out bits_per_color))
                {
                    bits_per_color = new QValue(8.0);
                }
                args.bits_per_color = bits_per_color.ToInt();
            }

            // The Pack1 struct mirrors every input field of args, so the choice of layout does not
            // change what the encoder receives.
            TNG_SaveVideoArgs_Pack1 args_p1 = new TNG_SaveVideoArgs_Pack1();
            args_p1.size = Marshal.SizeOf(typeof(TNG_SaveVideoArgs_Pack1));
            args_p1.videoFileName = args.videoFileName;
            args_p1.bits_per_color = args.bits_per_color;
            args_p1.video_bit_rate = args.video_bit_rate;
            args_p1.encoder_name = args.encoder_name;
            args_p1.frame_width = args.frame_width;
            args_p1.frame_height = args.frame_height;
            args_p1.frame_rate = args.frame_rate;
            args_p1.gop_size = args.gop_size;
            args_p1.bits_per_color = args.bits_per_color;
            #region [output stream arguments]
            // open_args describes the output stream in the layout create_stream expects, so write
            // streams get the same VideoStream shape as read streams.
            TNG_OpenVideoArgs open_args = new TNG_OpenVideoArgs();
            open_args.size = Marshal.SizeOf(typeof(TNG_OpenVideoArgs));
            open_args.videoFileName = args.videoFileName;
            open_args.bit_rate = args.video_bit_rate;
            open_args.cam_input = 0;
            open_args.codec_name = args.encoder_name;
            // Uncompressed bytes per frame. For example, 3 * 640 * 480 * 8 / 8 = 921600 for an
            // 8-bit 640x480 stream.
            open_args.frame_bytes = 3 * args.frame_width * args.frame_height * args.bits_per_color / 8;
            open_args.frame_width = args.frame_width;
            open_args.frame_height = args.frame_height;
            open_args.avg_frame_rate = args.frame_rate;
            // The frame's width/height ratio. 1920x1080 gives about 1.778. With no settings object
            // both values are 0, and the float division yields NaN rather than throwing.
            open_args.pixel_aspect_ratio = (float)args.frame_width / (float)args.frame_height;
            open_args.video_bit_rate = args.video_bit_rate;
            open_args.bits_per_color = args.bits_per_color;
            #endregion
            int status;
            if (use_pack1)
            {
                status = TNGVideoPlayerAPI.save_video_pack1(ref args_p1);
            }
            else
            {
                status = TNGVideoPlayerAPI.save_video(ref args);
            }
            // The native handle is taken from whichever struct the encoder filled, and this
            // happens before the status is checked.
            open_args.handle = use_pack1 ? args_p1.handle : args.handle;
            if (status != 0)
            {
                // When the native side left no message, "Unspecified error" is reported instead.
                error("(vidsave) ", (use_pack1 ? args_p1.errorMsg : args.errorMsg) ?? "Unspecified error");
            }
            // Write streams get no RGB buffers. Only frames passed to vidwriteframe go to the
            // encoder.
            return create_stream(ref open_args, null); 
        }

        /// <summary>
        /// Same depth-to-type mapping as vidopen: 0 and 8 give UInt8, 16 gives UInt16, 32 gives
        /// UInt32, and anything else throws. vidreadframe and vidwriteframe use it to check
        /// matrices against the stream's bits_per_color.
        /// </summary>
        private static MatrixElemTypeId GetMatrixElemTypeId(int bitDepth)
        {
            MatrixElemTypeId result;
            switch (bitDepth)
            {
                case 8:
                case 0:
                    result = MatrixElemTypeId.UInt8;
                    break;
                case 16:
                    result = MatrixElemTypeId.UInt16;
                    break;
                case 32:
                    result = MatrixElemTypeId.UInt32;
                    break;
                default:
                    throw new NotSupportedException(string.Format("Unsupported bit depth: {0}", bitDepth));
            }
            return result;
        }
        
        [System.ComponentModel.Description(doc_vidreadframe)]
        [System.ComponentModel.Category("Video Processing")]
		public static QValue vidreadframe(QValue args)
		{
			if(!(args.value is VideoStream))
			{
				error("(vidreadframe) Video stream expected as argument!");
			}
			VideoStream st = (VideoStream)args.value;
            // Called before rgb_data is read, so the matrix that is checked and filled is the one
            // selected for this frame.
            st.NextRgbBuffer();
            Matrix rgb_data = st.rgb_data;
            // The buffer must still have the stream's height and width, 3 channels, and the
            // element type for its depth. For example, a 16-bit stream needs a UInt16 matrix of
            // frame_height x frame_width x 3.
            if (rgb_data == null || rgb_data.dim1 != st.args.frame_height || rgb_data.dim2 != st.args.frame_width || rgb_data.dim3 != 3 || rgb_data.elemTypeId != GetMatrixElemTypeId(st.bits_per_color))
            {
                error("(vidreadframe) Hey, did you perhaps mess up the 'rgb_data' field of the video stream?");
            }
            // The managed array is pinned so its address stays fixed while the native decoder
            // writes into it. The handle is freed in the finally block.
            GCHandle hdl = GCHandle.Alloc(rgb_data.raw, GCHandleType.Pinned);
            // NoCopy mode marks the previous contents as unneeded, because the whole frame is
            // overwritten.
            rgb_data.BeginWrite(BeginWriteModes.NoCopy);
            try
            {
                ICommand cmd = ce.CreateCommand();
                // collect trace info
                cmd.BeginLibCall(ModuleName, "vidreadframe");

                TNG_ReadFrameArgs args_struct = new TNG_ReadFrameArgs();
                args_struct.size = Marshal.SizeOf(typeof(TNG_ReadFrameArgs));
                // The native side writes through this pointer using the dims set next, which the
                // check above has tied to the stream's frame size.
                args_struct.data = hdl.AddrOfPinnedObject();
                args_struct.dim1 = rgb_data.dim1;
                args_struct.dim2 = rgb_data.dim2;
                args_struct.dim3 = rgb_data.dim3;
                args_struct.handle = st;
                args_struct.key_only = false;

                TNG_ReadFrameArgs_Pack1 args_struct_p1 = new TNG_ReadFrameArgs_Pack1();
                args_struct_p1.size = Marshal.SizeOf(typeof(TNG_ReadFrameArgs_Pack1));
                args_struct_p1.data = args_struct.data;
                args_struct_p1.dim1 = args_struct.dim1;
                args_struct_p1.dim2 = args_struct.dim2;
                args_struct_p1.dim3 = args_struct.dim3;
                args_struct_p1.handle = args_struct.handle;
                args_struct_p1.key_only = args_struct.key_only;

                if (use_pack1)
                {
                    if (TNGVideoPlayerAPI.read_frame_pack1(ref args_struct_p1) != 0)
                    {
                        // A message starting with "read_and_decode failed" means no frame could be
                        // read, such as at the end of the stream. It yields false without raising
                        // an error. Any other failure becomes a Quasar error.
                        if (args_struct_p1.errorMsg.StartsWith("read_and_decode failed"))
                        {
                            return new QValue(false);
                        }
                        error("(vidreadframe) ", args_struct_p1.errorMsg);
                    }
                    // The pts is stored only after a successful read, so on a false result it
                    // keeps the previous frame's value.
                    st.setPts(args_struct_p1.pts);
                }
                else
                {
                    if (TNGVideoPlayerAPI.read_frame(ref args_struct) != 0)
                    {
                        if (args_struct.errorMsg.StartsWith("read_and_decode failed"))
                        {
                            return new QValue(false);
                        }
                        error("(vidreadframe) ", args_struct.errorMsg);
                    }
                    st.setPts(args_struct.pts);
                }

                cmd.EndLibCall();
            }
            finally
            {
                // Unpins the buffer on every exit path, including the early false returns.
                hdl.Free();
            }
            // Reached only after a successful read and pts update.
            return new QValue(true);
		}

        [QObject.MemberVisible]
        public static QValue vidwriteframe(QValue args, QValue pts, QValue frame)
        {
            if (!(args.value is VideoStream))
            {
                error("(vidwriteframe) Video stream expected as argument!");
            }
            VideoStream st = (VideoStream)args.value;
            
            Matrix data = frame.value as Matrix;
            // The type test runs first, so a non-matrix frame (where data is null) is caught
            // before data is dereferenced. dim1 and dim2 are not compared with the stream's frame
            // size; they are passed to the native writer as they are.
            if (frame.type != QValue.Types.QVT_MATRIX || data.elemTypeId != GetMatrixElemTypeId(st.bits_per_color) || data.dim3 != 3)
            {
                // The expected type is named from the lowercased enum value, for example "uint8"
                // for an 8-bit stream.
                error(string.Format("(vidwriteframe) Third argument should be an {0} matrix with 3 color components!", GetMatrixElemTypeId(st.bits_per_color).ToString().ToLower()));
            }
            if (pts.type != QValue.Types.QVT_SCALAR)
            {
                error("(vidwriteframe) Second argument should be the presentation timestamp!");
            }
            // Pinned for the duration of the native call and freed in the finally block. BeginRead
            // is called after pinning and before the native writer reads through the pointer.
            GCHandle hdl = GCHandle.Alloc(data.raw, GCHandleType.Pinned);
            data.BeginRead();
            try
            {
                TNG_WriteFrameArgs args_struct = new TNG_WriteFrameArgs();
                args_struct.size = Marshal.SizeOf(typeof(TNG_WriteFrameArgs));
                args_struct.data = hdl.AddrOfPinnedObject();
                args_struct.dim1 = data.dim1;
                args_struct.dim2 = data.dim2;
                args_struct.dim3 = data.dim3;
                args_struct.handle = st;
                // The timestamp is converted to a double in seconds and passed unchanged to the
                // encoder.
                args_struct.pts = pts.ToDouble();

                TNG_WriteFrameArgs_Pack1 args_struct_p1 = new TNG_WriteFrameArgs_Pack1();
                args_struct_p1.size = Marshal.SizeOf(typeof(TNG_WriteFrameArgs_Pack1));
                args_struct_p1.data = args_struct.data;
                args_struct_p1.dim1 = args_struct.dim1;
                args_struct_p1.dim2 = args_struct.dim2;
                args_struct_p1.dim3 = args_struct.dim3;
                args_struct_p1.handle = args_struct.handle;
                args_struct_p1.pts = args_struct.pts;

                if (use_pack1)
                {
                    if (TNGVideoPlayerAPI.write_frame_pack1(ref args_struct_p1) != 0)
                    {
                        error("(vidwriteframe) ", args_struct_p1.errorMsg);
                    }
                    // The stored pts is read back from the struct after the call, not taken
                    // directly from the argument.
                    st.setPts(args_struct_p1.pts);
                }
                else
                {
                    if (TNGVideoPlayerAPI.write_frame(ref args_struct) != 0)
                    {
                        error("(vidwriteframe) ", args_struct.errorMsg);
                    }
                    st.setPts(args_struct.pts);
                }
            }
            finally
            {
                hdl.Free();
            }
            return QValue.Empty;
        }

        [System.ComponentModel.Description(doc_vidseek)]
        [System.ComponentModel.Category("Video Processing")]
        public static QValue vidseek(QValue args, QValue position)
        {
            if (!(args.value is VideoStream))
            {
                error("(vidseek) Video stream expected as argument!");
            }
            if (position.type != QValue.Types.QVT_SCALAR)
            {
                error("(vidseek) Second argument 'position' should be a scalar value!");
            }
            VideoStream st = (VideoStream)args.value;
            if (!use_pack1)
            {
                TNG_SeekFrameArgs args_struct = new TNG_SeekFrameArgs();
                args_struct.size = Marshal.SizeOf(typeof(TNG_SeekFrameArgs));
                // The position is passed in seconds as a double. A non-zero native result is
                // reported along with the native message.
                args_struct.pts = position.ToDouble();
                args_struct.handle = st;

                if (TNGVideoPlayerAPI.seek_frame(ref args_struct) != 0)
                {
                    error("(vidseek) ", args_struct.errorMsg);
                }
            }
            else
            {
                TNG_SeekFrameArgs_Pack1 args_struct = new TNG_SeekFrameArgs_Pack1();
                args_struct.size = Marshal.SizeOf(typeof(TNG_SeekFrameArgs_Pack1));
                args_struct.pts = position.ToDouble();
                args_struct.handle = st;

                if (TNGVideoPlayerAPI.seek_frame_pack1(ref args_struct) != 0)
                {
                    error("(vidseek) ", args_struct.errorMsg);
                }
            }
            return QValue.Empty;
        }

        [System.ComponentModel.Description(doc_vidcamlist)]
        [System.ComponentModel.Category("Video Processing")]
        [QObject.MemberVisible("vec[string]")]
        public static QValue vidcamlist()
        {
            // At most 128 devices are listed, each with a slot of 256 characters.
            const int maxCams = 128;
            const int maxSize = 256;
            string[] cameraNames = new string[maxCams];
            for (int i = 0; i < maxCams; ++i)
            {
                // Each slot starts as 256 NUL characters, giving every name a preallocated string
                // of that length.
                cameraNames[i] = new string('\0', maxSize);
            }
            // Goes in as the capacity (128) and comes back as the number of devices the native
            // call reports.
            int numCams = maxCams;
            TNGVideoPlayerAPI.list_videoinput_devicenames(cameraNames, ref numCams, maxSize);
            string[] res = new string[numCams];
            for (int i = 0; i < numCams; ++i)
            {
                // Only trailing NULs are removed. For example, "Integrated Webcam" followed by 239
                // NULs becomes the 17-character name.
                res[i] = cameraNames[i].TrimEnd('\0');
            }
            // The result is a 1 x numCams row vector. With no cameras it has shape 1x0.
            return CreateGenericMatrix<string>(res, new int[] {1, numCams});
        }
        #endregion

        /// <summary>
        /// Builds an engine matrix from float data in the engine's float type. The data is cast to
        /// double when the engine uses double, passed as is for float, and any other float type
        /// throws NotSupportedException.
        /// </summary>
        private static Matrix CreateMatrix(float[] data, params int[] dims)
        {
            System.Array fltmem;
            if (ce.FltType == typeof(double))
            {
                fltmem = CoreUtils.Cast(data, typeof(double));
            }
            else if (ce.FltType == typeof(float))
            {
                fltmem = data;
            }
            else
            {
                throw new NotSupportedException();
            }
            return ce.MatrixFactory.New(AllocationFlags.None, fltmem, dims);
        }

        // convenience.
        private static Matrix CreateGenericMatrix<T>(T[] data, params int[] dims)
        {
            // Hands the array and dims straight to the engine's matrix factory without any
            // element-type conversion, which is how vidcamlist builds its string matrix.
            return ce.MatrixFactory.New(AllocationFlags.None, data, dims);
        }

        /// <summary>
        /// Used for CUDA runtime status codes. Any value other than success becomes a "(vidplay)"
        /// error that includes the enum name and the failing call.
        /// </summary>
        private static void CheckError(cudaError cudaError, string source)
        {
            if (cudaError != cudaError.cudaSuccess)
            {
                error("(vidplay) CUDA returned an error: ", cudaError.ToString("F"), string.Format(" ({0})", source));
            }
        }

        /// <summary>
        /// Used for CUDA driver results. For example, a failed mapping is reported as "(vidplay)
        /// CUDA returned an error:" followed by the result name and " (cuGraphicsMapResources)".
        /// </summary>
        private static void CheckError(CUResult cudaError, string source)
        {
            if (cudaError != CUResult.Success)
            {
                error("(vidplay) CUDA returned an error:", cudaError.ToString("F"), string.Format(" ({0})", source));
            }
        }

        #region [helpers]
        // report error to Quasar
        internal static void error(params object[] args)
        {
            // Without an evaluation stack on this thread, only the first argument becomes the
            // exception message and the rest are dropped.
            if (es == null)
            {
                throw new ApplicationException(args[0].ToString());
            }
            // Strings and ints are pushed as they are. Every other argument is cast to QValue
            // before being pushed.
            foreach (object arg in args)
            {
                if (arg is string)
                {
                    es.Push((string)arg);
                }
                else if (arg is int)
                {
                    es.Push((int)arg);
                }
                else
                {
                    es.Push((QValue)arg);
                }
            }
            // The count equals the number of values pushed. For example, error("(vidopen) ", msg)
            // pushes two strings and calls error with 2.
            ce.FunctionCall("error", args.Length);
        }
        #endregion
    }
}
