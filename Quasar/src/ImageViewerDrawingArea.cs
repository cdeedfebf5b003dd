using Gtk;
using Gdk;
using OpenTK;
using System.Drawing.Imaging;

using Quasar.Computations.Math;
using Quasar.GUI;
using Quasar.Runtime.GUI.Drawing;
