/*
 * Exposes camera enumeration and capture to a computation engine through DirectShow. run stores
 * the engine and its evaluation stack in static fields, which dx_listcam and dx_capture then use.
 * dx_capture checks the camera index, the callback and the engine's float type, then opens the
 * cameras. It stores one Height x Width x 3 byte buffer per camera on the returned camera object.
 * Its frame handler copies each frame into the matching buffer on the GTK main loop and then calls
 * the callback with the camera index.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

using DirectShowLib;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.TypeSystem;


namespace DirectShowCam
{
	public static class DirectShowCam
	{
    /// <summary>
    /// Both exported functions use ce, so run must be called before either of them.
    /// </summary>
    internal static IComputationEngine ce;
    internal static IEvaluationStack es;

    /// <summary>
    /// Destination comes first; Length serves as both the destination size and the byte count for
    /// Buffer.MemoryCopy.
    /// </summary>
    private unsafe static void CopyMemory(void * Destination, void * Source, int Length)
    {
      Buffer.MemoryCopy(Source, Destination, Length, Length);
    }

    public static void run(IComputationEngine ce, IEvaluationStack es)
    {
      DirectShowCam.ce = ce;
      DirectShowCam.es = es;
    }

		[QObject.MemberVisible]
    [Description(
      "Function: dx_listcam\n" +
      "\n" +
      "Returns a cell array with information about the cameras installed in the system.")]
    [return: QObject.ArgType("vec[??]")]
		public static Matrix dx_listcam()
		{
      List<DsDevice> devices = new List<DsDevice>(DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice));

      QValue[] result = new QValue[devices.Count];
      for (int i = 0; i < devices.Count; ++i) {
        QObject el = new QObject();

        el["index"]       = new QValue(i);
        el["name"]        = new QValue(devices[i].Name);
        el["device_path"] = new QValue(devices[i].DevicePath);
        
        result[i] = el;
      }

      // Returns a 1 x n row of objects; with no cameras n is 0.
      return ce.MatrixFactory.New(AllocationFlags.None, result, new int[] { 1, result.Length });
    }


    [QObject.MemberVisible]
    [Description(
      "Function: dx_capture\n" +
      "\n" +
      "Starts capturing from the specified camera.\n" +
      "\n" +
      ": function [] = dx_capture(camIndex : int, frameCaptureCallback : [?? -> ()])\n" +
      "\n" +
      "Parameters:\n" +
      "   cam_index - the index of the camera\n" +
      "   frame_capture_callback - the function to call when a new frame is captured\n")]
    [return: QObject.ArgType("qdirectshowcam")]
    public static QObject dx_capture(QValue camIndex, QValue frameCaptureCallback)
    {
      List<DsDevice> devices = new List<DsDevice>(DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice));

      int[] indices = null;

      // A scalar selects one camera and is checked against the device count; a matrix supplies
      // several indices, cast element-wise to int.
      switch (camIndex.type) {
        case QValue.Types.QVT_SCALAR: {
            int camIndex_ = camIndex.ToInt();
            if (camIndex_ < 0 || camIndex_ >= devices.Count) {
              // With three cameras the message reads (0-2); with none it reads (0--1).
              es.Push(String.Format("(dx_capture) Camera index should be in the range (0-{0})!", devices.Count - 1));
              ce.FunctionCall("error", 1);
            }
            indices = new int[] { camIndex_ };
          } break;

        case QValue.Types.QVT_MATRIX: {
            Matrix camIndex_ = (Matrix)camIndex.value;
            camIndex_.BeginRead();
            indices = (int[])GenericTypes.Cast(camIndex_.raw, typeof(int));
          } break;

        default:
          es.Push("(dx_capture) Camera index should be scalar!");
          ce.FunctionCall("error", 1);
          break;
      }

      if (frameCaptureCallback.type != QValue.Types.QVT_LAMBDAEXPRESSION) {
        es.Push("(dx_capture) Callback function expected!");
        ce.FunctionCall("error", 1);
      }
      QLambdaExpression frameCaptureCallbackFunction = (QLambdaExpression)frameCaptureCallback.value;
      FunctionTypeInfo tinfo = frameCaptureCallbackFunction.TypeInfo;

      // Zero, one or two input parameters pass; the handler invokes the callback with the camera
      // index only.
      if (tinfo.inArgTypes.Length > 2) {
        es.Push("(dx_capture) Lambda expression should have only at most two input arguments!");
        ce.FunctionCall("error", 1);
      }

      if (ce.FltType != typeof(float)) {
        es.Push("(dx_capture) Video real-time processing is only supported for single precision floating point data (for performance reasons)!");
        ce.FunctionCall("error", 1);
      }

        DirectShowCamBase cam = null;

        if (indices.Length == 1)
          cam = new DirectShowCamBase(indices[0]);
        else
          cam = new DirectShowCamBase(indices);

        // Its row pitch of 3 * Width bytes is what the frame handler copies per row.
        Matrix frameBuffer = ce.MatrixFactory.Alloc(AllocationFlags.None, typeof(byte), cam.Height, cam.Width, 3);

        // Slot 0 of this 1 x n row is frame_buffer itself, so both names share the first camera's
        // data.
        Matrix frameBuffers = ce.MatrixFactory.New(AllocationFlags.None, Quasar.Computations.Math.GenericTypes.NewArray(frameBuffer.GetType(), indices.Length), 1, indices.Length);
        frameBuffers.BeginWrite();
        frameBuffers.SetAt(0, frameBuffer);

        // Further cameras get buffers sized by the first camera's Height and Width; each local
        // reference is released once stored.
        for (int i = 1; i < indices.Length; ++i) {
          Matrix tmp = ce.MatrixFactory.Alloc(AllocationFlags.None, typeof(byte), cam.Height, cam.Width, 3);
          frameBuffers.SetAt(i, tmp);
          CoreLibrary.Release(tmp);
        }

        cam["frame_buffer"] = frameBuffer;
        cam["frame_buffers"] = frameBuffers;
        cam["frame_width"] = new QValue(cam.Width);
        cam["frame_height"] = new QValue(cam.Height);
        cam["frame_rate"] = new QValue(cam.FramesPerSecond);

        CoreLibrary.Release(frameBuffer);
        CoreLibrary.Release(frameBuffers);

        frameBuffer.BeginWrite();

        cam.OnVideoFrameCaptured += delegate(object sender, VideoFrameCapturedEventArgs args) {
              int height = cam.Height;
              int width = cam.Width;
              int pitch = 3 * width;

              int srcCamIndex = args.CamIndex;
              Matrix fb = (Matrix)frameBuffers.GetAt(srcCamIndex);

              // The copy and the callback run on the GTK main loop, not on the capture thread.
              Gtk.Application.Invoke( delegate {
						  unsafe { fixed (byte* fbData = fb.raw_ptr<byte>()) {
								byte* src = (byte*)args.DataPointer.ToPointer();
								// Rows are written bottom-up: for 640 x 480, pitch is 1920, so
								// source row 0 lands at byte 479 * 1920 = 919680, which is fb's
								// last row.
								byte* dst = fbData + (height - 1) * pitch;
								for (int y = 0; y < height; ++y) {
                  DirectShowCam.CopyMemory(dst, src, pitch);

                  dst -= pitch;
                  src += pitch;
                }
              } }

						  // The callback can read frame_buffers at this index to get the frame
						  // just copied.
						  frameCaptureCallbackFunction.Invoke(new QValue(args.CamIndex));
            });
				};

        return cam;
    }

    private static void cleanup()
    {
    }
  }
}
