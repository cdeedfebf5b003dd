% LibDICOM: reads a small DICOM file (2 rows, 3 columns, 16-bit pixels) and its header.
import "LibDICOM.dll"

img = dicomread("small.dcm")
pix = img.data
print "size: ", size(pix)
print "pixels: ", pix[0, 0], " ", pix[0, 2], " ", pix[1, 2]
hdr = dicomreadhdr("small.dcm")
print "patient: ", hdr.get_header("Patient's Name")
print "rows: ", img.get_header("Rows")
