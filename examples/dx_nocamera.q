% DirectShowCam on a machine without a camera: dx_listcam() lists none and
% dx_capture(0, f) reports that the camera index is out of range.
import "DirectShowCam.dll"

function [] = on_frame(cam_index : int)
    print "frame from camera ", cam_index
end

cams = dx_listcam()
print "cameras found: ", numel(cams)
cam = dx_capture(0, on_frame)
