using Quasar.Computations;
using Quasar.TypeSystem;
using Xunit;

namespace Quasar.Tests
{
	public class TypeStringTests
	{
		[Theory]
		[InlineData("scalar")]
		[InlineData("int8")]
		[InlineData("cscalar'double")]
		[InlineData("vec3")]
		[InlineData("ivec4")]
		[InlineData("cube{4}")]
		[InlineData("mat[int8](3,3)")]
		[InlineData("cube{5}[scalar'half|scalar]'const")]
		[InlineData("vec[??]")]
		[InlineData("[__device__ (scalar,vec)->scalar]")]
		public void TypeStringsRoundTrip(string typeString)
		{
			var type = QTypeInfo.Parse(typeString, null, null, true);
			Assert.Equal(typeString, type.ToString());
			Assert.Equal(type, QTypeInfo.Parse(type.ToString(), null, null, true));
		}

		[Fact]
		public void SizesAndKinds()
		{
			var v = QTypeInfo.Parse("vec(3)");
			Assert.Equal(QValue.Types.QVT_MATRIX, v.typeSpec);
			Assert.Equal(3, v.typeLength);
			Assert.Equal(new[] { 1, 3 }, v.InferMatrixSize());
			Assert.Equal(new[] { 3, 4 }, QTypeInfo.Parse("mat(3,4)").fixedMatrixSize);
			Assert.IsType<ConstrainedMatrixTypeInfo>(QTypeInfo.Parse("vec(100)"));
			Assert.Equal(QValue.Types.QVT_COMPLEXMATRIX, QTypeInfo.Parse("vec[cscalar]").typeSpec);
			Assert.Equal(QValue.Types.QVT_CELLMATRIX, QTypeInfo.Parse("vec[string]").typeSpec);
			Assert.Equal(QValue.Types.QVT_SCALAR, QTypeInfo.Parse("vec1").typeSpec);
			Assert.Throws<TypeParserException>(() => QTypeInfo.Parse("scalar'bogus"));
			Assert.Throws<TypeParserException>(() => QTypeInfo.Parse("nosuchtype", null, null, true));
		}

		[Theory]
		[InlineData("scalar", "int", TypeComparisonResult.Comply)]
		[InlineData("int", "scalar", TypeComparisonResult.NeedsToBeInteger)]
		[InlineData("vec", "vec3", TypeComparisonResult.Comply)]
		[InlineData("vec3", "vec4", TypeComparisonResult.LengthMismatch)]
		[InlineData("mat", "cube", TypeComparisonResult.DimensionsOversize)]
		[InlineData("mat(3,3)", "mat(3,4)", TypeComparisonResult.SizeMismatch)]
		[InlineData("vec[int8]", "vec[uint8]", TypeComparisonResult.TypeParameterMismatch)]
		[InlineData("cscalar", "scalar", TypeComparisonResult.Comply)]
		[InlineData("scalar", "cscalar", TypeComparisonResult.TypeMismatch)]
		[InlineData("scalar'half|scalar", "scalar", TypeComparisonResult.Comply)]
		[InlineData("??", "mat", TypeComparisonResult.Comply)]
		public void SpecificationMatching(string spec, string actual, TypeComparisonResult expected)
		{
			Assert.Equal(expected, QTypeInfo.Parse(spec).SpecificationMatches(QTypeInfo.Parse(actual)));
			Assert.Equal(expected, QTypeInfo.Parse(actual).CompareToSpecification(QTypeInfo.Parse(spec)));
		}
	}
}
