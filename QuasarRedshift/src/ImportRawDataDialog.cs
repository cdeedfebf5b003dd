/*
 * Imports raw binary image data from a file into the debugger session and optionally shows it as
 * an image. A nested Settings object holds the encoding parameters: pixel format, element type,
 * width, height, header offset, slice count and gap between slices. It is kept in a static field,
 * so values carry over between dialog instances. SaveSettings copies the widgets into it and
 * LoadSettings copies it back. Preview and DoImport both save the settings first and then call
 * LoadData, which reads the file through the computation library. Each releases the loaded value
 * in a finally block once it has been shown or imported.
 */
using System;

using Gtk;
using Mono.Unix;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Redshift.Core;
using Quasar.Redshift.GUI;
using Quasar.Redshift.GUI.Visualization;
using Quasar.TypeSystem;

namespace Quasar.Redshift
{
	/// <summary>
	/// Gtk dialog whose widget tree is built by hand in Build. The fields below are the widgets
	/// that Build creates; the methods only read and write the combo boxes, entries, spin button
	/// and check boxes among them.
	/// </summary>
	public class ImportRawDataDialog : Gtk.Dialog
	{
		private HBox hbox1;
		private VBox vbox2;
		private Frame frame1;
		private Alignment GtkAlignment2;
		private HBox hbox2;
		private Label label1;
		private FileChooserButton fileChooser;
		private Label GtkLabel2;
		private Frame frame2;
		private Alignment GtkAlignment3;
		private Table table1;
		private ComboBox cmbDatatype;
		private ComboBox cmbPixelFormat;
		private Label label10;
		private Label label11;
		private Label label12;
		private Label label2;
		private Label label3;
		private Label label4;
		private Label label5;
		private Label label6;
		private Label label7;
		private Label label8;
		private Label label9;
		private SpinButton spNumSlices;
		private Entry tbHeight;
		private Entry tbOffset;
		private Entry tbWidth;
		private Entry txtImageGap;
		private Label GtkLabel5;
		private VBox vbox3;
		private Frame frame3;
		private Alignment GtkAlignment4;
		private Table table3;
		private CheckButton chkCellMatrix;
		private CheckButton chkImshow;
		private CheckButton chkLittleEndian;
		private Label GtkLabel8;
		private Frame frame4;
		private Alignment previewBox;
		private Label lblPreview;
		private Button btPreview;
		private Button buttonCancel;
		private Button buttonOk;

		/// <summary>
		/// Element type names offered in the data type combo. The order matters: LoadSettings turns
		/// a stored name back into a combo index with Array.IndexOf on this array. It relies on the
		/// constructor having appended the names in this same order. The selected text is later
		/// passed unchanged to fread as its type argument.
		/// </summary>
		private readonly string[] dataTypes = new string[] {
			"float32",
			"float64",
			"int8", 
			"int16", 
			"int32", 
			"int64", 
			"uint8", 
			"uint16", 
			"uint32", 
			"uint64"   
		};
		/// <summary>
		/// Pixel layouts offered in the pixel format combo, in the same order as the combo entries.
		/// LoadData turns "RGB" into 3 values per pixel and "RGBA" into 4. Any other text,
		/// including "grayscale" or no selection, counts as 1.
		/// </summary>
		private readonly string[] pixelFormats = new string[] {
			"grayscale", 
			"RGB",
			"RGBA"
		};

		/// <summary>
		/// The order of steps here is required. Build must run first because it creates the combos
		/// and entries. The combos must be filled before LoadSettings runs, because LoadSettings
		/// selects entries by index into those lists. LoadSettings then copies the static settings
		/// into the widgets, so the dialog reopens with the last values used by Preview or
		/// DoImport.
		/// </summary>
		public ImportRawDataDialog ()
		{
            Build();

			// Prepopulate combo boxes
			foreach (string s in this.dataTypes) 
			{
				// ComboBox.NewText in Build makes a text combo, so AppendText adds one row per
				// name, and row i matches dataTypes[i].
				cmbDatatype.AppendText (s);
			}
			foreach (string s in this.pixelFormats)
			{
				cmbPixelFormat.AppendText (s);
			}

            // Reuses the main window's icon so the dialog matches the application window.
            this.Icon = RedshiftCore.MainWindow.Window.Icon;

			// Only the Clicked handler does preview work. The button is also registered in Build
			// as an action widget with response id 0, so a click emits that response as well.
			btPreview.Clicked += this.btPreview_Clicked;

            // Load settings
            LoadSettings(settings);
		}

        /// <summary>
        /// Plain container for the import parameters. Width and height are in pixels. The two byte
        /// counts are positions in the file, not in the decoded data. numSlices is how many images
        /// of width by height are read one after another.
        /// </summary>
        public class Settings
        {
            public string pixelFormat, dataType;
            public int imageWidth, imageHeight;
            
            /// <summary>
            /// bytesOffsetFirstPixel is skipped once before the first slice. bytesImageGap is
            /// skipped between consecutive slices only, never before the first or after the last.
            /// With 3 slices, the gap is skipped twice.
            /// </summary>
            public int bytesOffsetFirstPixel, bytesImageGap;
            public int numSlices;

            public bool littleEndian;
            public bool asCellMatrix;
            public bool showImage;
		    /// <summary>
		    /// Set only by SaveSettings. LoadSettings ignores it while it is null or empty, so on
		    /// the first use the file chooser starts with no file selected.
		    /// </summary>
		    public string fileName;
        };

		/// <summary>
		/// Static, so it is shared by every instance of the dialog and survives after one is
		/// closed. The initial values match the defaults Build writes into the entries: 256 by 256
		/// float32 grayscale, no offset, one slice, no gap. fileName is left null.
		/// </summary>
		private static Settings settings = new Settings {
            pixelFormat = "grayscale",
            dataType = "float32",
            imageWidth = 256,
            imageHeight = 256,
            bytesOffsetFirstPixel = 0,
            numSlices = 1,
            bytesImageGap = 0,
            littleEndian = true,
            asCellMatrix = false,
            showImage = true };

		/// <summary>
		/// Loads the file with the current settings and shows the result in the preview pane. Each
		/// step can stop early with an error message: no file chosen, invalid numeric input, no
		/// debugger session, or data the image visualizer cannot handle. Clicking again with new
		/// settings replaces the image in the existing viewer instead of adding a second widget.
		/// </summary>
		void btPreview_Clicked (object sender, EventArgs e)
		{		
			// The chooser reports null when nothing is selected. In that case the method stops
			// before validation, so no settings are saved.
			if (fileChooser.Filename == null) 
			{
				RedshiftCore.System.ShowErrorMsg(Catalog.GetString("Preview"), Catalog.GetString("Please select a file to preview first!"), this);
				return;
			}

			// ValidateInput shows its own message and focuses the bad entry, so this only needs to
			// return.
			if (!ValidateInput())
				return;
			
            // Saving must follow validation, because SaveSettings uses int.Parse, which throws on
            // text that ValidateInput rejects. It must come before LoadData, which reads the
            // static settings and not the widgets.
            settings = SaveSettings();

            // Called outside the try block. If LoadData throws, there is no value yet for the
            // finally block to release.
            var data = LoadData(fileChooser.Filename);
            try
            {
                // Both conditions must hold before anything is shown. There must be an active
                // debugger session, and the image visualizer must accept the loaded value as an
                // image. The cast to Matrix below relies on the second check.
                if (RedshiftCore.Debugger.GetCurrentSession () != null &&
                    new ImageVisualizer().CanHandle(data, VisualizerTypes.Image))
                {
                    // previewBox is an Alignment, so it holds at most one child. After the first
                    // successful preview, that child is the viewer created below and is reused.
                    var viewer = previewBox.Child;
                    if (viewer == null)
                    {
                        previewBox.Add(new Runtime.GUI.ImageViewer.ImageViewerWidget((Matrix)data, true, true));                                
                    }
                    else
                    {
                        ((Runtime.GUI.ImageViewer.ImageViewerWidget)viewer).Image = (Matrix)data;
                    }
                } else
                {
                    RedshiftCore.System.ShowErrorMsg(Catalog.GetString("Preview"), Catalog.GetString("The image viewer could not handle this data!"), this);
                }
            } finally
            {
                // The loaded value is released on every path: shown, rejected with a message, or
                // after an exception.
                CoreLibrary.Release(data);
            }
        }

	    /// <summary>
	    /// Accepts only text that int.TryParse can read whose value is at least min and, when max
	    /// is given, strictly below max. For example, with min 1 and max 65536, "65535" passes,
	    /// "65536" and "0" fail, and "12px" fails to parse. A null max means no upper bound.
	    /// </summary>
	    bool ValidateIntegerEntry(Entry entry, int min, int? max)
	    {
	        int val;
            return int.TryParse(entry.Text, out val) && val >= min && (!max.HasValue || (max.HasValue && (val < max)));
        }

        /// <summary>
        /// Checks width, height, offset and gap in that order and stops at the first failure. Each
        /// failure shows a message with no parent window and moves focus to the bad entry. The
        /// slice count is not checked here, since it comes from a numeric spin button limited to 0
        /// to 65536.
        /// </summary>
        public bool ValidateInput()
        {
            // Width and height use the same bounds: at least 1 and below 65536.
            if (!ValidateIntegerEntry(tbWidth, 1, 65536))
            {
               RedshiftCore.System.ShowErrorMsg(Title, Catalog.GetString("Image width must be integer and between 1 and 65536!"), null);
				this.tbWidth.GrabFocus ();
                return false;
            }

            if (!ValidateIntegerEntry(tbHeight, 1, 65536))
            {
                RedshiftCore.System.ShowErrorMsg(Title, Catalog.GetString("Image height must be integer and between 1 and 65536!"), null);
				this.tbHeight.GrabFocus();
				return false;
            }
			
			// Offset and gap only need to be non-negative integers; they have no upper bound here.
			if (!ValidateIntegerEntry(tbOffset, 0, null))
			{
			    RedshiftCore.System.ShowErrorMsg(Title, Catalog.GetString("Byte offset must be integer and >= 0!"), null);
				this.tbOffset.GrabFocus();
				return false;
			}

			if (!ValidateIntegerEntry(txtImageGap, 0, null))
			{
			    RedshiftCore.System.ShowErrorMsg(Title, Catalog.GetString("Image gap must be integer and >= 0!"), null);
				this.txtImageGap.GrabFocus();
				return false;
            }
			
			return true;
		}

        /// <summary>
        /// Moves the file position forward by a byte count relative to where it is now, using
        /// fgetpos and fsetpos. For example, at position 100 with bytes 16 it moves to 116. Zero is
        /// a no-op, so the default offset and gap of 0 cost no calls.
        /// </summary>
        void fseek(QValue fileHandle, int bytes)
        {
            if (bytes != 0)
                CoreLibrary.fsetpos(fileHandle, (QValue)(CoreLibrary.fgetpos(fileHandle).ToInt64() + bytes));
        }

        /// <summary>
        /// Builds a 1 by N row vector of the given numbers in the computation engine's current
        /// scalar type. LoadData uses it for size vectors passed to fread and for the one-element
        /// slice index. For example, vec(256, 256, 3) gives the 1 by 3 vector [256 256 3].
        /// </summary>
        static QValue vec(params double[] vals)
        {
            var cengine = CoreLibrary.ComputationEngine;
            Array converted;

            // The stored values must match the engine's scalar type. With single precision, the
            // doubles are cast to float first. With double precision, they are used as they are.
            // Any other scalar type throws NotSupportedException.
            switch (cengine.TypeEnvironment.ScalarType)
            {
                case ScalarTypes.Single:
                    converted = GenericTypes.Cast(vals, typeof(float));
                    break;
                case ScalarTypes.Double:
                    converted = vals;
                    break;
                default:
                    throw new NotSupportedException();
            }

            // The last argument holds the dimensions, one row and vals.Length columns.
            return (QValue)cengine.MatrixFactory.New(AllocationFlags.None, converted, new int[] {
                1,
                vals.Length,
            });
        }

        /// <summary>
        /// Performs the import. It saves the current widget values to the static settings, reads
        /// the file, and hands the result to the debugger under the file name. If "Show image" is
        /// checked, it also displays the result. It does not call ValidateInput or check for a
        /// chosen file itself, so the entries must already hold integers or SaveSettings throws.
        /// </summary>
        public void DoImport()
        {
            // The settings are saved before loading because LoadData reads only the static
            // settings.
            settings = SaveSettings();

            var data = LoadData(fileChooser.Filename);
            try
            {
				// The data is imported before it is displayed, so it reaches the session even if
				// the display step below throws.
				RedshiftCore.Debugger.ImportData (fileChooser.Filename, data);

            	// Show the data
                if (settings.showImage)
                {
                    // Uses the same session and visualizer test as the preview. Here, failing it
                    // throws InvalidOperationException to the caller instead of showing a message;
                    // the finally block still releases the data.
                    if (RedshiftCore.Debugger.GetCurrentSession() != null &&
                        new ImageVisualizer().CanHandle(data, VisualizerTypes.Image))
                    {
                        // The second argument is a Matrix built from an empty float array with a
                        // one-element dimension array.
                        RedshiftCore.Debugger.Helpers.imshow(data, (QValue)new Matrix(new float[0], new int[1]));
                    }
                    else
                        throw new InvalidOperationException ("The image viewer could not handle this data!");
                }
            } finally
            {
                // The loaded value is released after import and display, or after an exception in
                // either.
                CoreLibrary.Release(data);
            }
        }

        /// <summary>
        /// Reads one or more raw images from the file chosen in the dialog, using the static
        /// settings. It opens the chooser's current file in binary mode rather than the fileName
        /// argument. The result has one of three shapes. A single slice is read as one array sized
        /// height by width by channels. Several slices go into one preallocated numSlices by height
        /// by width*channels array. In cell mode, each slice becomes a separate array in a cell.
        /// The caller owns the returned value and must release it.
        /// </summary>
        public QValue LoadData(string fileName)
        {
            // The mode "rb" opens the file for binary reading. The handle is closed in the finally
            // block on every path, including when a read throws.
            var fileHandle = CoreLibrary.fopen((QValue)fileChooser.Filename, (QValue)"rb");
            // All temporaries start as QValue.Empty so the finally block can pass every one of
            // them to Release, including those the branch taken never assigns.
            QValue tmp = QValue.Empty, tmp2 = QValue.Empty, res;
            QValue vecY = QValue.Empty, vecX = QValue.Empty, m = QValue.Empty;

            try
            {
                // Move to initial position
                fseek(fileHandle, settings.bytesOffsetFirstPixel);

                // Read data
                int numPixels = 1;
                // Number of stored values per pixel. For example, 256 by 256 RGB means each image
                // row holds 768 values.
                switch (settings.pixelFormat)
                {
                    case "RGB": numPixels = 3; break;
                    case "RGBA": numPixels = 4; break;
                }

                // Non-cell mode has two paths. A single slice is read in one call. Several slices
                // are copied into one 3-D array.
                if (!settings.asCellMatrix)
                {
                    if (settings.numSlices == 1)
                    {
                        // The size vector for a single slice is [height width channels]. For
                        // grayscale the last entry is 1.
                        tmp = vec(settings.imageHeight, settings.imageWidth, numPixels);
                        res = CoreLibrary.fread(fileHandle, tmp, (QValue)settings.dataType);
                    } else
                    {
                        var cengine = CoreLibrary.ComputationEngine;
                        var factory = cengine.MatrixFactory;

                        // For several slices, each read uses the size [1 height width*channels],
                        // so it fits the shape of one slice of the result array. For example, 256
                        // by 256 RGB gives [1 256 768].
                        tmp = vec(1.0, settings.imageHeight, settings.imageWidth * numPixels);
                        // vecX holds the column indices 0 to width*channels-1, one per value in a
                        // row. For 256 RGB pixels that is 768 points from 0 to 767.
                        vecX = (QValue)factory.Linspace(AllocationFlags.None, cengine.FltType, 
                                                        0, settings.imageWidth * numPixels - 1, settings.imageWidth * numPixels);
                        // vecY holds the row indices 0 to height-1, with one point per row.
                        vecY =
                                (QValue)
                                factory.Linspace(AllocationFlags.None, cengine.FltType, 0, settings.imageHeight - 1,
                                                 settings.imageHeight);

                        // Result array of size numSlices by height by width*channels, in the
                        // engine's float type. Each slice is written into its own index along the
                        // first dimension.
                        res = (QValue)factory.Alloc(AllocationFlags.None, cengine.FltType,
                                                    settings.numSlices, settings.imageHeight,
                                                    settings.imageWidth*numPixels);
                        // One-element index vector. The loop overwrites its single entry with the
                        // current slice number, so the same object serves every iteration.
                        m = vec(0.0); 

                        // Each iteration sets the slice index, reads one slice, copies it into res
                        // at [n, all rows, all columns], releases the slice just read, and then
                        // skips the gap when another slice follows. With 3 slices, for example,
                        // the gap is skipped after slices 0 and 1 only.
                        for (int n = 0; n < settings.numSlices; n++)
                        {
                            ((Matrix)m.value).BeginWrite();
                            ((Matrix)m.value)[0] = n;

                            // The three index vectors get one extra reference per iteration before
                            // being handed to ArraySetSliceAt. The finally block releases each of
                            // them only once.
                            CoreLibrary.Addref(m);
                            CoreLibrary.Addref(vecY);
                            CoreLibrary.Addref(vecX);

                            // Read slice
                            tmp2 = CoreLibrary.fread(fileHandle, tmp, (QValue)settings.dataType);

                            // Copy data to result matrix
                            cengine.ArraySetSliceAt(res, new[] { m, vecY, vecX }, tmp2, BoundaryAccessMode.Default);

                            // Move to next image
                            if (n + 1 < settings.numSlices)
                                fseek(fileHandle, settings.bytesImageGap);

                            // Each slice read is released once its values have been copied into
                            // res, so only one slice buffer is held at a time.
                            CoreLibrary.Release(tmp2);
                        }
                    }
                } else
                {
                    // Read data as cell matrix
                    var cengine = CoreLibrary.ComputationEngine;

                    // In cell mode, the result is a cell with numSlices entries. Each slice keeps
                    // its own height by width by channels array instead of being stacked into one.
                    res = CoreLibrary.cell((QValue)settings.numSlices);
                    // Every cell entry uses the same size vector as a single-slice read, [height
                    // width channels].
                    tmp = vec(settings.imageHeight, settings.imageWidth, numPixels);

                    for (int n = 0; n < settings.numSlices; n++)
                    {
                        tmp2 = CoreLibrary.fread(fileHandle, tmp, (QValue)settings.dataType);
                        // The read slice is stored at cell index n and then released here. After
                        // this, the cell entry is the only place that keeps it.
                        cengine.ArraySetAt(res, new[] { n }, tmp2, BoundaryAccessMode.Default);
                        CoreLibrary.Release(tmp2);

                        // Move to next image
                        if (n + 1 < settings.numSlices)
                            fseek(fileHandle, settings.bytesImageGap);
                    }
                }

                // res is not released in the finally block. Ownership passes to the caller, which
                // releases it in Preview or DoImport.
                return res;
            } finally
            {
                // Runs on every path, including after a failed read. It closes the file and drops
                // the temporaries, while res stays with the caller.
                CoreLibrary.fclose(fileHandle);
                CoreLibrary.Release(tmp);
                CoreLibrary.Release(vecY);
                CoreLibrary.Release(vecX);
                CoreLibrary.Release(m);
            }
        }

        /// <summary>
        /// Builds a new Settings object from the current widget values; the callers assign it to
        /// the static field. int.Parse throws FormatException or OverflowException on text that is
        /// not a valid integer, so ValidateInput should pass first. ActiveText is the selected
        /// combo string, or null when nothing is selected.
        /// </summary>
        public Settings SaveSettings()
        {
            // This local shadows the static field of the same name. The method changes nothing by
            // itself.
            var settings = new Settings
            {
                fileName = fileChooser.Filename,
                pixelFormat = cmbPixelFormat.ActiveText,
                dataType = cmbDatatype.ActiveText,
                imageWidth = int.Parse(tbWidth.Text),
                imageHeight = int.Parse(tbHeight.Text),
                bytesOffsetFirstPixel = int.Parse(tbOffset.Text),
                numSlices = spNumSlices.ValueAsInt,
                bytesImageGap = int.Parse(txtImageGap.Text),
                littleEndian = chkLittleEndian.Active,
                asCellMatrix = chkCellMatrix.Active,
                showImage = chkImshow.Active
            };
            return settings;
        }

        /// <summary>
        /// Copies a Settings object into the widgets. It is the reverse of SaveSettings, except
        /// that a null or empty fileName leaves the chooser as it is.
        /// </summary>
        public void LoadSettings(Settings settings)
        {
            // Skipped on the first use, since the default settings carry no file name.
            if (! String.IsNullOrEmpty(settings.fileName))
			    fileChooser.SetFilename(settings.fileName);
		
			// Array.IndexOf returns -1 for a name not found in the lists, and in Gtk an Active
			// value of -1 leaves the combo with no selection. The indices line up only because the
			// constructor appended the arrays in order before this call.
			cmbPixelFormat.Active = Array.IndexOf(pixelFormats, settings.pixelFormat);
			cmbDatatype.Active = Array.IndexOf(dataTypes, settings.dataType);
			tbWidth.Text = settings.imageWidth.ToString ();
			tbHeight.Text = settings.imageHeight.ToString();
            tbOffset.Text = settings.bytesOffsetFirstPixel.ToString();
            // The spin button clamps the value to its range of 0 to 65536.
            spNumSlices.Value = settings.numSlices;
            txtImageGap.Text = settings.bytesImageGap.ToString();
            chkLittleEndian.Active = settings.littleEndian;
            chkCellMatrix.Active = settings.asCellMatrix;
            chkImshow.Active = settings.showImage;
        }

        /// <summary>
        /// Builds the whole widget tree. On the left are the Source, Encoding and Options frames
        /// stacked vertically. On the right is the Preview frame, which holds previewBox. The
        /// action area holds Preview, Cancel and OK. The constructor calls this before anything
        /// touches the widgets, and the method ends by showing the dialog.
        /// </summary>
        protected virtual void Build()
        {
            // Performs the Stetic GUI setup for this window before any widgets are created.
            global::Stetic.Gui.Initialize(this);
            this.Name = "Quasar.Redshift.ImportRawDataDialog";
            this.Title = Catalog.GetString("Import RAW data");
            this.WindowPosition = WindowPosition.Center;

            // The dialog's built-in content area. The single hbox1 built below is added to it.
            VBox dialogVBox = this.VBox;
            dialogVBox.Name = "dialog1_VBox";
            dialogVBox.BorderWidth = 2;

            // Horizontal split: vbox2 with the settings goes on the left, and frame4 with the
            // preview goes on the right.
            this.hbox1 = new HBox();
            this.hbox1.Name = "hbox1";
            this.hbox1.Spacing = 6;

            // Left column with the Source, Encoding and Options frames at positions 0, 1 and 2.
            // None of them expands.
            this.vbox2 = new VBox();
            this.vbox2.Name = "vbox2";
            this.vbox2.Spacing = 6;

            // Source frame
            this.frame1 = new Frame();
            this.frame1.Name = "frame1";
            this.frame1.ShadowType = ShadowType.None;
            this.GtkAlignment2 = new Alignment(0f, 0f, 1f, 1f);
            this.GtkAlignment2.Name = "GtkAlignment2";
            this.GtkAlignment2.LeftPadding = 12;
            this.hbox2 = new HBox();
            this.hbox2.Name = "hbox2";
            this.hbox2.Spacing = 6;
            this.hbox2.BorderWidth = 6;
            this.label1 = new Label();
            this.label1.Name = "label1";
            this.label1.LabelProp = Catalog.GetString("File name:");
            this.hbox2.Add(this.label1);
            Box.BoxChild label1Child = (Box.BoxChild)this.hbox2[this.label1];
            label1Child.Position = 0;
            label1Child.Expand = false;
            label1Child.Fill = false;
            this.fileChooser = new FileChooserButton(Catalog.GetString("Select a File"), FileChooserAction.Open);
            this.fileChooser.Name = "fileChooser";
            this.hbox2.Add(this.fileChooser);
            Box.BoxChild fileChooserChild = (Box.BoxChild)this.hbox2[this.fileChooser];
            fileChooserChild.Position = 1;
            this.GtkAlignment2.Add(this.hbox2);
            this.frame1.Add(this.GtkAlignment2);
            this.GtkLabel2 = new Label();
            this.GtkLabel2.Name = "GtkLabel2";
            this.GtkLabel2.LabelProp = Catalog.GetString("<b>Source</b>");
            this.GtkLabel2.UseMarkup = true;
            this.frame1.LabelWidget = this.GtkLabel2;
            this.vbox2.Add(this.frame1);
            Box.BoxChild frame1Child = (Box.BoxChild)this.vbox2[this.frame1];
            frame1Child.Position = 0;
            frame1Child.Expand = false;
            frame1Child.Fill = false;

            // Encoding frame
            this.frame2 = new Frame();
            this.frame2.Name = "frame2";
            this.frame2.ShadowType = ShadowType.None;
            this.GtkAlignment3 = new Alignment(0f, 0f, 1f, 1f);
            this.GtkAlignment3.Name = "GtkAlignment3";
            this.GtkAlignment3.LeftPadding = 12;
            // Seven rows by three columns. Column 0 holds the captions, column 1 the inputs and
            // column 2 the unit labels. The rows are, in order: pixel format, data type, width,
            // height, offset, slice count and gap. Child attach values left unset default to row 0
            // and column 0, which is how the pixel format combo and its caption land on row 0.
            this.table1 = new Table(7, 3, false);
            this.table1.Name = "table1";
            this.table1.RowSpacing = 6;
            this.table1.ColumnSpacing = 6;

            // Text combos, so the constructor can fill them with AppendText.
            this.cmbDatatype = ComboBox.NewText();
            this.cmbDatatype.Name = "cmbDatatype";
            this.table1.Add(this.cmbDatatype);
            Table.TableChild cmbDatatypeChild = (Table.TableChild)this.table1[this.cmbDatatype];
            cmbDatatypeChild.TopAttach = 1;
            cmbDatatypeChild.BottomAttach = 2;
            cmbDatatypeChild.LeftAttach = 1;
            cmbDatatypeChild.RightAttach = 2;
            cmbDatatypeChild.XOptions = AttachOptions.Fill;
            cmbDatatypeChild.YOptions = AttachOptions.Fill;

            this.cmbPixelFormat = ComboBox.NewText();
            this.cmbPixelFormat.Name = "cmbPixelFormat";
            this.table1.Add(this.cmbPixelFormat);
            Table.TableChild cmbPixelFormatChild = (Table.TableChild)this.table1[this.cmbPixelFormat];
            cmbPixelFormatChild.LeftAttach = 1;
            cmbPixelFormatChild.RightAttach = 2;
            cmbPixelFormatChild.XOptions = AttachOptions.Fill;
            cmbPixelFormatChild.YOptions = AttachOptions.Fill;

            this.label10 = new Label();
            this.label10.Name = "label10";
            this.label10.Xalign = 1f;
            this.label10.LabelProp = Catalog.GetString("pixels");
            this.table1.Add(this.label10);
            Table.TableChild label10Child = (Table.TableChild)this.table1[this.label10];
            label10Child.TopAttach = 3;
            label10Child.BottomAttach = 4;
            label10Child.LeftAttach = 2;
            label10Child.RightAttach = 3;
            label10Child.XOptions = AttachOptions.Fill;
            label10Child.YOptions = AttachOptions.Fill;

            this.label11 = new Label();
            this.label11.Name = "label11";
            this.label11.Xalign = 1f;
            this.label11.LabelProp = Catalog.GetString("bytes");
            this.table1.Add(this.label11);
            Table.TableChild label11Child = (Table.TableChild)this.table1[this.label11];
            label11Child.TopAttach = 4;
            label11Child.BottomAttach = 5;
            label11Child.LeftAttach = 2;
            label11Child.RightAttach = 3;
            label11Child.XOptions = AttachOptions.Fill;
            label11Child.YOptions = AttachOptions.Fill;

            this.label12 = new Label();
            this.label12.Name = "label12";
            this.label12.Xalign = 1f;
            this.label12.LabelProp = Catalog.GetString("bytes");
            this.table1.Add(this.label12);
            Table.TableChild label12Child = (Table.TableChild)this.table1[this.label12];
            label12Child.TopAttach = 6;
            label12Child.BottomAttach = 7;
            label12Child.LeftAttach = 2;
            label12Child.RightAttach = 3;
            label12Child.XOptions = AttachOptions.Fill;
            label12Child.YOptions = AttachOptions.Fill;

            this.label2 = new Label();
            this.label2.Name = "label2";
            this.label2.Xalign = 1f;
            this.label2.LabelProp = Catalog.GetString("Pixel format:");
            this.table1.Add(this.label2);
            Table.TableChild label2Child = (Table.TableChild)this.table1[this.label2];
            label2Child.XOptions = AttachOptions.Fill;
            label2Child.YOptions = AttachOptions.Fill;

            this.label3 = new Label();
            this.label3.Name = "label3";
            this.label3.Xalign = 1f;
            this.label3.LabelProp = Catalog.GetString("Data type:");
            this.table1.Add(this.label3);
            Table.TableChild label3Child = (Table.TableChild)this.table1[this.label3];
            label3Child.TopAttach = 1;
            label3Child.BottomAttach = 2;
            label3Child.XOptions = AttachOptions.Fill;
            label3Child.YOptions = AttachOptions.Fill;

            this.label4 = new Label();
            this.label4.Name = "label4";
            this.label4.Xalign = 1f;
            this.label4.LabelProp = Catalog.GetString("Image width:");
            this.table1.Add(this.label4);
            Table.TableChild label4Child = (Table.TableChild)this.table1[this.label4];
            label4Child.TopAttach = 2;
            label4Child.BottomAttach = 3;
            label4Child.XOptions = AttachOptions.Fill;
            label4Child.YOptions = AttachOptions.Fill;

            this.label5 = new Label();
            this.label5.Name = "label5";
            this.label5.Xalign = 1f;
            this.label5.LabelProp = Catalog.GetString("Image height:");
            this.table1.Add(this.label5);
            Table.TableChild label5Child = (Table.TableChild)this.table1[this.label5];
            label5Child.TopAttach = 3;
            label5Child.BottomAttach = 4;
            label5Child.XOptions = AttachOptions.Fill;
            label5Child.YOptions = AttachOptions.Fill;

            this.label6 = new Label();
            this.label6.Name = "label6";
            this.label6.Xalign = 1f;
            this.label6.LabelProp = Catalog.GetString("Offset to the first pixel:");
            this.table1.Add(this.label6);
            Table.TableChild label6Child = (Table.TableChild)this.table1[this.label6];
            label6Child.TopAttach = 4;
            label6Child.BottomAttach = 5;
            label6Child.XOptions = AttachOptions.Fill;
            label6Child.YOptions = AttachOptions.Fill;

            this.label7 = new Label();
            this.label7.Name = "label7";
            this.label7.Xalign = 1f;
            this.label7.LabelProp = Catalog.GetString("Number of images/slices:");
            this.table1.Add(this.label7);
            Table.TableChild label7Child = (Table.TableChild)this.table1[this.label7];
            label7Child.TopAttach = 5;
            label7Child.BottomAttach = 6;
            label7Child.XOptions = AttachOptions.Fill;
            label7Child.YOptions = AttachOptions.Fill;

            this.label8 = new Label();
            this.label8.Name = "label8";
            this.label8.Xalign = 1f;
            this.label8.LabelProp = Catalog.GetString("Gap between images:");
            this.table1.Add(this.label8);
            Table.TableChild label8Child = (Table.TableChild)this.table1[this.label8];
            label8Child.TopAttach = 6;
            label8Child.BottomAttach = 7;
            label8Child.XOptions = AttachOptions.Fill;
            label8Child.YOptions = AttachOptions.Fill;

            this.label9 = new Label();
            this.label9.Name = "label9";
            this.label9.Xalign = 1f;
            this.label9.LabelProp = Catalog.GetString("pixels");
            this.table1.Add(this.label9);
            Table.TableChild label9Child = (Table.TableChild)this.table1[this.label9];
            label9Child.TopAttach = 2;
            label9Child.BottomAttach = 3;
            label9Child.LeftAttach = 2;
            label9Child.RightAttach = 3;
            label9Child.XOptions = AttachOptions.Fill;
            label9Child.YOptions = AttachOptions.Fill;

            // Range 0 to 65536 in steps of 1, starting at 1. Its integer value becomes
            // Settings.numSlices.
            this.spNumSlices = new SpinButton(0, 65536, 1);
            this.spNumSlices.CanFocus = true;
            this.spNumSlices.Name = "spNumSlices";
            this.spNumSlices.Adjustment.PageIncrement = 10;
            this.spNumSlices.ClimbRate = 1;
            this.spNumSlices.Numeric = true;
            this.spNumSlices.Value = 1;
            this.table1.Add(this.spNumSlices);
            Table.TableChild spNumSlicesChild = (Table.TableChild)this.table1[this.spNumSlices];
            spNumSlicesChild.TopAttach = 5;
            spNumSlicesChild.BottomAttach = 6;
            spNumSlicesChild.LeftAttach = 1;
            spNumSlicesChild.RightAttach = 2;
            spNumSlicesChild.XOptions = AttachOptions.Fill;
            spNumSlicesChild.YOptions = AttachOptions.Fill;

            this.tbHeight = new Entry();
            this.tbHeight.CanFocus = true;
            this.tbHeight.Name = "tbHeight";
            this.tbHeight.Text = Catalog.GetString("256");
            this.tbHeight.IsEditable = true;
            this.tbHeight.InvisibleChar = '●';
            this.table1.Add(this.tbHeight);
            Table.TableChild tbHeightChild = (Table.TableChild)this.table1[this.tbHeight];
            tbHeightChild.TopAttach = 3;
            tbHeightChild.BottomAttach = 4;
            tbHeightChild.LeftAttach = 1;
            tbHeightChild.RightAttach = 2;
            tbHeightChild.XOptions = AttachOptions.Fill;
            tbHeightChild.YOptions = AttachOptions.Fill;

            this.tbOffset = new Entry();
            this.tbOffset.CanFocus = true;
            this.tbOffset.Name = "tbOffset";
            this.tbOffset.Text = Catalog.GetString("0");
            this.tbOffset.IsEditable = true;
            this.tbOffset.InvisibleChar = '●';
            this.table1.Add(this.tbOffset);
            Table.TableChild tbOffsetChild = (Table.TableChild)this.table1[this.tbOffset];
            tbOffsetChild.TopAttach = 4;
            tbOffsetChild.BottomAttach = 5;
            tbOffsetChild.LeftAttach = 1;
            tbOffsetChild.RightAttach = 2;
            tbOffsetChild.XOptions = AttachOptions.Fill;
            tbOffsetChild.YOptions = AttachOptions.Fill;

            this.tbWidth = new Entry();
            this.tbWidth.CanFocus = true;
            this.tbWidth.Name = "tbWidth";
            this.tbWidth.Text = Catalog.GetString("256");
            this.tbWidth.IsEditable = true;
            this.tbWidth.InvisibleChar = '●';
            this.table1.Add(this.tbWidth);
            Table.TableChild tbWidthChild = (Table.TableChild)this.table1[this.tbWidth];
            tbWidthChild.TopAttach = 2;
            tbWidthChild.BottomAttach = 3;
            tbWidthChild.LeftAttach = 1;
            tbWidthChild.RightAttach = 2;
            tbWidthChild.XOptions = AttachOptions.Fill;
            tbWidthChild.YOptions = AttachOptions.Fill;

            this.txtImageGap = new Entry();
            this.txtImageGap.CanFocus = true;
            this.txtImageGap.Name = "txtImageGap";
            this.txtImageGap.Text = Catalog.GetString("0");
            this.txtImageGap.IsEditable = true;
            this.txtImageGap.InvisibleChar = '●';
            this.table1.Add(this.txtImageGap);
            Table.TableChild txtImageGapChild = (Table.TableChild)this.table1[this.txtImageGap];
            txtImageGapChild.TopAttach = 6;
            txtImageGapChild.BottomAttach = 7;
            txtImageGapChild.LeftAttach = 1;
            txtImageGapChild.RightAttach = 2;
            txtImageGapChild.XOptions = AttachOptions.Fill;
            txtImageGapChild.YOptions = AttachOptions.Fill;

            this.GtkAlignment3.Add(this.table1);
            this.frame2.Add(this.GtkAlignment3);
            this.GtkLabel5 = new Label();
            this.GtkLabel5.Name = "GtkLabel5";
            this.GtkLabel5.LabelProp = Catalog.GetString("<b>Encoding</b>");
            this.GtkLabel5.UseMarkup = true;
            this.frame2.LabelWidget = this.GtkLabel5;
            this.vbox2.Add(this.frame2);
            Box.BoxChild frame2Child = (Box.BoxChild)this.vbox2[this.frame2];
            frame2Child.Position = 1;
            frame2Child.Expand = false;
            frame2Child.Fill = false;

            // Options frame
            this.vbox3 = new VBox();
            this.vbox3.Name = "vbox3";
            this.vbox3.Spacing = 6;
            this.frame3 = new Frame();
            this.frame3.Name = "frame3";
            this.frame3.ShadowType = ShadowType.None;
            this.GtkAlignment4 = new Alignment(0f, 0f, 1f, 1f);
            this.GtkAlignment4.Name = "GtkAlignment4";
            this.GtkAlignment4.LeftPadding = 12;
            // One row of three equal columns: "As cell matrix", "Little-endian encoding" and "Show
            // image", from left to right.
            this.table3 = new Table(1, 3, true);
            this.table3.Name = "table3";
            this.table3.RowSpacing = 6;
            this.table3.ColumnSpacing = 6;

            this.chkCellMatrix = new CheckButton();
            this.chkCellMatrix.CanFocus = true;
            this.chkCellMatrix.Name = "chkCellMatrix";
            this.chkCellMatrix.Label = Catalog.GetString("As cell matrix");
            this.chkCellMatrix.DrawIndicator = true;
            this.chkCellMatrix.UseUnderline = true;
            this.table3.Add(this.chkCellMatrix);
            Table.TableChild chkCellMatrixChild = (Table.TableChild)this.table3[this.chkCellMatrix];
            chkCellMatrixChild.YOptions = AttachOptions.Fill;

            this.chkImshow = new CheckButton();
            this.chkImshow.CanFocus = true;
            this.chkImshow.Name = "chkImshow";
            this.chkImshow.Label = Catalog.GetString("Show image");
            this.chkImshow.Active = true;
            this.chkImshow.DrawIndicator = true;
            this.chkImshow.UseUnderline = true;
            this.table3.Add(this.chkImshow);
            Table.TableChild chkImshowChild = (Table.TableChild)this.table3[this.chkImshow];
            chkImshowChild.LeftAttach = 2;
            chkImshowChild.RightAttach = 3;
            chkImshowChild.YOptions = AttachOptions.Fill;

            this.chkLittleEndian = new CheckButton();
            // Made insensitive, so the box stays checked and the user cannot change it. Its value
            // still goes through SaveSettings and LoadSettings.
            this.chkLittleEndian.Sensitive = false;
            this.chkLittleEndian.CanFocus = true;
            this.chkLittleEndian.Name = "chkLittleEndian";
            this.chkLittleEndian.Label = Catalog.GetString("Little-endian encoding");
            this.chkLittleEndian.Active = true;
            this.chkLittleEndian.DrawIndicator = true;
            this.chkLittleEndian.UseUnderline = true;
            this.table3.Add(this.chkLittleEndian);
            Table.TableChild chkLittleEndianChild = (Table.TableChild)this.table3[this.chkLittleEndian];
            chkLittleEndianChild.LeftAttach = 1;
            chkLittleEndianChild.RightAttach = 2;
            chkLittleEndianChild.YOptions = AttachOptions.Fill;

            this.GtkAlignment4.Add(this.table3);
            this.frame3.Add(this.GtkAlignment4);
            this.GtkLabel8 = new Label();
            this.GtkLabel8.Name = "GtkLabel8";
            this.GtkLabel8.LabelProp = Catalog.GetString("<b>Options</b>");
            this.GtkLabel8.UseMarkup = true;
            this.frame3.LabelWidget = this.GtkLabel8;
            this.vbox3.Add(this.frame3);
            Box.BoxChild frame3Child = (Box.BoxChild)this.vbox3[this.frame3];
            frame3Child.Position = 0;
            frame3Child.Expand = false;
            frame3Child.Fill = false;
            this.vbox2.Add(this.vbox3);
            Box.BoxChild vbox3Child = (Box.BoxChild)this.vbox2[this.vbox3];
            vbox3Child.Position = 2;
            vbox3Child.Expand = false;
            vbox3Child.Fill = false;
            this.hbox1.Add(this.vbox2);
            Box.BoxChild vbox2Child = (Box.BoxChild)this.hbox1[this.vbox2];
            vbox2Child.Position = 0;
            vbox2Child.Expand = false;
            vbox2Child.Fill = false;

            // Preview frame
            this.frame4 = new Frame();
            this.frame4.Name = "frame4";
            this.frame4.ShadowType = ShadowType.None;
            // previewBox is the container that the Preview handler fills with the image viewer. As
            // an Alignment it holds a single child, which the handler reuses on later previews.
            this.previewBox = new Alignment(0f, 0f, 1f, 1f);
            this.previewBox.Name = "previewBox";
            this.previewBox.LeftPadding = 12;
            this.frame4.Add(this.previewBox);
            this.lblPreview = new Label();
            this.lblPreview.Name = "lblPreview";
            this.lblPreview.LabelProp = Catalog.GetString("<b>Preview</b>");
            this.lblPreview.UseMarkup = true;
            this.frame4.LabelWidget = this.lblPreview;
            this.hbox1.Add(this.frame4);
            Box.BoxChild frame4Child = (Box.BoxChild)this.hbox1[this.frame4];
            frame4Child.Position = 1;
            dialogVBox.Add(this.hbox1);
            Box.BoxChild hbox1Child = (Box.BoxChild)dialogVBox[this.hbox1];
            hbox1Child.Position = 0;
            hbox1Child.Expand = false;
            hbox1Child.Fill = false;

            // Action area
            HButtonBox actionArea = this.ActionArea;
            actionArea.Name = "dialog1_ActionArea";
            actionArea.Spacing = 10;
            actionArea.BorderWidth = 5;
            actionArea.LayoutStyle = ButtonBoxStyle.End;

            this.btPreview = new Button();
            this.btPreview.TooltipMarkup = "Click to update the preview";
            this.btPreview.CanFocus = true;
            this.btPreview.Name = "btPreview";
            this.btPreview.UseUnderline = true;
            this.btPreview.Label = Catalog.GetString("Preview");
            Image previewImage = new Image();
            previewImage.Pixbuf = global::Stetic.IconLoader.LoadIcon(this, "gtk-print-preview", IconSize.Menu);
            this.btPreview.Image = previewImage;
            // Registered with response id 0, which is neither Ok nor Cancel. A click emits that
            // response as well as the Clicked event the constructor handles.
            this.AddActionWidget(this.btPreview, 0);
            ButtonBox.ButtonBoxChild btPreviewChild = (ButtonBox.ButtonBoxChild)actionArea[this.btPreview];
            btPreviewChild.Expand = false;
            btPreviewChild.Fill = false;

            this.buttonCancel = new Button();
            this.buttonCancel.CanDefault = true;
            this.buttonCancel.CanFocus = true;
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.UseStock = true;
            this.buttonCancel.UseUnderline = true;
            this.buttonCancel.Label = "gtk-cancel";
            // Cancel and OK report the standard Gtk response types to whoever runs the dialog.
            this.AddActionWidget(this.buttonCancel, ResponseType.Cancel);
            ButtonBox.ButtonBoxChild buttonCancelChild = (ButtonBox.ButtonBoxChild)actionArea[this.buttonCancel];
            buttonCancelChild.Position = 1;
            buttonCancelChild.Expand = false;
            buttonCancelChild.Fill = false;

            this.buttonOk = new Button();
            this.buttonOk.CanDefault = true;
            this.buttonOk.CanFocus = true;
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.UseStock = true;
            this.buttonOk.UseUnderline = true;
            this.buttonOk.Label = "gtk-ok";
            this.AddActionWidget(this.buttonOk, ResponseType.Ok);
            ButtonBox.ButtonBoxChild buttonOkChild = (ButtonBox.ButtonBoxChild)actionArea[this.buttonOk];
            buttonOkChild.Position = 2;
            buttonOkChild.Expand = false;
            buttonOkChild.Fill = false;

            // ShowAll makes every child widget built above visible. Show then displays the dialog
            // itself.
            if (this.Child != null)
            {
                this.Child.ShowAll();
            }
            // Default size of 624 by 425 pixels.
            this.DefaultWidth = 624;
            this.DefaultHeight = 425;
            this.Show();
        }
    }
}
