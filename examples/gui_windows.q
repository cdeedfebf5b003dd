% Opens the runtime's image viewer and plot window and a UI form with an OpenGL display;
% each loads its toolbar icons from the assembly's resources. plot and form take a variable
% argument list. Run under Xvfb: xvfb-run -a.
import "Quasar.UI.dll"
imshow(ones(16,16))
x = linspace(0,1,16)
p = plot(x, x.^2)
frm = form("title")
d1 = frm.add_display()
gl = d1.create_opengl_renderer()
frm.show()
print "windows opened"
