using Gtk;
using Gdk;
using OpenTK;
using System.Drawing.Imaging;

using Quasar.Computations.Math;
using Quasar.Common;
using Quasar.GUI;
using Quasar.Runtime.GUI.Drawing;
