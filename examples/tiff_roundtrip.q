% TIFFIO: writes a two-page TIFF with tiffwrite and reads it back with tiffread.
import "TIFFIO.exe"

a = ones(3, 4)
a[1, 2] = 99
b = zeros(3, 4)
b[2, 3] = 250
s = cell(2)
s[0] = a
s[1] = b
tiffwrite("pages.tif", {slices:=s, bitspersample:=8})
T = tiffread("pages.tif")
sl = T.slices
print "pages: ", numel(sl)
p0 = sl[0]
p1 = sl[1]
print "page 0: ", size(p0), " sum ", sum(p0)
print "page 1: ", size(p1), " sum ", sum(p1)
print "pixels: ", p0[1, 2], " ", p0[0, 0], " ", p1[2, 3], " ", p1[0, 0]
