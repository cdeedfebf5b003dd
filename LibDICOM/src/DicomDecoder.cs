using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DicomImageViewer
{
	/// <summary>
	/// Reads a DICOM file (part 10 files with the "DICM" preamble, and old files without it) in
	/// explicit or implicit VR little endian: the header as "GGGGEEEE//Name:Value" strings, the image
	/// size and depth, and the pixel data.
	/// </summary>
	public class DicomDecoder
	{
		const string ImplicitVRLittleEndian = "1.2.840.10008.1.2";
		const string ExplicitVRLittleEndian = "1.2.840.10008.1.2.1";

		/// <summary>
		/// Name and VR of the tags that the header lists by name (the VR serves implicit VR files).
		/// </summary>
		static readonly Dictionary<uint, string[]> tagNames = new Dictionary<uint, string[]>
		{
			{ 0x00020010, new[] { "UI", "Transfer Syntax UID" } },
			{ 0x00080016, new[] { "UI", "SOP Class UID" } },
			{ 0x00080018, new[] { "UI", "SOP Instance UID" } },
			{ 0x00080020, new[] { "DA", "Study Date" } },
			{ 0x00080060, new[] { "CS", "Modality" } },
			{ 0x00080070, new[] { "LO", "Manufacturer" } },
			{ 0x00100010, new[] { "PN", "Patient's Name" } },
			{ 0x00100020, new[] { "LO", "Patient ID" } },
			{ 0x00180050, new[] { "DS", "Slice Thickness" } },
			{ 0x00200013, new[] { "IS", "Instance Number" } },
			{ 0x00280002, new[] { "US", "Samples per Pixel" } },
			{ 0x00280004, new[] { "CS", "Photometric Interpretation" } },
			{ 0x00280010, new[] { "US", "Rows" } },
			{ 0x00280011, new[] { "US", "Columns" } },
			{ 0x00280030, new[] { "DS", "Pixel Spacing" } },
			{ 0x00280100, new[] { "US", "Bits Allocated" } },
			{ 0x00280101, new[] { "US", "Bits Stored" } },
			{ 0x00280102, new[] { "US", "High Bit" } },
			{ 0x00280103, new[] { "US", "Pixel Representation" } },
			{ 0x00281050, new[] { "DS", "Window Center" } },
			{ 0x00281051, new[] { "DS", "Window Width" } },
			{ 0x00281052, new[] { "DS", "Rescale Intercept" } },
			{ 0x00281053, new[] { "DS", "Rescale Slope" } },
		};

		readonly bool headerOnly;
		string fileName;
		byte[] pixelBytes;

		/// <summary>Header entries, "GGGGEEEE//Name:Value".</summary>
		public List<string> dicomInfo = new List<string>();
		public int width, height, bitsAllocated, samplesPerPixel;
		TypeOfDicomFile typeofDicomFile;

		/// <param name="headerOnly">true: read the header only, and keep no pixel data</param>
		public DicomDecoder(bool headerOnly)
		{
			this.headerOnly = headerOnly;
		}

		/// <summary>
		/// Setting the file name reads the file.
		/// </summary>
		public string DicomFileName
		{
			get { return fileName; }
			set
			{
				fileName = value;
				Read(File.ReadAllBytes(value));
			}
		}

		void Read(byte[] b)
		{
			dicomInfo.Clear();
			width = height = bitsAllocated = -1;
			samplesPerPixel = 1;
			pixelBytes = null;

			int pos = 0;
			bool explicitVR = true;
			if(b.Length >= 132 && Encoding.ASCII.GetString(b, 128, 4) == "DICM")
			{
				typeofDicomFile = TypeOfDicomFile.Dicom3File;
				pos = 132;
			}
			else
			{
				typeofDicomFile = TypeOfDicomFile.DicomOldTypeFile;
				explicitVR = b.Length > 5 && char.IsUpper((char)b[4]) && char.IsUpper((char)b[5]);
			}

			while(pos + 8 <= b.Length)
			{
				uint tag = ((uint)BitConverter.ToUInt16(b, pos) << 16) | BitConverter.ToUInt16(b, pos + 2);
				// The meta information (group 0002) is always explicit VR.
				bool expl = explicitVR || (tag >> 16) == 2;
				string vr;
				long len;
				pos = ReadLength(b, pos + 4, expl, tag, out vr, out len);

				if(tag == 0x7FE00010)
				{
					if(!headerOnly)
					{
						long n = len == 0xFFFFFFFF ? b.Length - pos : Math.Min(len, b.Length - pos);
						pixelBytes = new byte[n];
						Array.Copy(b, pos, pixelBytes, 0, n);
					}
					dicomInfo.Add(string.Format("{0:X8}//Pixel Data:{1} bytes", tag, len == 0xFFFFFFFF ? b.Length - pos : len));
					break;
				}
				if(len == 0xFFFFFFFF)
				{
					pos = SkipSequence(b, pos, expl);
					continue;
				}
				if(pos + len > b.Length)
					throw new ApplicationException(string.Format("DICOM element ({0:X4},{1:X4}) runs past the end of '{2}'", tag >> 16, tag & 0xFFFF, fileName));

				string value = FormatValue(b, pos, (int)len, vr);
				pos += (int)len;

				if(tag == 0x00020010)
				{
					string ts = value.TrimEnd('\0', ' ');
					if(ts == ImplicitVRLittleEndian)
						explicitVR = false;
					else if(ts == ExplicitVRLittleEndian)
						explicitVR = true;
					else
						typeofDicomFile = TypeOfDicomFile.DicomUnknownTransferSyntax;
				}
				else if(tag == 0x00280010) height = int.Parse(value);
				else if(tag == 0x00280011) width = int.Parse(value);
				else if(tag == 0x00280100) bitsAllocated = int.Parse(value);
				else if(tag == 0x00280002) samplesPerPixel = int.Parse(value);

				if(vr != "SQ")
				{
					string[] info;
					string name = tagNames.TryGetValue(tag, out info) ? info[1] : "---";
					dicomInfo.Add(string.Format("{0:X8}//{1}:{2}", tag, name, value.TrimEnd('\0', ' ')));
				}
			}
			if(typeofDicomFile == TypeOfDicomFile.DicomUnknownTransferSyntax && !headerOnly)
				throw new ApplicationException(string.Format("'{0}': only explicit and implicit VR little endian DICOM files can be read", fileName));
		}

		/// <summary>Reads the VR and the value length after a tag; returns the position of the value.</summary>
		static int ReadLength(byte[] b, int pos, bool explicitVR, uint tag, out string vr, out long len)
		{
			string[] info;
			if(explicitVR && (tag >> 16) != 0xFFFE)
			{
				vr = Encoding.ASCII.GetString(b, pos, 2);
				if(vr == "OB" || vr == "OW" || vr == "OF" || vr == "SQ" || vr == "UT" || vr == "UN" || vr == "OD" || vr == "OL" || vr == "UC" || vr == "UR")
				{
					len = BitConverter.ToUInt32(b, pos + 4);
					return pos + 8;
				}
				len = BitConverter.ToUInt16(b, pos + 2);
				return pos + 4;
			}
			vr = tagNames.TryGetValue(tag, out info) ? info[0] : "UN";
			len = BitConverter.ToUInt32(b, pos);
			return pos + 4;
		}

		/// <summary>Skips a sequence (or item) of undefined length; returns the position after its delimiter.</summary>
		static int SkipSequence(byte[] b, int pos, bool explicitVR)
		{
			while(pos + 8 <= b.Length)
			{
				uint tag = ((uint)BitConverter.ToUInt16(b, pos) << 16) | BitConverter.ToUInt16(b, pos + 2);
				string vr;
				long len;
				pos = ReadLength(b, pos + 4, explicitVR, tag, out vr, out len);
				if(tag == 0xFFFEE0DD || tag == 0xFFFEE00D)
					return pos;
				if(len == 0xFFFFFFFF)
					pos = SkipSequence(b, pos, explicitVR);
				else
					pos += (int)len;
			}
			return pos;
		}

		static string FormatValue(byte[] b, int pos, int len, string vr)
		{
			switch(vr)
			{
				case "US": return len >= 2 ? BitConverter.ToUInt16(b, pos).ToString() : "";
				case "SS": return len >= 2 ? BitConverter.ToInt16(b, pos).ToString() : "";
				case "UL": return len >= 4 ? BitConverter.ToUInt32(b, pos).ToString() : "";
				case "SL": return len >= 4 ? BitConverter.ToInt32(b, pos).ToString() : "";
				case "FL": return len >= 4 ? BitConverter.ToSingle(b, pos).ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
				case "FD": return len >= 8 ? BitConverter.ToDouble(b, pos).ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
				case "OB": case "OW": case "OF": case "OD": case "OL": case "UN": case "SQ":
					return string.Format("{0} bytes", len);
				default: return Encoding.ASCII.GetString(b, pos, len);
			}
		}

		void CheckPixels()
		{
			if(pixelBytes == null)
				throw new ApplicationException(string.Format("'{0}' holds no pixel data", fileName));
		}

		/// <summary>The pixel data as bytes, one per sample.</summary>
		public void GetPixels8(ref byte[] pixels)
		{
			CheckPixels();
			pixels = (byte[])pixelBytes.Clone();
		}

		/// <summary>The pixel data as 16-bit little endian samples.</summary>
		public void GetPixels16(ref ushort[] pixels)
		{
			CheckPixels();
			pixels = new ushort[pixelBytes.Length / 2];
			Buffer.BlockCopy(pixelBytes, 0, pixels, 0, pixels.Length * 2);
		}
	}
}
