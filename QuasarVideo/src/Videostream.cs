/*
 * Wraps an open native video stream as a scriptable object. The open-args struct carries the
 * native handle that every later call uses. The current presentation time is cached in a field,
 * and setting pts seeks the native stream through either the packed or the default struct layout,
 * chosen by Video.use_pack1. A ring of reference-counted RGB matrices is managed here: rgb_data
 * reads or replaces the current slot, and NextRgbBuffer advances it. Dispose releases the buffers
 * before closing the handle.
 */
using System;
using static Quasar.Computations.QObject;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Quasar.Computations;
using Quasar.Computations.Math;

namespace Quasar.Video {
    /// <summary>
    /// This is the C# interface to video streams handled by the TNGVideoPlayer. 
    /// A video can be read from file or camera input.
    /// </summary>
    [ClassVisible("qvideostream")]
    [global::System.ComponentModel.Category("Video Processing")]
    public class VideoStream : QObject {
        //the important handle field in the TNG args struct is the handle to the open video sequence.
        public TNG_OpenVideoArgs args;

        /// <summary>
        /// Cached time in seconds; reading pts never calls into the native library.
        /// </summary>
        private double position;

        /// <summary>
        /// The struct is copied by value, so later changes to the caller's copy are not seen here;
        /// the position starts at 0 until a seek or setPts.
        /// </summary>
        public VideoStream(TNG_OpenVideoArgs args) {
            this.args = args;
            this.position = 0;
        }

        [MemberVisible, global::System.ComponentModel.Description("Gets or sets the presentation time stamp (in seconds.)")]
        public double pts {
            get { return position; }
            set {
                // Setting pts to its current value skips the native seek. Position is assigned
                // before the call, so a failed seek still leaves the new value stored.
                if (position != value) {
                    position = value;
                    // Both branches differ only in struct layout; size comes from Marshal.SizeOf
                    // of the chosen layout so the native side receives a size that matches it.
                    if (Video.use_pack1){
                        TNG_SeekFrameArgs_Pack1 sfargs = new TNG_SeekFrameArgs_Pack1();
                        sfargs.size = Marshal.SizeOf(typeof(TNG_SeekFrameArgs_Pack1));
                        sfargs.pts = position;
                        sfargs.handle = args.handle;
                        if (TNGVideoPlayerAPI.seek_frame_pack1(ref sfargs) != 0) {
                            Video.error("(vidseek) ", sfargs.errorMsg);
                        }
                        }else{
                        TNG_SeekFrameArgs sfargs = new TNG_SeekFrameArgs();
                        sfargs.size = Marshal.SizeOf(typeof(TNG_SeekFrameArgs));
                        sfargs.pts = position;
                        sfargs.handle = args.handle;
                        if (TNGVideoPlayerAPI.seek_frame(ref sfargs) != 0) {
                            Video.error("(vidseek) ", sfargs.errorMsg);
                        }        
                    }
                }
            }
        }


        /// <summary>
        /// Ring of frame matrices owned by this stream; rgbBufferIndex selects the current one.
        /// </summary>
        Matrix[] rgbBuffers;
        int rgbBufferIndex;
        /// <summary>
        /// Releases every matrix of the old array, then takes the new array without Addref. The
        /// index starts at the last slot so the first NextRgbBuffer wraps to 0: with length 3, the
        /// index is 2 and (2+1) % 3 = 0. Passing null leaves the index unchanged.
        /// </summary>
        internal void SetRgbBuffers(Matrix[] buffers) {
            if (rgbBuffers != null) {
                foreach (Matrix m in rgbBuffers) m.Release();
            }

            this.rgbBuffers = buffers;
            if (rgbBuffers != null)
                this.rgbBufferIndex = rgbBuffers.Length - 1;
        }
        internal Matrix[] GetRgbBuffers() {
            return rgbBuffers;
        }
        /// <summary>
        /// Needs a non-null, non-empty array: null throws NullReferenceException, and an empty
        /// array gives index -1, then 0 % 0 throws DivideByZeroException.
        /// </summary>
        internal void NextRgbBuffer() {
            rgbBufferIndex++;
            rgbBufferIndex %= rgbBuffers.Length;
        }
        [MemberVisible("??"), global::System.ComponentModel.Description("Gets the rgb data for the current frame")]
        public Matrix rgb_data {
            get { 
                if (rgbBuffers == null) {
                    throw new ApplicationException("rgb_data is not available in this context!");
                }
                return rgbBuffers[rgbBufferIndex];
            }
            set { 
                if (rgbBuffers == null) {
                    throw new ApplicationException("rgb_data is not available in this context!");
                }
                // Only a matrix whose dimensions match the current slot is accepted; the old slot
                // matrix is released before it is replaced.
                if (!Matrix.HasCompatibleDimensions(rgbBuffers[rgbBufferIndex], value)) {
                    throw new ApplicationException("rgb_data: the passed matrix does not have the correct dimensions!");
                }
                rgbBuffers[rgbBufferIndex].Release();
                rgbBuffers[rgbBufferIndex] = value;
                //increase reference counter of the passed matrix
                //     (the buffer keeps its own reference to the data now)
                value.Addref();
            }
        }

        [MemberVisible, global::System.ComponentModel.Description("Indicates whether this stream corresponds to a camera input stream")]
        public bool cam_input { get; set; }

        [MemberVisible, global::System.ComponentModel.Description("The frame width of the video (in pixels)")]
        public int frame_width { get; set; }

        [MemberVisible, global::System.ComponentModel.Description("The frame height of the video (in pixels)")]
        public int frame_height { get; set; }

        [MemberVisible, global::System.ComponentModel.Description("The size of one single frame (in bytes)")]
        public int frame_bytes { get; set; }

        [MemberVisible, global::System.ComponentModel.Description("The number of bits/color component")]
        public int bits_per_color { get; set; }

        [MemberVisible, global::System.ComponentModel.Description("The number of frames in the video sequence. When the video container does not support this property, the number of frames is estimated by multiplying the video duration by the average number of frames.")]
        public int num_frames { get; set; }

        [MemberVisible, global::System.ComponentModel.Description("The bit rate of the video sequence, specified during compression (in bits/sec).")]
        public int bit_rate { get; set; }

        [MemberVisible, global::System.ComponentModel.Description("The duration of the video sequence (in seconds).")]
        public double duration_sec { get; set; }

        [MemberVisible, global::System.ComponentModel.Description("The average number of frames per second (e.g. 25).")]
        public double avg_frame_rate { get; set; }

        [MemberVisible, global::System.ComponentModel.Description("The average video bit rate (in bits/sec).")]
        public int avg_video_bit_rate { get; set; }

        [MemberVisible, global::System.ComponentModel.Description("The aspect ratio of a pixel in the video sequence.")]
        public double pixel_aspect_ratio { get; set; }

        [MemberVisible, global::System.ComponentModel.Description("The name of the codec used during compression.")]
        public string codec { get; set; }

        /// <summary>
        /// Updates the cached time without seeking, for when the native stream is already at that
        /// time.
        /// </summary>
        internal void setPts(double pts) {
            position = pts;
        }

        /// <summary>
        /// Buffers are released and the base disposed before the handle is closed. close_video
        /// takes only the handle, so no layout choice is needed here.
        /// </summary>
        public override void Dispose() {
            SetRgbBuffers(null);
            base.Dispose();
            TNGVideoPlayerAPI.close_video(args.handle);
        }

        /// <summary>
        /// Lets a VideoStream be passed wherever the native handle is expected; a null stream
        /// throws NullReferenceException.
        /// </summary>
        public static implicit operator IntPtr(VideoStream st) {
            return st.args.handle;
        }
    }
}
