/*
 * Reads DICOM files into Quasar values. run stores the computation engine in a static field, and
 * dicomread and ReadHeader use it to allocate matrices, so run has to be called before either of
 * them. dicomreadhdr and dicomread both locate the file, give it to a DicomDecoder and build a
 * header matrix from the decoder's info strings. dicomread also converts the pixel samples to
 * floats in a height × width × samplesPerPixel matrix. DICOMImage holds both matrices, looks up
 * header values by name and releases the matrices on Dispose.
 */
using System;
using System.Linq;
using System.IO;
using Quasar;
using Quasar.Computations;

#pragma warning disable 1591		// suppress warnings about undocumented elements

namespace LibDICOM
{
    public static class LibDICOM 
    {
		/// <summary>
		/// Stays null until run assigns it, and each dicomread or ReadHeader call dereferences it.
		/// </summary>
		static IComputationEngine ce;
		static IEvaluationStack es;

        public static void run(IComputationEngine ce, IEvaluationStack es)
        {
			LibDICOM.ce = ce;
			LibDICOM.es = es;
        }
        
        public static void main(QValue args)
        {
        }
        
        public static void cleanup()
        {
        }

		[QObject.MemberVisible]
		public static DICOMImage dicomread(QValue fileName)
		{
			if(fileName.type != QValue.Types.QVT_STRING)
				throw new ArgumentException("(dicomread) Argument 'filename' should be a string!");
			// This is passed by reference to LocateFile, and its contents appear only in the
			// not-found message.
			string searchDirs = string.Empty;
			string fileNameStr = fileName.ToString();
			if(!RuntimeSystem.LocateFile(ref fileNameStr, ref searchDirs))
				throw new ApplicationException(string.Format("(dicomread) error while loading bitmap: cannot find file '{0}', despite my efforts by looking in the following dirs:\n{1}!", System.IO.Path.GetFileName(fileNameStr), searchDirs));

			int width;			    // width of image
			int height;			    // height of image
			int bitsAllocated;	    // depth of image
			int samplesPerPixel;    // gray(1) or color(3) image

			// Create a class of dicom decoder
            var dicomDecoder = new DicomImageViewer.DicomDecoder(false);
            dicomDecoder.DicomFileName = fileNameStr;

			// The dimensions are read only after DicomFileName has been assigned.
			samplesPerPixel = dicomDecoder.samplesPerPixel;
			bitsAllocated = dicomDecoder.bitsAllocated;
			width = dicomDecoder.width;
			height = dicomDecoder.height;

			// Read the header

			DICOMImage result = new DICOMImage();
			ReadHeader(dicomDecoder, result);

			// Read the data and create a matrix representing it

			byte[] pixeldataByte = null;
			ushort[] pixeldataUShort = null;
			// Negative values are rejected before the product is formed. A zero dimension passes
			// and gives an empty pixel array.
			if(width < 0 || height < 0 || samplesPerPixel < 0)
				throw new ApplicationException(string.Format("(dicomread) invalid image dimensions in file '{0}'!", System.IO.Path.GetFileName(fileNameStr)));
			// The product is computed in long, so 50000 × 50000 × 1 = 2,500,000,000 is caught as
			// larger than int.MaxValue instead of wrapping.
			long pixelCount = (long)height * width * samplesPerPixel;
			if(pixelCount > int.MaxValue)
				throw new ApplicationException(string.Format("(dicomread) image dimensions too large in file '{0}'!", System.IO.Path.GetFileName(fileNameStr)));
			float [] pixels = new float [(int)pixelCount];

			// Any other bitsAllocated value matches no case and leaves every pixel at 0.
			switch(bitsAllocated)
			{
				case 8:		//handle 8b
					dicomDecoder.GetPixels8(ref pixeldataByte);
					CheckPixelDataLength(pixeldataByte, pixels.Length, fileNameStr);
					Quasar.Computations.Math.GenericTypes.Convert(pixeldataByte, 0, pixels, 0, pixels.Length);
					break;

				case 16:	//handle 16b
					dicomDecoder.GetPixels16(ref pixeldataUShort);
					CheckPixelDataLength(pixeldataUShort, pixels.Length, fileNameStr);
					Quasar.Computations.Math.GenericTypes.Convert(pixeldataUShort, 0, pixels, 0, pixels.Length);
					break;
	
				// This is read through the same byte path as 8-bit. With samplesPerPixel 3, each
				// pixel takes three consecutive bytes of the count.
				case 24:	//handle 24b
					dicomDecoder.GetPixels8(ref pixeldataByte);
					CheckPixelDataLength(pixeldataByte, pixels.Length, fileNameStr);
					Quasar.Computations.Math.GenericTypes.Convert(pixeldataByte, 0, pixels, 0, pixels.Length);
					break;
			}

            result.data = ce.MatrixFactory.New(AllocationFlags.None, pixels, dicomDecoder.height, dicomDecoder.width, dicomDecoder.samplesPerPixel);
			
			return result;
		}

		[QObject.MemberVisible]
		public static DICOMImage dicomreadhdr(QValue fileName)
		{
			if(fileName.type != QValue.Types.QVT_STRING)
				throw new ArgumentException("(dicomreadhdr) Argument 'filename' should be a string!");
			string searchDirs = string.Empty;
			string fileNameStr = fileName.ToString();
			if(!RuntimeSystem.LocateFile(ref fileNameStr, ref searchDirs))
				throw new ApplicationException(string.Format("(dicomreadhdr) error while loading bitmap: cannot find file '{0}', despite my efforts by looking in the following dirs:\n{1}!", System.IO.Path.GetFileName(fileNameStr), searchDirs));

			var dicomDecoder = new DicomImageViewer.DicomDecoder(true);
			dicomDecoder.DicomFileName = fileNameStr;

			// Read the header

			DICOMImage result = new DICOMImage();
			ReadHeader(dicomDecoder, result);

			return result;
		}

		private static void CheckPixelDataLength(Array pixeldata, int required, string fileNameStr)
		{
			// The check is skipped when nothing is required. Longer buffers are accepted because
			// Convert copies only pixels.Length values.
			if(required > 0 && (pixeldata == null || pixeldata.Length < required))
				throw new ApplicationException(string.Format("(dicomread) pixel data in file '{0}' is shorter than the image dimensions require!", System.IO.Path.GetFileName(fileNameStr)));
		}

		static void ReadHeader(DicomImageViewer.DicomDecoder dd, DICOMImage result)
		{
            // Each info string fills one row of four cells, and k advances by 4 per row.
            var tmp = new QValue[dd.dicomInfo.Count * 4];
			int k = 0;
			foreach(string s in dd.dicomInfo)
			{
				string s4, s5, s11, s12;
				ExtractStrings(s, out s4, out s5, out s11, out s12);

				// Column order is name, first four characters, next four characters, value.
				// get_header matches column 0 and returns column 3.
				tmp[k] = s4.Trim();
				tmp[k+1] = s11.Trim();
				tmp[k+2] = s12.Trim();
				tmp[k+3] = s5.Trim();
				k += 4;
			}

			result.header = ce.MatrixFactory.New(AllocationFlags.None, tmp, dd.dicomInfo.Count,4);
		}

		static void ExtractStrings(string s1, out string s4, out string s5, out string s11, out string s12)
        {
			// For "00280010//Rows:512", p is 8 and endp is 14. That gives s11 "0028", s12 "0010",
			// s4 "Rows" and s5 "512". Each entry needs at least eight characters, then "//" and a
			// colon.
			int p = s1.IndexOf("//");

			s11 = s1.Substring(0, 4);
			s12 = s1.Substring(4,4);

			int endp = s1.IndexOf(":", p + 2);
			s4 = s1.Substring(p + 2, endp-p-2);
			s5 = s1.Substring(endp + 1);
        }
    }

	[QObject.ClassVisible("qdicomimage")]
	public class DICOMImage : QObject
	{
		[MemberVisible]
		public Quasar.Computations.Math.Matrix header;
		[MemberVisible]
		public Quasar.Computations.Math.Matrix data;

		[MemberVisible]
		public QValue get_header(string name)
		{
			var pheader = header.raw_ptr<QValue>();
			// Scans the rows in order and returns the first match, or QValue.Empty when no name
			// matches.
			for(int i = 0; i < header.dim1; ++i)
			{
				if(pheader[i*4].ToString() == name)
				{
					return pheader[i*4+3];
				}
			}
			return QValue.Empty;
		}

		/// <summary>
		/// The null checks allow Dispose on an image whose data was never set, such as one from
		/// dicomreadhdr.
		/// </summary>
		public override void Dispose ()
		{
			if(header != null)
				header.Release();

			if(data != null)
				data.Release();

			base.Dispose ();
		}
	}
}

namespace DicomImageViewer
{
	/// <summary>
	/// Each member is given an explicit value from 0 to 3.
	/// </summary>
	public enum TypeOfDicomFile
	{
		NotDicom = 0,
		Dicom3File = 1,
		DicomOldTypeFile = 2,
        DicomUnknownTransferSyntax = 3
	}
}

#pragma warning restore 1591
