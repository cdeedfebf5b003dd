% Video: writes ten 64x48 frames with vidsave/vidwriteframe (lossless PNG in AVI), opens the
% file with vidopen, reads every frame, seeks to 0.5 s and reads the frame there.
import "Quasar.Video.dll"

print "cameras: ", numel(vidcamlist())
out = vidsave("clip.avi", {encoder:="png", frame_width:=64, frame_height:=48, avg_frame_rate:=10, video_bit_rate:=400000, gop_size:=1})
for k = 0..9
    frame = cube[uint8](48, 64, 3)
    frame[0, 0, 0] = 20 * k
    frame[47, 63, 2] = 255 - k
    vidwriteframe(out, k / 10, frame)
endfor
out = 0 % releasing the stream closes the file
st = vidopen("clip.avi")
print "opened: ", st.frame_width, "x", st.frame_height, ", ", st.num_frames, " frames, codec ", st.codec
n = 0
while vidreadframe(st)
    n = n + 1
endwhile
print "frames read: ", n
vidseek(st, 0.5)
ok = vidreadframe(st)
f = st.rgb_data
print "after seek: ", ok, ", pts ", st.pts, ", frame ", size(f), ", pixels ", f[0, 0, 0], " ", f[47, 63, 2]
