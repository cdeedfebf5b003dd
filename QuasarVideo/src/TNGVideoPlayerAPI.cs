using System;
using System.Runtime.InteropServices;

namespace Quasar.Video {
    /// <summary>
    /// This class serves as interface to the video player DLL. 
    /// The TNGVideoPlayer is a simple command line application
    /// that allows playing of video files and video cameras.
    /// </summary>
    public static class TNGVideoPlayerAPI {
        /// <summary>
        /// Library name Platform Invoke resolves for every import below; it is loaded on the first
        /// call into it.
        /// </summary>
        public const String TNGVIDEOPLAYER_DLLNAME = "TNGVideoPlayer";
        #region FUNCTIONS

        /// <summary>
        /// All entry points use the C calling convention and return 0 on success; non-zero means
        /// failure, and errorMsg in the argument block then holds the reason.
        /// </summary>
        [DllImport(TNGVIDEOPLAYER_DLLNAME, EntryPoint = "play_video", CallingConvention = CallingConvention.Cdecl)]
        public static extern int play_video(ref TNG_PlayVideoArgs args);

        [DllImport(TNGVIDEOPLAYER_DLLNAME, EntryPoint = "open_video", CallingConvention = CallingConvention.Cdecl)]
        public static extern int open_video(ref TNG_OpenVideoArgs args);

        /// <summary>
        /// Frees the native stream behind a handle from open_video or save_video; the handle must
        /// not be used afterwards.
        /// </summary>
        [DllImport(TNGVIDEOPLAYER_DLLNAME, EntryPoint = "close_video", CallingConvention = CallingConvention.Cdecl)]
        public static extern int close_video(IntPtr handle);

        [DllImport(TNGVIDEOPLAYER_DLLNAME, EntryPoint = "read_frame", CallingConvention = CallingConvention.Cdecl)]
        public static extern int read_frame(ref TNG_ReadFrameArgs args);

        [DllImport(TNGVIDEOPLAYER_DLLNAME, EntryPoint = "seek_frame", CallingConvention = CallingConvention.Cdecl)]
        public static extern int seek_frame(ref TNG_SeekFrameArgs args);

        [DllImport(TNGVIDEOPLAYER_DLLNAME, EntryPoint = "save_video", CallingConvention = CallingConvention.Cdecl)]
        public static extern int save_video(ref TNG_SaveVideoArgs args);

        [DllImport(TNGVIDEOPLAYER_DLLNAME, EntryPoint = "write_frame", CallingConvention = CallingConvention.Cdecl)]
        public static extern int write_frame(ref TNG_WriteFrameArgs args);

        /// <summary>
        /// Fills device_names with up to count strings and writes back how many were found;
        /// buf_size is passed along as the capacity of each name string.
        /// </summary>
        [DllImport(TNGVIDEOPLAYER_DLLNAME, EntryPoint = "list_videoinput_devicenames", CallingConvention = CallingConvention.Cdecl)]
        public static extern int list_videoinput_devicenames([MarshalAs(UnmanagedType.LPArray,ArraySubType=UnmanagedType.LPStr),In,Out]
            String[] device_names,
            ref int count,
            int buf_size);

        //Declarations for Pack1
        [DllImport(TNGVIDEOPLAYER_DLLNAME, EntryPoint = "play_video", CallingConvention = CallingConvention.Cdecl)]
        public static extern int play_video_pack1(ref TNG_PlayVideoArgs_Pack1 args);

        /// <summary>
        /// The _pack1 declarations bind the same native entry points as above and differ only in
        /// the struct layout they marshal.
        /// </summary>
        [DllImport(TNGVIDEOPLAYER_DLLNAME, EntryPoint = "open_video", CallingConvention = CallingConvention.Cdecl)]
        public static extern int open_video_pack1(ref TNG_OpenVideoArgs_Pack1 args);

        /// <summary>
        /// Same native function as close_video, since a handle needs no struct layout.
        /// </summary>
        [DllImport(TNGVIDEOPLAYER_DLLNAME, EntryPoint = "close_video", CallingConvention = CallingConvention.Cdecl)]
        public static extern int close_video_pack1(IntPtr handle);

        [DllImport(TNGVIDEOPLAYER_DLLNAME, EntryPoint = "read_frame", CallingConvention = CallingConvention.Cdecl)]
        public static extern int read_frame_pack1(ref TNG_ReadFrameArgs_Pack1 args);

        [DllImport(TNGVIDEOPLAYER_DLLNAME, EntryPoint = "seek_frame", CallingConvention = CallingConvention.Cdecl)]
        public static extern int seek_frame_pack1(ref TNG_SeekFrameArgs_Pack1 args);

        [DllImport(TNGVIDEOPLAYER_DLLNAME, EntryPoint = "save_video", CallingConvention = CallingConvention.Cdecl)]
        public static extern int save_video_pack1(ref TNG_SaveVideoArgs_Pack1 args);

        [DllImport(TNGVIDEOPLAYER_DLLNAME, EntryPoint = "write_frame", CallingConvention = CallingConvention.Cdecl)]
        public static extern int write_frame_pack1(ref TNG_WriteFrameArgs_Pack1 args);

        #endregion
    }    

    /// <summary>
    /// Argument block for a frame filter callback; it reaches managed code only as the IntPtr
    /// passed to TNG_FrameFilter_Callback, so it has to be marshalled from that pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TNG_FrameFilterArgs {
        public int size;                    //Size of the struct in bytes (needed for version control when accessing this struct from a TNG user plugin)

        public int gl_tex_id;               // Pointer to a texture object containing the current frame
        public int gl_tex_tgt;              // Texture target of the current frame (GL_TEXTURE_2D / GL_TEXTURE_RECTANGLE_EXT))

        public int gl_tex_internalfmt;      // Texture internal format as used in glTexImage2D, e.g. GL_RGBA, GL_RGBA16, GL_RGBA16F_ARB (recommended), GL_RGBA32F_ARB
        public int gl_tex_format;           // Texture format as used in glTexImage2D, e.g. GL_RGB or GL_RGBA
        
        public int frame_width;             // Width of the texture / image
        public int frame_height;            // Height of the texture / image

        public int spat_ups_factor;         // Spatial upscaling factor (1 = no upscaling)
        public int temp_ups_factor;         // Temporal upscaling factor (1 = no upscaling)

        public int mb_size_x;               // Macroblock width  (for objectionable repeated patterns detection)
        public int mb_size_y;               // Macroblock height (for objectionable repeated patterns detection)

        public int av_sync_source;          //Indicates what is used for audio/video sync

        /// <summary>
        /// The doubles follow thirteen ints, so default alignment may insert padding before pts
        /// that the packed variant lacks.
        /// </summary>
        public double pts;                  //Presentation time stamp [sec]
        public double temp_subframe_pos;    //Temporal subframe position   (ranging from 0.0...1.0)
        public double video_clock;          //Synchronized video clock [sec]
        public double master_clock;         //Synchronized master clock [sec]

    };

    /// <summary>
    /// Same fields as TNG_FrameFilterArgs with no padding between them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TNG_FrameFilterArgs_Pack1 {
        public int size;                    //Size of the struct in bytes (needed for version control when accessing this struct from a TNG user plugin)

        public int gl_tex_id;               // Pointer to a texture object containing the current frame
        public int gl_tex_tgt;              // Texture target of the current frame (GL_TEXTURE_2D / GL_TEXTURE_RECTANGLE_EXT))

        public int gl_tex_internalfmt;      // Texture internal format as used in glTexImage2D, e.g. GL_RGBA, GL_RGBA16, GL_RGBA16F_ARB (recommended), GL_RGBA32F_ARB
        public int gl_tex_format;           // Texture format as used in glTexImage2D, e.g. GL_RGB or GL_RGBA
        
        public int frame_width;             // Width of the texture / image
        public int frame_height;            // Height of the texture / image

        public int spat_ups_factor;         // Spatial upscaling factor (1 = no upscaling)
        public int temp_ups_factor;         // Temporal upscaling factor (1 = no upscaling)

        public int mb_size_x;               // Macroblock width  (for objectionable repeated patterns detection)
        public int mb_size_y;               // Macroblock height (for objectionable repeated patterns detection)

        public int av_sync_source;          //Indicates what is used for audio/video sync

        public double pts;                  //Presentation time stamp [sec]
        public double temp_subframe_pos;    //Temporal subframe position   (ranging from 0.0...1.0)
        public double video_clock;          //Synchronized video clock [sec]
        public double master_clock;         //Synchronized master clock [sec]

    };

    /// <summary>
    /// The delegate passed as frameFilter must stay referenced for as long as the native side may
    /// call it, or the garbage collector can reclaim it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool TNG_FrameFilter_Callback(IntPtr args);

    /// <summary>
    /// Filled in by open_video; the caller sets size and videoFileName and reads the handle and
    /// stream details back.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TNG_OpenVideoArgs {
        public int size;                    //Size of the struct in bytes (needed for version control when accessing this struct from a TNG user plugin)
        /// <summary>
        /// Fixed 512-character inline buffers; longer strings are cut off when marshalled.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public String videoFileName;        //Filename of the video sequence to be read
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public String errorMsg;             //Description of what went wrong if the function returns with an error code
        /// <summary>
        /// Must be passed to every later read, seek and close on this stream.
        /// </summary>
        public IntPtr handle;               //Video stream handle created by TNG for subsequent accesses (read/write) to the data in the same sequence
        /// <summary>
        /// Marshalled here as a plain 4-byte int; the packed variant uses a bool marshalled as a
        /// 4-byte Bool, so both have the same size.
        /// </summary>
        public int cam_input;

        public int frame_width;             //The frame width of the video (in pixels)

        public int frame_height;            //The frame height of the video (in pixels)

        public int frame_bytes;             //The size of one single frame (in bytes)

        public int bit_rate;                //F bit_rate The bit rate of the video sequence, specified during compression (in bits/sec).

        public double duration_sec;         //F duration_sec The duration of the video sequence (in seconds).

        public double avg_frame_rate;       //F The average number of frames per second (e.g. 25).

        public int video_bit_rate;          //F avg_video_bit_rate The average video bit rate (in bits/sec).

        public double pixel_aspect_ratio;   //F The aspect ratio of a pixel in the video sequence.

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public String codec_name;           //?? The name of the codec used during compression.

        /// <summary>
        /// Can be an estimate, as the comment below says, so reading up to it may stop early or
        /// fall short.
        /// </summary>
        public int frame_count;             //F The number of frames in the video sequence. 
        //When the video container does not support this property, the number of video frames is estimated by multiplying the video duration by the average number of frames per second.

        public int bits_per_color;          //F The number of bits/color component in the decoded video
    };

    /// <summary>
    /// Packed layout of TNG_OpenVideoArgs; the handle sits at an offset with no alignment padding
    /// before it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TNG_OpenVideoArgs_Pack1 {
        public int size;                    //Size of the struct in bytes (needed for version control when accessing this struct from a TNG user plugin)
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public String videoFileName;        //Filename of the video sequence to be read
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public String errorMsg;             //Description of what went wrong if the function returns with an error code
        public IntPtr handle;               //Video stream handle created by TNG for subsequent accesses (read/write) to the data in the same sequence
        [MarshalAs(UnmanagedType.Bool)]
        public bool cam_input;

        public int frame_width;             //The frame width of the video (in pixels)

        public int frame_height;            //The frame height of the video (in pixels)

        public int frame_bytes;             //The size of one single frame (in bytes)

        public int bit_rate;                //F bit_rate The bit rate of the video sequence, specified during compression (in bits/sec).

        public double duration_sec;         //F duration_sec The duration of the video sequence (in seconds).

        public double avg_frame_rate;       //F The average number of frames per second (e.g. 25).

        public int video_bit_rate;          //F avg_video_bit_rate The average video bit rate (in bits/sec).

        public double pixel_aspect_ratio;   //F The aspect ratio of a pixel in the video sequence.

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public String codec_name;           //?? The name of the codec used during compression.

        public int frame_count;             //F The number of frames in the video sequence. 
        //When the video container does not support this property, the number of video frames is estimated by multiplying the video duration by the average number of frames per second.

        public int bits_per_color;          //F The number of bits/color component in the decoded video
    };

    /// <summary>
    /// Settings for play_video; the bools are single bytes, so the fields after them are laid out
    /// differently under default and packed alignment.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TNG_PlayVideoArgs {
        public int size;                    //Size of the struct in bytes (needed for version control when accessing this struct from a TNG user plugin)
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public String windowTitle; //Title of the playback window
        public int windowWidth; //Video playback window width
        public int windowHeight; //Video playback window height
        [MarshalAs(UnmanagedType.I1)]
        public bool centerVideo; //Determines whether the video should be centered inside the window (otherwise its aspect ratio is not regarded)
        [MarshalAs(UnmanagedType.I1)]
        public bool showVersionInfo; //Determines whether TNG version information should be shown
        [MarshalAs(UnmanagedType.I1)]
        public bool showFullscreen; //Determines whether to show in fullscreen mode
        [MarshalAs(UnmanagedType.I1)]
        public bool cycle; //Determines whether to playback the video in an endless loop
        [MarshalAs(UnmanagedType.I1)]
        public bool preload; //Determines whether to preload the whole video file before starting the playback
        /// <summary>
        /// Paired with cycle; the native player decides how the two interact.
        /// </summary>
        public int cycleCount; //Determines how often the video should be looped
        public double playbackSpeed; //Determines the speed of video playback (e.g. 1.0 = 100%, 0.5 = 50%)
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public String videoFileName;
        /// <summary>
        /// A null delegate is marshalled as a null function pointer, which the comment marks as
        /// optional.
        /// </summary>
        public TNG_FrameFilter_Callback frameFilter; //Points to an optional user callback function that can modify the output frames
        public float denoisingLevel; //Optional level of artifact reduction (deblocking) in the incoming video frames (if the video is compressed)
        public float sharpeningLevel; //Optional level of contour sharpening of the incoming video frames
        public float contrast; //Optional level of contrast enhancement of the incoming video frames
        public float brightness; //Optional level of brightness enhancement of the incoming video frames
        public float recFilterThresh; //Optional threshold for temporal recursive filtering of the incoming video frames
        [MarshalAs(UnmanagedType.I1)]
        public bool demoMode; //!<  Determines whether the demo watermark should be drawn
    };

    /// <summary>
    /// Packed layout of TNG_PlayVideoArgs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TNG_PlayVideoArgs_Pack1 {
        public int size;                    //Size of the struct in bytes (needed for version control when accessing this struct from a TNG user plugin)
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public String windowTitle; //Title of the playback window
        public int windowWidth; //Video playback window width
        public int windowHeight; //Video playback window height
        [MarshalAs(UnmanagedType.I1)]
        public bool centerVideo; //Determines whether the video should be centered inside the window (otherwise its aspect ratio is not regarded)
        [MarshalAs(UnmanagedType.I1)]
        public bool showVersionInfo; //Determines whether TNG version information should be shown
        [MarshalAs(UnmanagedType.I1)]
        public bool showFullscreen; //Determines whether to show in fullscreen mode
        [MarshalAs(UnmanagedType.I1)]
        public bool cycle; //Determines whether to playback the video in an endless loop
        [MarshalAs(UnmanagedType.I1)]
        public bool preload; //Determines whether to preload the whole video file before starting the playback
        public int cycleCount; //Determines how often the video should be looped
        public double playbackSpeed; //Determines the speed of video playback (e.g. 1.0 = 100%, 0.5 = 50%)
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public String videoFileName;
        public TNG_FrameFilter_Callback frameFilter; //Points to an optional user callback function that can modify the output frames
        public float denoisingLevel; //Optional level of artifact reduction (deblocking) in the incoming video frames (if the video is compressed)
        public float sharpeningLevel; //Optional level of contour sharpening of the incoming video frames
        public float contrast; //Optional level of contrast enhancement of the incoming video frames
        public float brightness; //Optional level of brightness enhancement of the incoming video frames
        public float recFilterThresh; //Optional threshold for temporal recursive filtering of the incoming video frames
        [MarshalAs(UnmanagedType.I1)]
        public bool demoMode; //!<  Determines whether the demo watermark should be drawn
    };

    /// <summary>
    /// Filled in by read_frame; data points to a buffer owned by the native side, sized dim1 by
    /// dim2 by dim3.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TNG_ReadFrameArgs {
        public int size;                    //Size of the struct in bytes (needed for version control when accessing this struct from a TNG user plugin)
        public IntPtr handle;               //video stream handle created by TNG, given in 'open_video'
        /// <summary>
        /// Marshalled as a 4-byte Bool, matching an int on the native side.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool key_only;               //determines whether only video key frames should be read    NOT YET FUNCTIONAL
        public int dim1, dim2, dim3;        //dimension of the allocated video data buffer
        /// <summary>
        /// Only valid until the next call on the same handle or its close, so copy out of it before
        /// reading again.
        /// </summary>
        public IntPtr data;                 //pointer to the frame data buffer, allocated by TNG and passed to the user
        public double pts;                  //presentation time stamp
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public String errorMsg;             //description of what went wrong if the function returns with an error code
    };

    /// <summary>
    /// Packed layout of TNG_ReadFrameArgs; with Pack = 1 the handle follows size directly at offset
    /// 4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TNG_ReadFrameArgs_Pack1 {
        public int size;                    //Size of the struct in bytes (needed for version control when accessing this struct from a TNG user plugin)
        public IntPtr handle;               //video stream handle created by TNG, given in 'open_video'
        [MarshalAs(UnmanagedType.Bool)]
        public bool key_only;               //determines whether only video key frames should be read    NOT YET FUNCTIONAL
        public int dim1, dim2, dim3;        //dimension of the allocated video data buffer
        public IntPtr data;                 //pointer to the frame data buffer, allocated by TNG and passed to the user
        public double pts;                  //presentation time stamp
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public String errorMsg;             //description of what went wrong if the function returns with an error code
    };

    /// <summary>
    /// Parameters for save_video, which creates a new output sequence and returns the handle that
    /// write_frame then needs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TNG_SaveVideoArgs {
        public int size;                    //Size of the struct in bytes (needed for version control when accessing this struct from a TNG user plugin)
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public String videoFileName;        //New video sequence to be created and filename
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public String errorMsg;             //Description of what went wrong if the function returns with an error code
        public IntPtr handle;               //Video stream handle created by TNG for subsequent accesses (read/write) to the data in the same sequence
        /// <summary>
        /// Only 32 characters fit inline, so longer encoder names are cut off.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public String encoder_name;         //The long name of the encoder that is to be used (e.g. "mpeg1video")

        /// <summary>
        /// Frames later given to write_frame are expected to match this width and height.
        /// </summary>
        public int frame_width;             //The width of one video frame
        public int frame_height;            //The height of one video frame
        public int video_bit_rate;          //Determines the average video bit rate (in bits/sec) 
        //Sets the bit rate for the video stream. The bit rate for an MPEG-1/MPEG-2 video file determines and constrains the file's output quality. 
        //A higher bit rate produces higher-quality video. However, the higher we set the bit rate, the larger the output file will tend to be. 
        //For CD-quality VCD format video, typically a bit rate of 1150kbps or less is sufficient; 
        //for DVD format, however, we need to set the bit rate to at least 4Mbps.

        public int gop_size;                //sets the group of pictures (GOP) size
        //In case of 25 frames per second, a GOP size of 25 means that one out of every 25 frames is compressed independently of all the other frames and found to start the MPEG-1/2 GOP sequences. 
        //The other frames (the 24 frames in-between) are defined as predictive or bidirectional predictive frames by the MPEG-1/MPEG-2 encoder using the independently encoded frame as predictors.
		
        public int frame_rate;              //determines the frame rate (in frames per second) for the video stream
        /// <summary>
        /// Bits per colour component of the frames that will be written.
        /// </summary>
        public int bits_per_color;          //number of bits per color  
    };

    /// <summary>
    /// Packed layout of TNG_SaveVideoArgs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TNG_SaveVideoArgs_Pack1 {
        public int size;                    //Size of the struct in bytes (needed for version control when accessing this struct from a TNG user plugin)
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public String videoFileName;        //New video sequence to be created and filename
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public String errorMsg;             //Description of what went wrong if the function returns with an error code
        public IntPtr handle;               //Video stream handle created by TNG for subsequent accesses (read/write) to the data in the same sequence
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public String encoder_name;         //The long name of the encoder that is to be used (e.g. "mpeg1video")

        public int frame_width;             //The width of one video frame
        public int frame_height;            //The height of one video frame
        public int video_bit_rate;          //Determines the average video bit rate (in bits/sec) 
        //Sets the bit rate for the video stream. The bit rate for an MPEG-1/MPEG-2 video file determines and constrains the file's output quality. 
        //A higher bit rate produces higher-quality video. However, the higher we set the bit rate, the larger the output file will tend to be. 
        //For CD-quality VCD format video, typically a bit rate of 1150kbps or less is sufficient; 
        //for DVD format, however, we need to set the bit rate to at least 4Mbps.

        public int gop_size;                //sets the group of pictures (GOP) size
        //In case of 25 frames per second, a GOP size of 25 means that one out of every 25 frames is compressed independently of all the other frames and found to start the MPEG-1/2 GOP sequences. 
        //The other frames (the 24 frames in-between) are defined as predictive or bidirectional predictive frames by the MPEG-1/MPEG-2 encoder using the independently encoded frame as predictors.
		
        public int frame_rate;              //determines the frame rate (in frames per second) for the video stream
        public int bits_per_color;          //number of bits per color  
    };

    /// <summary>
    /// Seek request; pts is an absolute time in seconds from the start of the stream, not an offset
    /// from the current position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TNG_SeekFrameArgs {
        public int size;                    //Size of the struct in bytes (needed for version control when accessing this struct from a TNG user plugin)
        public IntPtr handle;               //Video stream handle created by TNG, given in 'open_video'
        public double pts;                  //Position (in seconds) from the begining of the file
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public String errorMsg;             //Description of what went wrong if the function returns with an error code
    };

    /// <summary>
    /// Packed layout of TNG_SeekFrameArgs; VideoStream.pts uses it when Video.use_pack1 is set.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TNG_SeekFrameArgs_Pack1 {
        public int size;                    //Size of the struct in bytes (needed for version control when accessing this struct from a TNG user plugin)
        public IntPtr handle;               //Video stream handle created by TNG, given in 'open_video'
        public double pts;                  //Position (in seconds) from the begining of the file
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public String errorMsg;             //Description of what went wrong if the function returns with an error code
    };

    /// <summary>
    /// One frame to append to a stream opened with save_video; data must stay valid and unmoved for
    /// the whole call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TNG_WriteFrameArgs {
        public int size;                    //Size of the struct in bytes (needed for version control when accessing this struct from a TNG user plugin)
        public IntPtr handle;               //Video stream handle created by TNG, given in 'save_video'
        /// <summary>
        /// Describes the buffer that data points to; it should agree with the width and height
        /// given to save_video.
        /// </summary>
        public int dim1, dim2, dim3;        //Dimensions of the input frame passed
        public IntPtr data;                 //Pointer to a valid data buffer to save to the video sequence
        public double pts;                  //Presentation time stamp
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public String errorMsg;             //Description of what went wrong if the function returns with an error code
    };

    /// <summary>
    /// Packed layout of TNG_WriteFrameArgs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TNG_WriteFrameArgs_Pack1 {
        public int size;                    //Size of the struct in bytes (needed for version control when accessing this struct from a TNG user plugin)
        public IntPtr handle;               //Video stream handle created by TNG, given in 'save_video'
        public int dim1, dim2, dim3;        //Dimensions of the input frame passed
        public IntPtr data;                 //Pointer to a valid data buffer to save to the video sequence
        public double pts;                  //Presentation time stamp
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public String errorMsg;             //Description of what went wrong if the function returns with an error code
    };
}
