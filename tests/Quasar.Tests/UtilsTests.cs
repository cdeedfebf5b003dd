using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AltSerialize;
using Quasar.Computations;
using Quasar.Computations.Runtime.Dynamic;
using Quasar.Utils;
using Xunit;
using Decoder = Quasar.Utils.Compress.LZMA.Decoder;
using Encoder = Quasar.Utils.Compress.LZMA.Encoder;

namespace Quasar.Tests
{
	public class UtilsTests
	{
		public class Node
		{
			public string name;
			public Node next;
			public double[] values;
			public List<int> list = new List<int>();
			public Dictionary<string, object> dict = new Dictionary<string, object>();
			[NonSerialized] public int skipped = 5;
		}

		public class Custom : IAltSerializable
		{
			public int x;
			public string s;
			public void Serialize(AltSerializer serializer) { serializer.Write(x); serializer.Write(s); }
			public void Deserialize(AltSerializer deserializer) { x = deserializer.ReadInt32(); s = deserializer.ReadString(); }
		}

		public static string Generic<R, T, S>(int x) { return typeof(R).Name + typeof(T).Name + typeof(S).Name + x; }

		[Fact]
		public void SerializationRoundTrip()
		{
			var node = new Node { name = "a", values = new[] { 1.5, -2 } };
			node.next = new Node { name = "b", next = node, skipped = 9 };
			node.list.Add(3);
			node.dict["k"] = "v";
			node.dict["c"] = new Custom { x = 42, s = "own" };

			var stream = new MemoryStream();
			var serializer = new AltSerializer(stream);
			serializer.Serialize(node);
			serializer.WriteVarLen(300);
			stream.Position = 0;
			var deserializer = new AltSerializer(stream);
			var copy = (Node)deserializer.Deserialize(typeof(Node));

			Assert.Equal("a", copy.name);
			Assert.Same(copy, copy.next.next);
			Assert.Equal(new[] { 1.5, -2 }, copy.values);
			Assert.Equal(new List<int> { 3 }, copy.list);
			Assert.Equal("v", copy.dict["k"]);
			Assert.Equal(42, ((Custom)copy.dict["c"]).x);
			Assert.Equal(5, copy.next.skipped);
			Assert.Equal(300u, deserializer.ReadVarLen());
		}

		[Fact]
		public void LzmaRoundTrip()
		{
			byte[] data = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Range(0, 2000).Select(i => "line " + (i % 37) + ";")));
			var compressed = new MemoryStream();
			var encoder = new Encoder();
			encoder.SetDefaultCoderProperties();
			encoder.WriteCoderProperties(compressed);
			encoder.Code(new MemoryStream(data), compressed, -1, -1, null);
			Assert.True(compressed.Length < data.Length / 4);

			compressed.Position = 0;
			byte[] properties = new byte[5];
			compressed.Read(properties, 0, 5);
			var decoder = new Decoder();
			decoder.SetDecoderProperties(properties);
			var output = new MemoryStream();
			decoder.Code(compressed, output, compressed.Length - 5, data.Length, null);
			Assert.Equal(data, output.ToArray());
		}

		[Fact]
		public void OrderedDictionaryKeepsOrder()
		{
			var dict = new OrderedDictionary<string, int>();
			dict["z"] = 1;
			dict["a"] = 2;
			dict.Add("m", 3);
			dict.Remove("a");
			dict["q"] = 4;
			dict.RenameKey("z", "y");
			Assert.Equal(new[] { "y", "m", "q" }, dict.Keys.ToArray());
			Assert.Equal(new[] { 1, 3, 4 }, dict.Values.ToArray());
			Assert.Equal(2, dict.IndexOf("q"));
		}

		[Fact]
		public void ShapeHelpers()
		{
			Assert.Equal(1, CoreUtils.CountDims(new[] { 5, 1, 1 }));
			Assert.Equal(1, CoreUtils.CountDims(new[] { 1, 5, 1 }));
			Assert.Equal(2, CoreUtils.CountDims(new[] { 4, 2, 1 }));
			Assert.Equal(3, CoreUtils.CountDims(new[] { 1, 3, 4 }));
			Assert.Equal(24, new[] { 2, 3, 4 }.Prod());
			Assert.Equal(new[] { 4, 6 }, CoreUtils.PointwiseProd(new[] { 2, 3 }, new[] { 2, 2 }));
			Assert.Equal("1x5", CoreUtils.FormatDimensions(new[] { 1, 5, 1 }, 1));

			// permuting a 2x3x4 array to 4x2x3: output dimension i reads source dimension newDim[i]
			int[] newDims, strides;
			CoreUtils.CalcShuffleDimStrides(new[] { 2, 3, 4 }, new[] { 2, 0, 1 }, out newDims, out strides);
			Assert.Equal(new[] { 4, 2, 3 }, newDims);
			Assert.Equal(new[] { 1, 12, 4 }, strides);

			var sb = new StringBuilder();
			var fmt = new CoreUtils.DefaultMatrixFormatter(sb, new[] { '[', ']' });
			fmt.BeginDim(); fmt.BeginDim(); fmt.NextElem("1"); fmt.Separator(); fmt.NextElem("2"); fmt.EndDim();
			fmt.Separator(); fmt.BeginDim(); fmt.NextElem("3"); fmt.Separator(); fmt.NextElem("4"); fmt.EndDim(); fmt.EndDim();
			Assert.Equal("[[1, 2], [3, 4]]", sb.ToString());
		}

		[Fact]
		public void FastMethodInvokerMatchesTypeParametersByName()
		{
			var handler = FastMethodInvoker.InstantiateStaticRTSGenericMethod(typeof(UtilsTests), "Generic", typeof(int), typeof(string), typeof(byte));
			Assert.Equal("Int32ByteString7", handler(null, 7));
			var newArray = FastMethodInvoker.InstantiateStaticGenericMethod(typeof(Enumerable), "Repeat", typeof(double));
			Assert.Equal(new[] { 2.5, 2.5 }, (IEnumerable<double>)newArray(null, 2.5, 2));
		}

		/// <summary>
		/// RemoveDeadClauseInCNF drops a clause that holds a literal and its negation, and only such
		/// a clause: in (x || y) && (!x || z) the two clauses merely share x, and both stay (the
		/// counts of x and !x ran across the clauses and cancelled, and !x || z was dropped).
		/// </summary>
		[Fact]
		public void DeadClauseRemovalInCnfLooksAtOneClauseAtATime()
		{
			var x = new Quasar.Compiler.Logic.BooleanExpr(Quasar.Compiler.Expressions.ExpressionTreeNodeUtils.MakeVariableRef("x"));
			var y = new Quasar.Compiler.Logic.BooleanExpr(Quasar.Compiler.Expressions.ExpressionTreeNodeUtils.MakeVariableRef("y"));
			var z = new Quasar.Compiler.Logic.BooleanExpr(Quasar.Compiler.Expressions.ExpressionTreeNodeUtils.MakeVariableRef("z"));
			var notX = Quasar.Compiler.Logic.BooleanExpr.CreateNot(x);
			var cnf = Quasar.Compiler.Logic.BooleanExpr.CreateAnd(Quasar.Compiler.Logic.BooleanExpr.CreateOr(x, y), Quasar.Compiler.Logic.BooleanExpr.CreateOr(notX, z));
			Assert.Equal("(x || y) && (!x || z)", cnf.RemoveDeadClauseInCNF().ToString());
			cnf = Quasar.Compiler.Logic.BooleanExpr.CreateAnd(Quasar.Compiler.Logic.BooleanExpr.CreateOr(x, notX), y);
			Assert.Equal("y", cnf.RemoveDeadClauseInCNF().ToString());
		}
	}
}
