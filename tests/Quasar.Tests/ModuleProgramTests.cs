using System;
using System.IO;
using System.Text;
using Xunit;

namespace Quasar.Tests
{
	/// <summary>
	/// The modules as a program uses them: a .q program is written to a temporary folder and run
	/// with `mono Quasar.exe prog.q` (Quasar.exe and the module assemblies sit next to this test
	/// assembly); the tests check what the program prints.
	/// </summary>
	public class ModuleProgramTests
	{
		/// <summary>Runs the program in a fresh folder (after prepare has put its files there) and returns stdout and stderr.</summary>
		internal static string Run(string program, Action<string> prepare = null)
		{
			string dir = Programs.NewDir("quasar-prog-");
			try
			{
				File.WriteAllText(Path.Combine(dir, "prog.q"), program);
				prepare?.Invoke(dir);
				return Programs.Quasar("prog.q", dir);
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}

		[Fact]
		public void XmlDocumentIsBuiltSavedLoadedAndAMatrixReadBack()
		{
			string output = Run(@"import ""Quasar.Xml.dll""
doc = qxmlnode()
root = doc.add(""root"")
item = root.add(""item"")
item.setAttribute(""color"", ""red"")
A = [1.0, 2.0, 3.0, 4.5]
root.serialize(""A"", A)
root.serialize(""z"", 3-4.5i)
root.serialize(""Z"", [1+2i, -3.25-0.5i])
doc.save(""doc.xml"")
doc2 = qxmlnode()
doc2.load(""doc.xml"")
node = doc2.get(""/root/item"")
print ""item: "", node.name, "" color: "", node.getAttribute(""color"")
B = doc2.get(""/root"").deserialize(""A"")
print ""B = "", B
print ""z = "", doc2.get(""/root"").deserialize(""z""), "" Z = "", doc2.get(""/root"").deserialize(""Z"")
");
			Assert.Contains("item: item color: red", output);
			Assert.Contains("B = [1, 2, 3, 4.5]", output);
			// complex values are read back from the text Complex.ToString writes
			Assert.Contains("z = 3-4.5i Z = [1+2i, -3.25-0.5i]", output);
		}

		[Fact]
		public void XmlChildrenLeaveTheListWhenRemovedOrCleared()
		{
			string output = Run(@"import ""Quasar.Xml.dll""
doc = qxmlnode()
root = doc.add(""root"")
a = root.add(""a"")
b = root.add(""b"")
root.remove(a)
print ""after remove: "", numel(root.children), "" "", root.children[0].name
root.clear()
print ""after clear: "", numel(root.children)
");
			Assert.Contains("after remove: 1 b", output);
			Assert.Contains("after clear: 0", output);
		}

		[Fact]
		public void MultiPageTiffIsWrittenAndReadBack()
		{
			// every page gets the object's tags (16 bits), not only the first
			string output = Run(@"import ""TIFFIO.exe""
s = cell(12)
{!interpreted for}
for k = 0..11
    a = zeros(3, 4)
    a[1, 2] = 1000 * k + 147
    s[k] = a
endfor
tiffwrite(""pages.tif"", {slices:=s, bitspersample:=16})
T = tiffread(""pages.tif"")
sl = T.slices
p0 = sl[0]
p11 = sl[11]
print ""pages: "", numel(sl), "" size: "", size(p11), "" sums "", sum(p0), "" "", sum(p11)
print ""pixels: "", p0[1, 2], "" "", p11[1, 2], "" "", p11[0, 0]
");
			Assert.Contains("pages: 12 size: [3, 4] sums 147 11147", output);
			Assert.Contains("pixels: 147 11147 0", output);
		}

		/// <summary>An explicit VR little endian DICOM file: 2 rows, 3 columns, 16-bit pixels 1..3, 400..600.</summary>
		static void WriteSmallDicom(string file)
		{
			var ms = new MemoryStream();
			var w = new BinaryWriter(ms);
			Action<ushort, ushort, string, byte[]> el = (g, e, vr, val) =>
			{
				w.Write(g); w.Write(e); w.Write(Encoding.ASCII.GetBytes(vr));
				if (vr == "OW") { w.Write((ushort)0); w.Write((uint)val.Length); } else w.Write((ushort)val.Length);
				w.Write(val);
			};
			Func<ushort[], byte[]> u16 = v => { var b = new byte[v.Length * 2]; Buffer.BlockCopy(v, 0, b, 0, b.Length); return b; };
			w.Write(new byte[128]); w.Write(Encoding.ASCII.GetBytes("DICM"));
			el(0x0002, 0x0010, "UI", Encoding.ASCII.GetBytes("1.2.840.10008.1.2.1\0"));
			el(0x0010, 0x0010, "PN", Encoding.ASCII.GetBytes("Test^Patient"));
			el(0x0028, 0x0002, "US", u16(new ushort[] { 1 }));
			el(0x0028, 0x0010, "US", u16(new ushort[] { 2 }));
			el(0x0028, 0x0011, "US", u16(new ushort[] { 3 }));
			el(0x0028, 0x0100, "US", u16(new ushort[] { 16 }));
			el(0x7FE0, 0x0010, "OW", u16(new ushort[] { 1, 2, 3, 400, 500, 600 }));
			File.WriteAllBytes(file, ms.ToArray());
		}

		[Fact]
		public void SmallDicomFileGivesSizePixelsAndHeader()
		{
			string output = Run(@"import ""LibDICOM.dll""
img = dicomread(""small.dcm"")
pix = img.data
print ""size: "", size(pix)
print ""pixels: "", pix[0, 0], "" "", pix[0, 2], "" "", pix[1, 2]
hdr = dicomreadhdr(""small.dcm"")
print ""patient: "", hdr.get_header(""Patient's Name"")
print ""rows: "", img.get_header(""Rows"")
", dir => WriteSmallDicom(Path.Combine(dir, "small.dcm")));
			Assert.Contains("size: [2, 3]", output);
			Assert.Contains("pixels: 1 3 600", output);
			Assert.Contains("patient: Test^Patient", output);
			Assert.Contains("rows: 2", output);
		}

		[Fact]
		public void CudnnProgramReportsNoCudaDevice()
		{
			string output = Run(@"import ""Quasar.DNN.dll""
print ""cuDNN version: "", cudnn_version()
x = ones(1, 1, 4, 4)
y = zeros(size(x))
cudnn_softmax_forward(""fast"", ""instance"", 1.0, x, 0.0, y)
");
			Assert.Contains("cuDNN version: 0", output);
			Assert.Contains("cudnn_softmax_forward - cuDNN is not available: no CUDA device was found!", output);
			Assert.DoesNotContain("internal error", output);
			// the layout functions run without CUDA; their one argument is argument 1
			Assert.Contains("cudnn_nchw_tensor - argument 1 should be a matrix!", Run("import \"Quasar.DNN.dll\"\ny = cudnn_nchw_tensor(\"abc\")\n"));
		}
	}
}
