/*
 * Wraps one DirectShow capture source filter and exposes its camera-control and video-proc-amp
 * settings as paired int and bool properties. The constructor queries the filter for
 * IAMCameraControl and IAMVideoProcAmp once and keeps both references. Every property then calls
 * one of two overloaded helper sets, chosen by the enum type of its argument. Int setters clamp to
 * the device's reported range and switch the setting to manual. Bool setters change only the
 * auto/manual flag and keep the current value. Nothing is cached, so each get or set is a live
 * call on the device.
 */
using Gtk; 
using Gdk; 
using Quasar;
using Quasar.Computations;
using static Quasar.Computations.QObject;
using DirectShowLib;


namespace DirectShowCam
{
	// ---------------------------------------------------------------------------
	// A view for the DirectShow camera adjustments
	// ---------------------------------------------------------------------------
	[ClassVisible("qdirectshowcamview")]
	public class DirectShowCamView : QObject
	{
        private IBaseFilter _sourceFilter;

        /// <summary>
        /// Two interface views of the same filter; `as` yields null when the filter does not
        /// implement one, and every accessor for that interface then dereferences null.
        /// </summary>
        private IAMVideoProcAmp videoProcAmp;
        private IAMCameraControl cameraProcAmp;


        /// <summary>
        /// No call reaches the device here; the casts only query for the two control interfaces, so
        /// a filter with just one of them still constructs.
        /// </summary>
        public DirectShowCamView(IBaseFilter sourceFilter)
        {
            _sourceFilter = sourceFilter;
            this.videoProcAmp = sourceFilter as IAMVideoProcAmp;
            this.cameraProcAmp = sourceFilter as IAMCameraControl;
        }

        /// <summary>
        /// Clamps value to the range the device reports, then writes it with the Manual flag, so
        /// setting a number also turns off auto mode for that property. Example: with a range of
        /// 0..255, a request of 300 is sent as 255 and -5 as 0.
        /// </summary>
        private void SetProperty(CameraControlProperty prop, int value)
        {
            int lMin, lMax, lSteppingDelta, lDefault;
            CameraControlFlags lFlags;
            // The range is queried on each call rather than cached, so it reflects the device as
            // it is now.
            this.cameraProcAmp.GetRange(prop, out lMin, out lMax, out lSteppingDelta, out lDefault, out lFlags);

            if (value < lMin)
                value = lMin;
            if (value > lMax)
                value = lMax;
            this.cameraProcAmp.Set(prop, value, CameraControlFlags.Manual);      
        }

        /// <summary>
        /// The flags come back with the value but are dropped here; GetPropertyAuto is the way to
        /// read the mode.
        /// </summary>
        private int GetProperty(CameraControlProperty prop)
        {
            int value;
            CameraControlFlags lFlags;
            cameraProcAmp.Get(prop, out value, out lFlags);
            return value;
        }


        /// <summary>
        /// True only when the reported flags equal Auto exactly; any other flag value reads as
        /// manual.
        /// </summary>
        private bool GetPropertyAuto(CameraControlProperty prop)
        {
            int value;
            CameraControlFlags lFlags;
            cameraProcAmp.Get(prop, out value, out lFlags);
            return lFlags == CameraControlFlags.Auto;
        }

        /// <summary>
        /// Set takes value and flag together, so the current value is read first and written back
        /// with the new flag. Switching to manual thus keeps the present setting instead of jumping
        /// to some other number.
        /// </summary>
        private void SetPropertyAuto(CameraControlProperty prop, bool value)
        {
            int lPropValue;
            CameraControlFlags lFlags;
            cameraProcAmp.Get(prop, out lPropValue, out lFlags);
            cameraProcAmp.Set (prop, lPropValue, (value == true) ? CameraControlFlags.Auto : CameraControlFlags.Manual);
        }



        /// <summary>
        /// Each auto_ property maps one camera-control setting to its auto flag; writing false
        /// freezes the setting at its current value.
        /// </summary>
        [MemberVisible]
		public bool auto_pan { 
			get {  return GetPropertyAuto (CameraControlProperty.Pan); } 
			set {  SetPropertyAuto (CameraControlProperty.Pan, value); }
		}

        [MemberVisible]
		public bool auto_exposure { 
			get {  return GetPropertyAuto (CameraControlProperty.Exposure); } 
			set {  SetPropertyAuto (CameraControlProperty.Exposure, value); }
		}

        [MemberVisible]
		public bool auto_focus { 
			get {  return GetPropertyAuto (CameraControlProperty.Focus); } 
			set {  SetPropertyAuto (CameraControlProperty.Focus, value); }
		}

        [MemberVisible]
		public bool auto_iris { 
			get {  return GetPropertyAuto (CameraControlProperty.Iris); } 
			set {  SetPropertyAuto (CameraControlProperty.Iris, value); }
		}

        [MemberVisible]
		public bool auto_roll { 
			get {  return GetPropertyAuto (CameraControlProperty.Roll); } 
			set {  SetPropertyAuto (CameraControlProperty.Roll, value); }
		}

        [MemberVisible]
		public bool auto_tilt { 
			get {  return GetPropertyAuto (CameraControlProperty.Tilt); } 
			set {  SetPropertyAuto (CameraControlProperty.Tilt, value); }
		}

        [MemberVisible]
		public bool auto_zoom { 
			get {  return GetPropertyAuto (CameraControlProperty.Zoom); } 
			set {  SetPropertyAuto (CameraControlProperty.Zoom, value); }
		}


        /// <summary>
        /// Each int property reads the live value and writes through the clamping setter, which
        /// also leaves the setting in manual mode. For example, assigning zoom after auto_zoom =
        /// true turns auto zoom back off.
        /// </summary>
        [MemberVisible]
        public int pan
        {
            get { return GetProperty(CameraControlProperty.Pan); }
            set { SetProperty(CameraControlProperty.Pan, value); }
        }

        [MemberVisible]
        public int exposure
        {
            get { return GetProperty(CameraControlProperty.Exposure); }
            set { SetProperty(CameraControlProperty.Exposure, value); }
        }

        [MemberVisible]
        public int focus
        {
            get { return GetProperty(CameraControlProperty.Focus); }
            set { SetProperty(CameraControlProperty.Focus, value); }
        }

        [MemberVisible]
        public int iris
        {
            get { return GetProperty(CameraControlProperty.Iris); }
            set { SetProperty(CameraControlProperty.Iris, value); }
        }

        [MemberVisible]
        public int roll
        {
            get { return GetProperty(CameraControlProperty.Roll); }
            set { SetProperty(CameraControlProperty.Roll, value); }
        }

        [MemberVisible]
        public int tilt
        {
            get { return GetProperty(CameraControlProperty.Tilt); }
            set { SetProperty(CameraControlProperty.Tilt, value); }
        }

        [MemberVisible]
        public int zoom
        {
            get { return GetProperty(CameraControlProperty.Zoom); }
            set { SetProperty(CameraControlProperty.Zoom, value); }
        }



        /// <summary>
        /// This uses the same clamping as the camera-control overload, but against IAMVideoProcAmp;
        /// C# picks this overload because the argument is a VideoProcAmpProperty. Example: with a
        /// brightness range of -64..64, a request of 100 is sent as 64.
        /// </summary>
        private void SetProperty(VideoProcAmpProperty prop, int value)
        {
            int lMin, lMax, lSteppingDelta, lDefault;
            VideoProcAmpFlags lFlags;
            this.videoProcAmp.GetRange(prop, out lMin, out lMax, out lSteppingDelta, out lDefault, out lFlags);

            if (value < lMin)
                value = lMin;
            if (value > lMax)
                value = lMax;
            this.videoProcAmp.Set(prop, value, VideoProcAmpFlags.Manual);      
        }

        /// <summary>
        /// Returns the raw current value whatever the mode; the flags are discarded.
        /// </summary>
        private int GetProperty(VideoProcAmpProperty prop)
        {
            int value;
            VideoProcAmpFlags lFlags;
            videoProcAmp.Get(prop, out value, out lFlags);
            return value;
        }


        /// <summary>
        /// Like the camera overload, this is true only for an exact Auto flag.
        /// </summary>
        private bool GetPropertyAuto(VideoProcAmpProperty prop)
        {
            int value;
            VideoProcAmpFlags lFlags;
            videoProcAmp.Get(prop, out value, out lFlags);
            return lFlags == VideoProcAmpFlags.Auto;
        }

        /// <summary>
        /// Reads then rewrites the current value so that only the auto/manual flag changes.
        /// </summary>
        private void SetPropertyAuto(VideoProcAmpProperty prop, bool value)
        {
            int lPropValue;
            VideoProcAmpFlags lFlags;
            videoProcAmp.Get(prop, out lPropValue, out lFlags);
            videoProcAmp.Set (prop, lPropValue, (value == true) ? VideoProcAmpFlags.Auto : VideoProcAmpFlags.Manual);
        }



        /// <summary>
        /// The video-proc-amp auto_ properties mirror the camera ones but go through videoProcAmp,
        /// so they depend only on that interface being present.
        /// </summary>
        [MemberVisible]
		public bool auto_brightness { 
			get {  return GetPropertyAuto (VideoProcAmpProperty.Brightness); } 
			set {  SetPropertyAuto (VideoProcAmpProperty.Brightness, value); }
		}

        [MemberVisible]
		public bool auto_contrast { 
			get {  return GetPropertyAuto (VideoProcAmpProperty.Contrast); } 
			set {  SetPropertyAuto (VideoProcAmpProperty.Contrast, value); }
		}

        [MemberVisible]
		public bool auto_hue { 
			get {  return GetPropertyAuto (VideoProcAmpProperty.Hue); } 
			set {  SetPropertyAuto (VideoProcAmpProperty.Hue, value); }
		}

        [MemberVisible]
		public bool auto_saturation { 
			get {  return GetPropertyAuto (VideoProcAmpProperty.Saturation); } 
			set {  SetPropertyAuto (VideoProcAmpProperty.Saturation, value); }
		}

        [MemberVisible]
		public bool auto_sharpness { 
			get {  return GetPropertyAuto (VideoProcAmpProperty.Sharpness); } 
			set {  SetPropertyAuto (VideoProcAmpProperty.Sharpness, value); }
		}

        [MemberVisible]
		public bool auto_gamma { 
			get {  return GetPropertyAuto (VideoProcAmpProperty.Gamma); } 
			set {  SetPropertyAuto (VideoProcAmpProperty.Gamma, value); }
		}

        [MemberVisible]
		public bool auto_colorenable { 
			get {  return GetPropertyAuto (VideoProcAmpProperty.ColorEnable); } 
			set {  SetPropertyAuto (VideoProcAmpProperty.ColorEnable, value); }
		}

        [MemberVisible]
		public bool auto_whitebalance { 
			get {  return GetPropertyAuto (VideoProcAmpProperty.WhiteBalance); } 
			set {  SetPropertyAuto (VideoProcAmpProperty.WhiteBalance, value); }
		}

        [MemberVisible]
		public bool auto_backlightcompensation { 
			get {  return GetPropertyAuto (VideoProcAmpProperty.BacklightCompensation); } 
			set {  SetPropertyAuto (VideoProcAmpProperty.BacklightCompensation, value); }
		}

        [MemberVisible]
		public bool auto_gain { 
			get {  return GetPropertyAuto (VideoProcAmpProperty.Gain); } 
			set {  SetPropertyAuto (VideoProcAmpProperty.Gain, value); }
		}


        /// <summary>
        /// These int properties clamp to the device range and force manual mode, as the camera set
        /// does; colorenable is handled as a plain int like the rest.
        /// </summary>
        [MemberVisible]
        public int brightness
        {
            get { return GetProperty(VideoProcAmpProperty.Brightness); }
            set { SetProperty(VideoProcAmpProperty.Brightness, value); }
        }

        [MemberVisible]
        public int contrast
        {
            get { return GetProperty(VideoProcAmpProperty.Contrast); }
            set { SetProperty(VideoProcAmpProperty.Contrast, value); }
        }

        [MemberVisible]
        public int hue
        {
            get { return GetProperty(VideoProcAmpProperty.Hue); }
            set { SetProperty(VideoProcAmpProperty.Hue, value); }
        }

        [MemberVisible]
        public int saturation
        {
            get { return GetProperty(VideoProcAmpProperty.Saturation); }
            set { SetProperty(VideoProcAmpProperty.Saturation, value); }
        }

        [MemberVisible]
        public int sharpness
        {
            get { return GetProperty(VideoProcAmpProperty.Sharpness); }
            set { SetProperty(VideoProcAmpProperty.Sharpness, value); }
        }

        [MemberVisible]
        public int gamma
        {
            get { return GetProperty(VideoProcAmpProperty.Gamma); }
            set { SetProperty(VideoProcAmpProperty.Gamma, value); }
        }

        [MemberVisible]
        public int colorenable
        {
            get { return GetProperty(VideoProcAmpProperty.ColorEnable); }
            set { SetProperty(VideoProcAmpProperty.ColorEnable, value); }
        }

        [MemberVisible]
        public int whitebalance
        {
            get { return GetProperty(VideoProcAmpProperty.WhiteBalance); }
            set { SetProperty(VideoProcAmpProperty.WhiteBalance, value); }
        }

        [MemberVisible]
        public int backlightcompensation
        {
            get { return GetProperty(VideoProcAmpProperty.BacklightCompensation); }
            set { SetProperty(VideoProcAmpProperty.BacklightCompensation, value); }
        }

        [MemberVisible]
        public int gain
        {
            // Like every getter here, this makes a live device call each time; the class caches no
            // value.
            get { return GetProperty(VideoProcAmpProperty.Gain); }
            set { SetProperty(VideoProcAmpProperty.Gain, value); }
        }




    }


}
