using Gtk;

namespace Quasar.Redshift.GUI.Widgets
{
	/// <summary>
	/// A flat button that shows only a picture, such as the close button of a document tab.
	/// Setting Image to null leaves an empty button of the same size.
	/// </summary>
	public class ImageButton : Button
	{
		readonly Gtk.Image image = new Gtk.Image();

		public ImageButton()
		{
			Relief = ReliefStyle.None;
			FocusOnClick = false;
			Add(image);
			image.Show();
		}

		/// <summary>
		/// The picture shown on the button; null shows nothing.
		/// </summary>
		public new Gdk.Pixbuf Image
		{
			get { return image.Pixbuf; }
			set { image.Pixbuf = value; }
		}
	}
}
