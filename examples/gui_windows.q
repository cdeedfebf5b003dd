% Opens the runtime's image viewer and plot window and a UI form with an OpenGL display;
% each loads its toolbar icons from the assembly's resources. Run under Xvfb: xvfb-run -a.
import "Quasar.UI.dll"
imshow(ones(16,16))
p = plot()
frm = form()
d1 = frm.add_display()
gl = d1.create_opengl_renderer()
frm.show()
print "windows opened"
