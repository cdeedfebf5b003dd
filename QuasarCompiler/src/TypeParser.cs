/*
 * Maps C++ type spellings from declarations onto Quasar type information and a KTypeId. Parse
 * first handles the exact spelling void*, then strips a trailing pointer star and reports it
 * through isRetVal. It next looks the name up in a table of fixed names, and finally tries the
 * regex-based handlers in the order the constructor registered them. Each TypeHandler matches its
 * pattern and hands the captured groups to its delegate; the first delegate that returns true
 * supplies the result. The parametric handlers call Parse recursively on their element type, and a
 * name that no step accepts throws ApplicationException.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Quasar.Compiler.Expressions;
using Quasar.TypeSystem;
using Quasar.Computations;

namespace Quasar.Compiler
{
	namespace Frontends.Cpp
	{
		public class TypeParser
		{
			sealed class TypeHandler
			{
				public TypeHandler(string pattern, TypeHandlerDelegate handler)
				{
					// Singleline lets . in the patterns also match newlines inside a type
					// argument.
					this.regex = new Regex(pattern, RegexOptions.Singleline | RegexOptions.Compiled);
					this.handler = handler;
				}
				
				public bool Process(string typeName, out QTypeInfo typeInfo, out KTypeId typeId)
				{
					typeInfo = null;
					typeId = KTypeId.@void;
					Match m = regex.Match(typeName);
					if (!m.Success)
						return false;
					// Group 0 is the whole match, so args holds only the capture groups in order.
					// The patterns use only named groups, which makes args[0] the a group and
					// args[1] the b group.
					string[] args = new string[m.Groups.Count - 1];
					for (int i = 0; i < args.Length; i++)
						args[i] = m.Groups[i + 1].Value;
					// A false return lets Parse move on to the next handler, even though this
					// pattern matched.
					return handler(typeName, ref typeInfo, ref typeId, args);
				}
				
				private readonly Regex regex;
				private readonly TypeHandlerDelegate handler;
			}

			delegate bool TypeHandlerDelegate(string typeName, ref QTypeInfo typeInfo, ref KTypeId typeId, params string[] args);

			readonly List<TypeHandler> typeHandlers = new List<TypeHandler>();

			public TypeParser()
			{	
				// Registration order decides precedence. int32 matches the int vector pattern,
				// while int32_t fails it because of the trailing _t and reaches intTypeHandler.
				typeHandlers.Add(new TypeHandler(@"^scalar(?<a>\d+)$", vecxTypeHandler));
				typeHandlers.Add(new TypeHandler(@"^cscalar(?<a>\d+)$", cvecxTypeHandler));
				typeHandlers.Add(new TypeHandler(@"^int(?<a>\d+)$", ivecxTypeHandler));
				typeHandlers.Add(new TypeHandler(@"^VectorBase<\s*(?<a>.+)\s*>$", ParametricVectorHandler));
				typeHandlers.Add(new TypeHandler(@"^MatrixBase<\s*(?<a>.+)\s*>$", ParametricMatrixHandler));
				typeHandlers.Add(new TypeHandler(@"^CubeBase<\s*(?<a>.+)\s*>$", ParametricCubeHandler));
				typeHandlers.Add(new TypeHandler(@"^NCubeBase<\s*(?<a>.*)\s*,\s*(?<b>\d+)\s*>$", ParametricNCubeHandler));
				typeHandlers.Add(new TypeHandler(@"^int(?<a>\d+)_t$", intTypeHandler));
				typeHandlers.Add(new TypeHandler(@"^uint(?<a>\d+)_t$", uintTypeHandler));
			}

			static bool uintTypeHandler(string typeName, ref QTypeInfo typeInfo, ref KTypeId typeId, params string[] args)
			{
				int bitDepth;
				// Only 8, 16, 32 and 64 pass, so the switch below covers every accepted width. For
				// example, uint16_t gives an integer scalar carrying the Integer_uint16 flag.
				if (!int.TryParse(args[0], out bitDepth) || !IsValidBitDepth(bitDepth))
				{
					return false;
				}
				
				var flags = QTypeInfo.Flags.Integer;

				switch (bitDepth)
				{
					case 8:
						flags |= QTypeInfo.Flags.Integer_uint8;
						break;
					case 16:
						flags |= QTypeInfo.Flags.Integer_uint16;
						break;
					case 32:
						flags |= QTypeInfo.Flags.Integer_uint32;
						break;
					case 64:
						flags |= QTypeInfo.Flags.Integer_uint64;
						break;
				}

				// The type is an integer scalar whatever the width; the width lives only in the
				// flags.
				typeId = KTypeId.iscalar;
				typeInfo = new QTypeInfo(QValue.Types.QVT_SCALAR, 0, flags, null);
				return true;
			}

			static bool intTypeHandler(string typeName, ref QTypeInfo typeInfo, ref KTypeId typeId, params string[] args)
			{
				int bitDepth;
				if (!int.TryParse(args[0], out bitDepth) || !IsValidBitDepth(bitDepth))
				{
					return false;
				}
				
				var flags = QTypeInfo.Flags.Integer;

				switch (bitDepth)
				{
					case 8:
						flags |= QTypeInfo.Flags.Integer_int8 | QTypeInfo.Flags.Integer;
						break;
					case 16:
						flags |= QTypeInfo.Flags.Integer_int16 | QTypeInfo.Flags.Integer;
						break;
					case 32:
						flags |= QTypeInfo.Flags.Integer_int32 | QTypeInfo.Flags.Integer;
						break;
					case 64:
						flags |= QTypeInfo.Flags.Integer_int64 | QTypeInfo.Flags.Integer;
						break;
				}
				
				typeId = KTypeId.iscalar;
				typeInfo = new QTypeInfo(QValue.Types.QVT_SCALAR, 0, flags, null);
				return true;
			}

			static bool IsValidBitDepth(int bitDepth)
			{
				return bitDepth == 8 || bitDepth == 16 || bitDepth == 32 || bitDepth == 64;
			}

			private bool ParametricVectorHandler(string typeName, ref QTypeInfo typeInfo, ref KTypeId typeId, params string[] args)
			{
				var of = Parse(args[0]);
				typeId = KTypeId.vec;
				// The element type is parsed recursively from the captured text, so
				// VectorBase<MatrixBase<int>> yields a one-dimensional type whose type parameter
				// is a two-dimensional type of int. An element type that cannot be mapped throws
				// from the inner Parse.
				typeInfo = new QTypeInfo(QValue.Types.QVT_MATRIX, 1) { typeParameters = new QTypeInfo[] { of } }.Normalize();
				return true;
			}
			
			private bool ParametricMatrixHandler(string typeName, ref QTypeInfo typeInfo, ref KTypeId typeId, params string[] args)
			{
				var of = Parse(args[0]);
				typeId = KTypeId.mat;
				typeInfo = new QTypeInfo(QValue.Types.QVT_MATRIX, 2) { typeParameters = new QTypeInfo[] { of } }.Normalize();
				return true;
			}
			
			private bool ParametricCubeHandler(string typeName, ref QTypeInfo typeInfo, ref KTypeId typeId, params string[] args)
			{
				var of = Parse(args[0]);
				typeId = KTypeId.cube;
				typeInfo = new QTypeInfo(QValue.Types.QVT_MATRIX, 3) { typeParameters = new QTypeInfo[] { of } }.Normalize();
				return true;
			}

			private bool ParametricNCubeHandler(string typeName, ref QTypeInfo typeInfo, ref KTypeId typeId, params string[] args)
			{
				int cubeDepth;
				// Dimension counts from 4 to 16 are accepted, so NCubeBase<scalar, 5> gives a
				// five-dimensional type, while 3 or 17 rejects the match. The KTypeId is cube for
				// every accepted count.
				if (!int.TryParse(args[1], out cubeDepth) || cubeDepth < 4 || cubeDepth > 16)
					return false;

				var of = Parse(args[0]);
				typeId = KTypeId.cube;
				typeInfo = new QTypeInfo(QValue.Types.QVT_MATRIX, cubeDepth) { typeParameters = new QTypeInfo[] { of } }.Normalize();
				return true;
			}

			static bool vecxTypeHandler(string typeName, ref QTypeInfo typeInfo, ref KTypeId typeId, params string[] args)
			{
				int length;
				// Lengths from 1 to 64 are accepted, so scalar4 becomes a vector of length 4.
				// scalar0 and scalar65 are rejected, and since no later handler matches them,
				// Parse throws.
				if (!int.TryParse(args[0], out length) || !IsValidLength(length))
				{
					return false;
				}

				typeId = KTypeId.vec;
				typeInfo = QTypeInfo.VectorOfLength(QValue.Types.QVT_MATRIX, length);
				return true;
			}

			static bool cvecxTypeHandler(string typeName, ref QTypeInfo typeInfo, ref KTypeId typeId, params string[] args)
			{
				int length;
				if (!int.TryParse(args[0], out length) || !IsValidLength(length))
				{
					return false;
				}

				typeId = KTypeId.cvec;
				typeInfo = QTypeInfo.VectorOfLength(QValue.Types.QVT_COMPLEXSCALAR, length);
				return true;
			}

			static bool ivecxTypeHandler(string typeName, ref QTypeInfo typeInfo, ref KTypeId typeId, params string[] args)
			{
				int length;
				if (!int.TryParse(args[0], out length) || !IsValidLength(length))
				{
					return false;
				}

				// This uses the same vec id as scalarN; only the Integer flag marks the elements
				// as integers.
				typeId = KTypeId.vec;
				typeInfo = QTypeInfo.VectorOfLength(QValue.Types.QVT_MATRIX, length, QTypeInfo.Flags.Integer);
				return true;
			}

			static bool IsValidLength(int length)
			{
				if (length < 1 || length > 64)
				{
					return false;
				}
				return true;
			}

			public QTypeInfo Parse(string typeName, out KTypeId typeId, out bool isRetVal)
			{
				// This is checked before the star is stripped, so void* becomes an untyped value
				// with isRetVal false rather than an output of type void.
				if (typeName == "void*")
				{
					typeId = KTypeId.@void;
					isRetVal = false;
					return QTypeInfo.Unspecified;
				}

				// A trailing star marks an output argument. For example, "Matrix *" sets isRetVal
				// and leaves "Matrix" for the lookup.
				isRetVal = typeName.EndsWith("*");
				if (isRetVal)
					typeName = typeName.Substring(0, typeName.Length - 1).TrimEnd();

				if (typeName != null)
				{
					// Several spellings share one case number, so int, signed int and signed all
					// give Int, and QValue and qvalue_t both give Unspecified.
					var opencltype = new Dictionary<string, int>(18)
					{
						{ "int", 0 }, { "signed int", 0 }, { "signed", 0 },
						{ "scalar", 1 }, { "complex", 2 }, { "float", 3 }, { "double", 3 },
						{ "Vector", 4 }, { "Matrix", 5 }, { "Cube", 6 },
						{ "CVector", 7 }, { "CMatrix", 8 }, { "CCube", 9 },
						{ "QValue", 10 }, { "qvalue_t", 10 },
						{ "LPVOID", 11 }, { "LPCVOID", 11 }, { "void*", 11 }
					};

					int value;
					if (opencltype.TryGetValue(typeName, out value))
					{
						switch (value)
						{
							case 0: // int
								typeId = KTypeId.iscalar;
								return QTypeInfo.Int;

							case 1: // scalar
								typeId = KTypeId.scalar;
								return QTypeInfo.Scalar;

							case 2: // complex
								typeId = KTypeId.cscalar;
								return QTypeInfo.Cscalar;

							case 3: // float, double
								// float and double are rejected rather than mapped, and the
								// message points the user to scalar.
								throw new ApplicationException(string.Format(
									"Floating point type '{0}' cannot be mapped onto a suitable Quasar type. Use 'scalar' instead!", typeName));

							case 4: // Vector
								typeId = KTypeId.vec;
								return QTypeInfo.Vec;

							case 5: // Matrix
								typeId = KTypeId.mat;
								return QTypeInfo.Mat;

							case 6: // Cube
								typeId = KTypeId.cube;
								return QTypeInfo.Cube;

							case 7: // CVector
								typeId = KTypeId.cvec;
								return QTypeInfo.Cvec;

							case 8: // CMatrix
								typeId = KTypeId.cmat;
								return QTypeInfo.Cmat;

							case 9: // CCube
								typeId = KTypeId.ccube;
								return QTypeInfo.Ccube;

							case 10: // qvalue_t
								typeId = KTypeId.@void;
								return QTypeInfo.Unspecified;

							case 11: // void *
								typeId = KTypeId.@void;
								return QTypeInfo.Unspecified;
						}
					}
				}

				QTypeInfo typeInfo;
				// The handlers run only when no table entry applies, and the first one that
				// returns true wins.
				foreach (TypeHandler handler in typeHandlers)
				{
					if (handler.Process(typeName, out typeInfo, out typeId))
						return typeInfo;
				}

				throw new ApplicationException(string.Format(
					"Type '{0}' currently cannot be mapped onto a suitable Quasar type!", typeName));
			}
			
			/// <summary>
			/// The parametric handlers call this overload, which drops the nested typeId and
			/// isRetVal.
			/// </summary>
			public QTypeInfo Parse(string typeName)
			{
				KTypeId typeId; bool isRetVal;
				return Parse(typeName, out typeId, out isRetVal);
			}
		}
	}
}
