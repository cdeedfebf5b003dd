/*
 * Wraps a file stream for line-based reading or writing, either in text mode or in a binary mode
 * that moves raw ASCII bytes. It also adapts a progress delegate to the compression progress
 * interface. Most of the code is type inference handlers that compute the result QTypeInfo of
 * built-in functions such as size, numel, ndims, eye, complex, copy and the zeros/rand/cell
 * allocators from the QTypeInfo of their arguments, adding a constant value and the const modifier
 * when sizes can be proven. The allocator handlers all go through matrix_alloc_speculator, which
 * shares the TryGetConstantValue overloads and the size-flag helpers with size_speculator. A fully
 * known shape is recorded as fixedMatrixSize only when its element count is at most 64.
 */
using Quasar.Runtime;
using Quasar.Utils.Compress;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Quasar.TypeSystem;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Compiler;
using Quasar.Compiler.Expressions;

namespace Quasar.Computations
{
    public static partial class CoreLibrary
    {
        #region File objects
        public sealed partial class FileStreamReader : MarshalByRefObject, IDisposable
        {
            /// <summary>
            /// Binary mode is signalled solely by binaryReader being non-null; every other member
            /// branches on this.
            /// </summary>
            public bool IsBinary { get { return binaryReader != null; } }
            /// <summary>
            /// In binary mode the end is reached once the stream position is at or past its length;
            /// text mode relies on StreamReader.EndOfStream.
            /// </summary>
            public bool EndOfFile
            {
                get
                {
                    if (IsBinary)
                        return stream.Position >= stream.Length;
                    else
                        return streamReader.EndOfStream;
                }
            }

            /// <summary>
            /// Returns the next line without its terminator. In binary mode characters are peeked
            /// one at a time until CR, LF or end of data, then decoded as ASCII, so at end of file
            /// it returns an empty string, while the text path returns the null that
            /// StreamReader.ReadLine gives.
            /// </summary>
            public string ReadLine()
            {
                if (IsBinary)
                {
                    List<byte> data = new List<byte>();
                    while (true)
                    {
                        // PeekChar reports -1 at end of data, which ends the line with whatever
                        // was collected so far.
                        int b = binaryReader.PeekChar();
                        if (b == -1)
                            break;
                        else if (b == '\r' || b == '\n')
                        {
                            binaryReader.ReadChar(); // consume the character
                            int b2 = binaryReader.PeekChar();
                            // A CR followed by LF is consumed as one terminator, so "a\r\nb"
                            // yields "a" then "b". An LF after an LF is left in place, so "\n\n"
                            // yields two lines, the second empty; "\n\r" and "\r\r" also leave the
                            // second character for the next call.
                            if (b2 == '\n' && b2 != b)
                            {
                                binaryReader.ReadChar(); // consume the next character, if we are not reading \n\n
                            }
                            break;
                        }
                        else
                        {
                            // Each character is stored as its low byte; the ASCII decoding at the
                            // end turns bytes above 127 into '?'.
                            data.Add((byte)b);
                            binaryReader.ReadChar(); // consume the character;
                        }
                    }
                    return Encoding.ASCII.GetString(data.ToArray());
                }
                else
                    return streamReader.ReadLine();
            }
            /// <summary>
            /// Exposes the underlying reader for callers that need the .NET API directly; the
            /// BinaryReader conversion yields null in text mode, since IsBinary is false exactly
            /// when binaryReader is null.
            /// </summary>
            public static implicit operator StreamReader(FileStreamReader r) { return r.streamReader; }
            public static implicit operator BinaryReader(FileStreamReader r) { return r.binaryReader; }
        }
        /// <summary>
        /// The constructor creates exactly one of a StreamWriter or a BinaryWriter over the given
        /// stream, and that choice fixes the mode for the object's lifetime.
        /// </summary>
        public sealed class FileStreamWriter : MarshalByRefObject, IDisposable
        {
            private readonly StreamWriter streamWriter = null;
            private readonly BinaryWriter binaryWriter = null;
            private Stream stream;
            public FileStreamWriter(Stream stream, bool binary)
            {
                if (!binary)
                    streamWriter = new StreamWriter(stream);
                else
                    binaryWriter = new BinaryWriter(stream);
                // The stream is kept apart from the writer so BaseStream and Dispose can reach it
                // directly.
                this.stream = stream;
            }

            /// <summary>
            /// Flushes before closing so buffered text reaches the stream; only the writer chosen
            /// by the constructor is non-null.
            /// </summary>
            public void Close() { if(streamWriter!=null) { streamWriter.Flush(); streamWriter.Close();}else { binaryWriter.Flush(); binaryWriter.Close(); } }
            /// <summary>
            /// Only the stream is passed to CoreUtils.DisposeObj; flushing the writer happens in
            /// Close.
            /// </summary>
            public void Dispose() { CoreUtils.DisposeObj(ref stream); }
            public Stream BaseStream { get { return stream; } }
            public bool IsBinary { get { return binaryWriter!=null; } }
            /// <summary>
            /// In binary mode the text goes out as raw ASCII bytes with no length prefix, followed
            /// by Environment.NewLine, so the terminator depends on the platform, e.g. "\r\n" on
            /// Windows.
            /// </summary>
            public void WriteLine(string line) 
            {
                if (IsBinary)
                {
                    binaryWriter.Write(Encoding.ASCII.GetBytes(line));
                    binaryWriter.Write(Encoding.ASCII.GetBytes(Environment.NewLine));
                }
                else
                    streamWriter.WriteLine(line); 
            }
            /// <summary>
            /// Same as WriteLine without the terminator.
            /// </summary>
            public void Write(string line) 
            {
                if (IsBinary)
                    binaryWriter.Write(Encoding.ASCII.GetBytes(line));
                else
                    streamWriter.Write(line); 
            }
            /// <summary>
            /// The conversion that does not match the mode yields null, because the constructor
            /// leaves the other writer unassigned.
            /// </summary>
            public static implicit operator StreamWriter(FileStreamWriter r) { return r.streamWriter; }
            public static implicit operator BinaryWriter(FileStreamWriter r) { return r.binaryWriter; }
        }
        #endregion
        #region Compression
        /// <summary>
        /// Adapts a SetProgressDelegate to ICodeProgress so compression code can report progress
        /// through a plain delegate; each call forwards the input and output sizes unchanged.
        /// </summary>
        private sealed class CodeProgressWrapper : ICodeProgress
        {
            private SetProgressDelegate setProgress;

            public CodeProgressWrapper(SetProgressDelegate setProgress)
            {
                this.setProgress = setProgress;
            }

            public void SetProgress(long inSize, long outSize)
            {
                setProgress(inSize, outSize);
            }
        }
        #endregion
        #region TypeInference handlers
        public static partial class TypeInference
        {
            /// <summary>
            /// When the first argument is a type-info value whose typedObjectDef is untyped, that
            /// same QTypeInfo is the result; anything else gives Unspecified.
            /// </summary>
            public static QTypeInfo new_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                var t = args[0];
                var ot = ((QTypeInfo)t.value).typedObjectDef;
                if (t.type == QValue.Types.QVT_TYPEINFO && ot != null && ot.IsUntyped)
                    return (QTypeInfo)t.value;
                return QTypeInfo.Unspecified;
            }

            public static QTypeInfo ndims_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                // The result is always an integer; when TryInferMaxDims succeeds, the count is
                // stored as a double constant and the type is marked const.
                QTypeInfo ret = QTypeInfo.Int;
                int max_dims;
                if (((QTypeInfo)args[0].value).TryInferMaxDims(out max_dims))
                {
                    ret.constantValue = new QValue((double)max_dims);
                    ret.access_modifier |= AccessModifiers.@const;
                }

                return ret;
            }
            /// <summary>
            /// Real or complex scalars give a scalar. Matrices, cell matrices and void take one of
            /// three paths: size(a) returns a row vector of all dimension lengths, size(a, d) with
            /// a scalar d returns one integer, and size(a, v) with a vector v returns an integer
            /// vector with one entry per requested dimension. Other argument kinds give
            /// Unspecified.
            /// </summary>
            public static QTypeInfo size_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                QTypeInfo typeInfo = ExpressionCompiler.TypeInfoFromValue(args[0]);
                switch (args[0].type)
                {
                    case QValue.Types.QVT_SCALAR:
                    case QValue.Types.QVT_COMPLEXSCALAR:
                        return QTypeInfo.Scalar;

                    case QValue.Types.QVT_MATRIX:
                    case QValue.Types.QVT_COMPLEXMATRIX:
                    case QValue.Types.QVT_CELLMATRIX:
                    case QValue.Types.QVT_VOID:
                        if (args.Length == 1)
                        {
                            var sizeFlags = (QTypeInfo.SizeFieldFlags)typeInfo.sizeFlags;
                            // Having all sixteen non-singleton bits set, like having no bits set,
                            // carries no usable shape, so both fall back to the generic vector
                            // type.
                            const QTypeInfo.SizeFieldFlags two_and_more_dim = 
                                QTypeInfo.SizeFieldFlags.SizeFieldNonSingletonDim1 
                                | QTypeInfo.SizeFieldFlags.SizeFieldNonSingletonDim2 
                                | QTypeInfo.SizeFieldFlags.SizeFieldNonSingletonDim3 
                                | QTypeInfo.SizeFieldFlags.SizeFieldNonSingletonDim4 
                                | QTypeInfo.SizeFieldFlags.SizeFieldNonSingletonDim5 
                                | QTypeInfo.SizeFieldFlags.SizeFieldNonSingletonDim6
                                | QTypeInfo.SizeFieldFlags.SizeFieldNonSingletonDim7 
                                | QTypeInfo.SizeFieldFlags.SizeFieldNonSingletonDim8 
                                | QTypeInfo.SizeFieldFlags.SizeFieldNonSingletonDim9 
                                | QTypeInfo.SizeFieldFlags.SizeFieldNonSingletonDim10 
                                | QTypeInfo.SizeFieldFlags.SizeFieldNonSingletonDim11 
                                | QTypeInfo.SizeFieldFlags.SizeFieldNonSingletonDim12 
                                | QTypeInfo.SizeFieldFlags.SizeFieldNonSingletonDim13 
                                | QTypeInfo.SizeFieldFlags.SizeFieldNonSingletonDim14 
                                | QTypeInfo.SizeFieldFlags.SizeFieldNonSingletonDim15 
                                | QTypeInfo.SizeFieldFlags.SizeFieldNonSingletonDim16;
                            const QTypeInfo.SizeFieldFlags dim0 = 0;

                            QTypeInfo ret;
                            if (sizeFlags == dim0 || sizeFlags == two_and_more_dim)
                                ret = QTypeInfo.Vec;
                            else
                            {
                                // Otherwise the vector length is the highest set bit position plus
                                // one; vecIsDim1 is false so a lone flag keeps its position, e.g.
                                // flags 0x2 give a length-2 vector and 0x5 give length 3.
                                ret = QTypeInfo.VectorOfLength(QValue.Types.QVT_MATRIX, DimsFromSizeFieldFlags(sizeFlags, false), QTypeInfo.Flags.Integer);
                                ret.sizeFieldFlags = sizeFlags;
                            }

                            int[] sizeVector;
                            bool[] matrixSizeKnown;
                            bool isVecOrEmpty;
                            // When some or all dimension lengths can be inferred, the vector
                            // carries them as a 1-by-n PartiallyConstantMatrix with a per-entry
                            // known mask; it is marked const only when TryInferMatrixSize reports
                            // isVecOrEmpty.
                            if (typeInfo.TryInferMatrixSize(out matrixSizeKnown, out sizeVector, out isVecOrEmpty))
                            {
                                ret.constantValue =
                                    new PartiallyConstantMatrix(sizeVector, matrixSizeKnown, new int[] {1, sizeVector.Length});
                                if (isVecOrEmpty)
                                    ret.access_modifier |= AccessModifiers.@const;
                            }

                            return ret;
                        }
                        else if (args.Length > 1 && args[1].type == QValue.Types.QVT_SCALAR)
                        {
                            // argument-version: size(a, 3)
                            var dimNext = args[1].value as QTypeInfo;
                            int dim;
                            var ret = QTypeInfo.Int;

                            // If the dimension argument's value is not a QTypeInfo, dimNext is
                            // null and TryGetConstantValue fails, leaving a plain integer result.
                            if (TryGetConstantValue(dimNext, out dim))
                            {
                                // A negative index, or one at or beyond max_dims for a type with
                                // more than one dimension, has length 1 as a constant, e.g.
                                // max_dims 2 and dim 2 give 1; && binds tighter than ||, so the
                                // negative check applies whatever max_dims is.
                                if (typeInfo.max_dims > 1 && dim >= typeInfo.max_dims || dim < 0)
                                {
                                    ret.constantValue = new QValue(1.0);
                                    ret.access_modifier |= AccessModifiers.@const;
                                }
                                else
                                {
                                    int size;
                                    // Inside the range the result is constant only if the length
                                    // along dim can be inferred; dim is passed through unchanged.
                                    if (typeInfo.TryInferMatrixSizeAlongDim(dim, out size))
                                    {
                                        ret.constantValue = new QValue((double) size);
                                        ret.access_modifier |= AccessModifiers.@const;
                                    }
                                }
                            }

                            return ret;
                        }
                        else
                        {
                            int[] sizeVec;
                            bool[] matrixSizeKnown;
                            var dimsVec = (QTypeInfo) args[1].value;
                            // Size flags for the result: a dims vector of unknown length or of
                            // length 1 gets 0x2, otherwise the low n bits are set, e.g. length 3
                            // gives 0x7.
                            QTypeInfo.SizeFieldFlags sizeFieldFlags = (QTypeInfo.SizeFieldFlags) ((dimsVec.typeLength ?? 1) == 1 ? 0x2 : ((1 << dimsVec.typeLength.Value) - 1));

                            PartiallyConstantMatrix cm;
                            // The constant path needs every entry of the dims vector to be known.
                            if (TryGetConstantValue(dimsVec, out cm) && AllSet(cm.valueSet))
                            {
                                int[] ret;
                                
                                // The indices are cast to ints and sizeVec is sized to cover the
                                // largest index, e.g. dims {0, 2} give a length-3 buffer; an empty
                                // index list goes to the fallback below.
                                if((ret = (int[]) cm.raw.Cast(typeof(int))).Length > 0 && (sizeVec = new int[ret.Max() + 1]).Length > 0)
                                {
                                    // EagerAny is used instead of Any so the lambda runs for every
                                    // index and fills both matrixSizeKnown and sizeVec; the path
                                    // continues only if at least one length was inferred.
                                    if((matrixSizeKnown = new bool[sizeVec.Length]).Length > 0 && EagerAny(ret,
                                        ind => matrixSizeKnown[ind] = typeInfo.TryInferMatrixSizeAlongDim(ind, out sizeVec[ind])))
                                    {
                                        QTypeInfo ret2 = QTypeInfo.VectorOfLength(QValue.Types.QVT_MATRIX, ret.Length, QTypeInfo.Flags.Integer);
                                        if (AllSet(matrixSizeKnown))
                                            ret2.access_modifier |= AccessModifiers.@const;
                                        // The constant lists sizes in the order requested, e.g.
                                        // dims {2, 0} give {size along 2, size along 0}, each with
                                        // its own known flag.
                                        ret2.constantValue = new PartiallyConstantMatrix(ret.Map(ind => sizeVec[ind]), ret.Map(ind => matrixSizeKnown[ind]), new int[]{1, ret.Length});
                                        ret2.sizeFieldFlags = sizeFieldFlags;
                                        return ret2;
                                    }
                                }
                            }

                            // Without constant indices the result is still an integer vector when
                            // the dims vector's length is known.
                            if (dimsVec.typeLength.HasValue)
                            {
                                var ret = QTypeInfo.VectorOfLength(QValue.Types.QVT_MATRIX, dimsVec.typeLength.Value, QTypeInfo.Flags.Integer);
                                ret.sizeFieldFlags = sizeFieldFlags;
                                return ret;
                            }
                            else
                                return QTypeInfo.Unspecified;
                        }

                    default:
                        return QTypeInfo.Unspecified;
                }
            }

            /// <summary>
            /// Unlike Enumerable.Any this never stops early: the non-short-circuit | evaluates
            /// condition on every element, so side effects in condition happen for all of them. The
            /// result is true if any call returned true; empty input gives false.
            /// </summary>
            private static bool EagerAny<T>(IEnumerable<T> array, Func<T, bool> condition)
            {
                var en = array.GetEnumerator();
                bool ret = false;
                while(en.MoveNext()) 
                    ret = ret | condition(en.Current);
                return ret;
            }

            /// <summary>
            /// The result is the position of the highest set bit plus one, e.g. 0x6 gives 3, and
            /// zero gives 0. When vecIsDim1 is true and exactly one bit is set, the mask describes
            /// a vector and the result is 1, e.g. 0x4 gives 1, or 3 with vecIsDim1 false.
            /// </summary>
            public static int DimsFromSizeFieldFlags(QTypeInfo.SizeFieldFlags sizeFieldFlags, bool vecIsDim1 = true)
            {
                int ret = 0;
                int srcDimsCount = 0;
                if (sizeFieldFlags == 0) // explicitly dim 0
                    ret = 0;
                else
                {
                    // Each tested bit is cleared in the increment step, so the loop stops as soon
                    // as no higher bits remain.
                    for (int i = 0; i < 32 && sizeFieldFlags != 0; sizeFieldFlags &= ~(QTypeInfo.SizeFieldFlags)(1 << i), i++)
                    {
                        if (((int)sizeFieldFlags & (1 << i)) > 0)
                        {
                            ret = i + 1;
                            srcDimsCount++;
                        }
                    }
                }

                // handle the case for row and col vectors
                return vecIsDim1 && srcDimsCount == 1 ? 1 : ret;
            }

            /// <summary>
            /// A count of 1 maps to NonSingletonDim2; any other count sets the low dims bits, e.g.
            /// 3 gives 0x7 and 0 gives no flags.
            /// </summary>
            private static QTypeInfo.SizeFlags SizeFlagsFromDim(int dims)
            {
                if (dims == 1)
                    return QTypeInfo.SizeFlags.NonSingletonDim2;
                else
                    return (QTypeInfo.SizeFlags)((1 << dims) - 1);
            }

            /// <summary>
            /// Reinterprets SizeFlags as SizeFieldFlags bit for bit and keeps the default
            /// vecIsDim1, so a single flag counts as one dimension.
            /// </summary>
            private static int DimsFromSizeFlags(QTypeInfo.SizeFlags sizeFlags)
            {
                return DimsFromSizeFieldFlags((QTypeInfo.SizeFieldFlags)sizeFlags);
            }

            /// <summary>
            /// Infers the type of numel(): an integer, which is constant when the size of the matrix is known.
            /// </summary>
            public static QTypeInfo numel_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                QTypeInfo ret = QTypeInfo.Int; // return value of numel() is an integer
                var typeInfo = (QTypeInfo)args[0].value;
                // E.g. an inferred size {3, 4} yields the constant 12; when InferMatrixSize
                // returns null the result is a non-constant integer.
                int[] sizeVec = typeInfo.InferMatrixSize();
                if(sizeVec != null)
                {
                    ret.constantValue = new QValue((double)CoreUtils.Prod(sizeVec));
                    ret.access_modifier |= AccessModifiers.@const;
                }
                    
                return ret;
            }

            /// <summary>
            /// The result type is taken from the second argument when it is a type-info value; the
            /// first argument does not affect it.
            /// </summary>
            public static QTypeInfo cast_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                if (args[1].type == QValue.Types.QVT_TYPEINFO)
                    return ExpressionCompiler.TypeInfoFromValue(args[1]);
                else
                    return QTypeInfo.Unspecified;
            }

            /// <summary>
            /// Succeeds only when typeInfo is non-null and carries a scalar constant, which is
            /// converted with ToInt; the nullable cast makes a missing typeInfo or constant compare
            /// unequal instead of throwing. On failure intValue is 0.
            /// </summary>
            private static bool TryGetConstantValue(QTypeInfo typeInfo, out int intValue)
            {
                if ((typeInfo != null && typeInfo.constantValue != null ? (QValue.Types?)typeInfo.constantValue.Value.type : null) == QValue.Types.QVT_SCALAR)
                {
                    intValue = typeInfo.constantValue.Value.ToInt();
                    return true;
                }

                intValue = 0;
                return false;
            }

            /// <summary>
            /// Succeeds when the constant's payload is a PartiallyConstantMatrix, whether or not
            /// all its entries are known; callers check valueSet themselves.
            /// </summary>
            private static bool TryGetConstantValue(QTypeInfo value, out PartiallyConstantMatrix mtx)
            {
                mtx = value.constantValue != null ? value.constantValue.Value.value as PartiallyConstantMatrix : null;
                return mtx != null;
            }

            /// <summary>
            /// Same pattern as the integer overload, for string constants; on failure strValue is
            /// null.
            /// </summary>
            private static bool TryGetConstantValue(QTypeInfo typeInfo, out string strValue)
            {
                if ((typeInfo != null && typeInfo.constantValue != null ? (QValue.Types?)typeInfo.constantValue.Value.type : null) == QValue.Types.QVT_STRING)
                {
                    strValue = typeInfo.constantValue.Value.ToString();
                    return true;
                }

                strValue = null;
                return false;
            }

            /// <summary>
            /// Handler for the 'eye' function. It always results a matrix. When the first parameter is a constant
            /// scalar, the result is a square matrix of that size.
            /// </summary>
            public static QTypeInfo eye_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                const int dim = 2;
                int value;
                if (args[0].type == QValue.Types.QVT_SCALAR)
                {
                    if (TryGetConstantValue(ExpressionCompiler.TypeInfoFromValue(args[0]), out value))
                    {
                        int[] matrixSize = new [] {value, value};
                        // E.g. eye(8) gets fixedMatrixSize {8, 8} because its 64 elements are
                        // within the limit, while eye(9) leaves it null because 81 exceeds it;
                        // both pass the size to AddSizeInformation with both entries marked known.
                        var ret = new QTypeInfo(QValue.Types.QVT_MATRIX, dim) 
                                      {
                                          sizeFlags = QTypeInfo.SizeFlags.NonSingletonDim1_2, 
                                          fixedMatrixSize = CoreUtils.Prod(matrixSize) <= 64 ? matrixSize : null, 
                                      };
                        AddSizeInformation(ref ret, matrixSize, new [] { true, true });
                        return ret;
                    }

                    // A scalar whose value is not known at compile time still yields a generic
                    // matrix.
                    return QTypeInfo.Mat;
                }
                else
                    return QTypeInfo.Mat;
            }

            /// <summary>
            /// Scalars become complex scalars; matrix types are copied with only typeSpec changed,
            /// so the argument's own QTypeInfo is left unmodified.
            /// </summary>
            public static QTypeInfo complex_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                switch (args[0].type)
                {
                    case QValue.Types.QVT_SCALAR:
                    case QValue.Types.QVT_COMPLEXSCALAR:
                        return QTypeInfo.Cscalar;

                    case QValue.Types.QVT_MATRIX:
                    case QValue.Types.QVT_COMPLEXMATRIX:
                    {
                        var ret = ((QTypeInfo)args[0].value).Copy();
                        ret.typeSpec = QValue.Types.QVT_COMPLEXMATRIX;
                        return ret;
                    }

                    default:
                        return QTypeInfo.Unspecified;
                }
            }

            /// <summary>
            /// Scalars, real or complex, map to a real scalar; matrix types map to a new real
            /// matrix type that keeps the argument's dimensions, flags, length, size flags, fixed
            /// size and access modifier, with no constant value copied.
            /// </summary>
            public static QTypeInfo realimag_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                switch (args[0].type)
                {
                    case QValue.Types.QVT_SCALAR:
                    case QValue.Types.QVT_COMPLEXSCALAR:
                        return QTypeInfo.Scalar;

                    case QValue.Types.QVT_MATRIX:
                    case QValue.Types.QVT_COMPLEXMATRIX:
                    {
                        var ti = (QTypeInfo)args[0].value;
                        return new QTypeInfo(QValue.Types.QVT_MATRIX, ti.max_dims, ti.flags, ti.typeLength)
                                   {
                                       sizeFlags = ti.sizeFlags,
                                       fixedMatrixSize = ti.fixedMatrixSize,
                                       access_modifier = ti.access_modifier
                                   };
                    }

                    default:
                        return QTypeInfo.Unspecified;
                }
            }

            /// <summary>
            /// The result is the argument's type without const; a const type is copied first so the
            /// input keeps its modifier, and a non-const type is returned as the same instance.
            /// </summary>
            public static QTypeInfo copy_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                var t = (QTypeInfo)args[0];
                if((t.access_modifier & AccessModifiers.@const) > 0)
                {
                    t = t.Copy();
                    t.access_modifier &= ~AccessModifiers.@const;
                }
                return t;
            }

            /// <summary>
            /// The numeric order matters: matrix_alloc_speculator indexes a three-entry array with
            /// (int)mode, so Real, Complex and Cell must stay in that order.
            /// </summary>
            public enum Mode : byte
            {
                Real,
                Complex,
                Cell
            }

            /// <summary>
            /// Shorthand with no preset type info.
            /// </summary>
            public static QTypeInfo matrix_alloc_speculator(ITypeInferenceCallback cb, QValue[] args, Mode mode)
            {
                return matrix_alloc_speculator(cb, args, mode, null);
            }
            
            /// <summary>
            /// Picks the matrix kind from mode and handles zero arguments and a single scalar or
            /// size-vector argument as special cases. Several scalar or void arguments are treated
            /// as one size per dimension, with dimensions known to have length 1 dropped. Constant
            /// sizes become typeLength for vectors, fixedMatrixSize for small matrices, or a
            /// ConstrainedMatrixTypeInfo when only some are known.
            /// </summary>
            public static QTypeInfo matrix_alloc_speculator(ITypeInferenceCallback cb, QValue[] args, Mode mode, QTypeInfo typeInfo)
            {
                var type = new[] { QValue.Types.QVT_MATRIX, QValue.Types.QVT_COMPLEXMATRIX, QValue.Types.QVT_CELLMATRIX } [(int)mode];
                QTypeInfo firstArgType = args.Length > 0 ? (QTypeInfo)args[0].value : null;
                QTypeInfo[] typeParameters;
                if (mode == Mode.Cell)
                    typeParameters = new[] { QTypeInfo.Unspecified };
                else
                    typeParameters = new QTypeInfo[0];
                int len = args.Length;

                switch(args.Length)
                {
                    case 0:
                        // With no arguments and no preset length the switch falls through to the
                        // all-scalar branch below, which on an empty list returns a
                        // one-dimensional type without fixed length.
                        if (typeInfo != null && typeInfo.typeLength.HasValue)
                            return typeInfo.Copy();
                        break;
                    case 1:
                        {
                            if (args[0].type == QValue.Types.QVT_SCALAR)
                            { // act like matrix(sz.to_int...)
                                int i;
                                // A constant count gives a vector of that length, e.g. zeros(5) a
                                // length-5 vector; cells never get a fixed length here.
                                if (TryGetConstantValue(firstArgType, out i) && mode != Mode.Cell)
                                {
                                    typeInfo = QTypeInfo.VectorOfLength(type, i);
                                    // If VectorOfLength did not record the length, it is attached
                                    // again as a constant size constraint for runtime checks.
                                    if (typeInfo.typeLength.HasValue == false)
                                        typeInfo = new ConstrainedMatrixTypeInfo(typeInfo, null, new[] {new ExpressionTreeNode(new Symbol(i))}); // add array length constraint for runtime checks
                                    return typeInfo;
                                }
                                else
                                    return new QTypeInfo(type, 1) { typeParameters = typeParameters };
                            }
                            else if (args[0].type == QValue.Types.QVT_MATRIX)
                            {
                                // For a size vector without size-field flags, its known length
                                // becomes the number of dimensions, e.g. a length-3 vector gives a
                                // three-dimensional result.
                                if (firstArgType.sizeFieldFlags == (QTypeInfo.SizeFieldFlags)0)
                                { // no size information: use the vector length when it is known
                                    if (firstArgType.typeLength.HasValue)
                                        return new QTypeInfo(type, firstArgType.typeLength.Value) { typeParameters = typeParameters };
                                    return QTypeInfo.Unspecified;
                                }
                                
                                var sizeFlags = (QTypeInfo.SizeFlags)firstArgType.sizeFieldFlags;
                                int fixedSourceDims;

                                // Default dimension count from the flags with vecIsDim1, e.g. 0x6
                                // gives 3.
                                len = DimsFromSizeFieldFlags(firstArgType.sizeFieldFlags);

                                int[] fixedMatrixSize = null;
                                bool[] matrixSizeKnown = null;

                                int? constant_type_length = null;
                                // If the size argument holds a scalar constant, the shape is ones
                                // followed by that value, all marked known, and the result is a
                                // vector whose typeLength is that value.
                                if (TryGetConstantValue(firstArgType, out fixedSourceDims))
                                {
                                    constant_type_length = fixedSourceDims;
                                    fixedMatrixSize = Enumerable.Repeat(1, Unsafe.GetMSB((uint)sizeFlags)).Append(fixedSourceDims).ToArray();
                                    matrixSizeKnown = fixedMatrixSize.Map(c => true);
                                    len = 1;
                                }
                                else
                                {
                                    // partially constant size vector
                                    PartiallyConstantMatrix vec;
                                    if(TryGetConstantValue(firstArgType, out vec))
                                    {
                                        matrixSizeKnown = vec.valueSet;
                                        fixedMatrixSize = vec.GetIntValues();
                                        // E.g. {1, 5} has one entry other than 1, so the result is
                                        // a vector; {3, 4} gives 2 dimensions; {1, 1} has no such
                                        // entry and keeps length 2.
                                        len = fixedMatrixSize.Count(c => c != 1) == 1 ? 1 : fixedMatrixSize.Length;
                                        for(int i = 0;i < fixedMatrixSize.Length;i++)
                                        { // remove dimensions which are known to have unit length
                                            // Only entries known to be 1 clear their flag bit,
                                            // e.g. a known {1, 5} clears bit 0 and leaves bit 1.
                                            if(matrixSizeKnown[i] && fixedMatrixSize[i] == 1)
                                                sizeFlags &= ~(QTypeInfo.SizeFlags)(1 << i);
                                        }

                                        // A fully known vector shape with at most 64 elements also
                                        // gets a fixed type length, e.g. {1, 5} gives 5.
                                        if(len == 1 && AllSet(matrixSizeKnown) && fixedMatrixSize.Prod() <= 64)
                                            constant_type_length = fixedMatrixSize.Prod();
                                    }
                                }

                                // fixedMatrixSize is set only when no type length was fixed, the
                                // whole shape is known and it has at most 64 elements, e.g. {3, 4}
                                // is stored because 12 elements fit.
                                var ret = new QTypeInfo(
                                    type, 
                                    len, 
                                    typeLength: constant_type_length) 
                                              {
                                                  typeParameters = typeParameters,
                                                  sizeFlags = sizeFlags,
                                                  fixedMatrixSize = (constant_type_length == null && matrixSizeKnown != null && AllSet(matrixSizeKnown) && fixedMatrixSize.Prod() <= 64) ? fixedMatrixSize : null
                                              };
                                AddSizeInformation(ref ret, fixedMatrixSize, matrixSizeKnown);
                                return ret;
                            }
                            else
                                return QTypeInfo.Unspecified;
                        }
                }

                // Reached with zero arguments or with two or more, since Enumerable.All is true on
                // an empty list; each scalar or void argument is one dimension.
                if (args.All(a => a.type == QValue.Types.QVT_SCALAR || a.type == QValue.Types.QVT_VOID))
                {
                    // e.g. zeros(3, 4)
                    QTypeInfo.SizeFlags sizeFlags = QTypeInfo.SizeFlags.None;
                    len = 0;
                    int? fixLength = null;
                    int[] sizes = new int[args.Length];
                    bool all_sizes_fixed = true;
                    bool isAnyFixed = false;
                    int NonSingletonDims = 0;
                    for (int i = 0; i < args.Length; i++)
                    {
                        // Arguments whose value is not a QTypeInfo leave sizes[i] at 0 and add no
                        // dimension.
                        var sizeParam = args[i].value as QTypeInfo;
                        if (sizeParam == null)
                            continue;
                        bool is_size_set = TryGetConstantValue(sizeParam, out sizes[i]);
                        
                        // dimensions of known unit length are skipped
                        if (is_size_set && sizes[i] == 1)
                            continue;

                        // The last known size other than 1 becomes the candidate vector length; it
                        // is kept only if the result ends up one-dimensional.
                        if(is_size_set && mode != Mode.Cell)
                            fixLength = sizes[i];

                        // Unknown sizes are recorded as -1 so CreateSizeExpression can tell them
                        // apart later.
                        if (is_size_set == false)
                        {
                            all_sizes_fixed = false;
                            sizes[i] = -1;
                        }

                        isAnyFixed |= is_size_set;
                        // len tracks the highest non-singleton position plus one and the flag bit
                        // marks that dimension, e.g. zeros(1, 5) sets only bit 1 with len 2.
                        len = i + 1;
                        NonSingletonDims++;
                        sizeFlags |= (QTypeInfo.SizeFlags)(1 << i);
                    }
                    
                    // A single non-singleton dimension makes the result a vector, so zeros(1, 5)
                    // ends with len 1 and typeLength 5; no non-singleton dimension at all, as in
                    // zeros(1, 1), also gives len 1.
                    if (NonSingletonDims == 1)
                        len = 1;

                    if (len < 1)
                        len = 1;
                    
                    if (len != 1)
                        fixLength = null;

                    // E.g. zeros(3, 4) has sizes {3, 4}, flags 0x3 and len 2, so fixLength is
                    // dropped and fixedMatrixSize becomes {3, 4} because 12 is at most 64.
                    QTypeInfo ret = new QTypeInfo(type, len, typeLength: fixLength) 
                                        {
                                            typeParameters = typeParameters, 
                                            sizeFlags = sizeFlags, 
                                            fixedMatrixSize = (all_sizes_fixed && len >= 2 && CoreUtils.Prod(sizes) <= 64) ? sizes.Subarray(0, len) : null
                                        };
                    // Sizes that are only partly known, or too large to fix, are kept as a
                    // constraint with one expression per dimension, e.g. zeros(n, 4) with n
                    // unknown gives {":", 4}.
                    if (isAnyFixed && ret.fixedMatrixSize == null && fixLength == null && mode != Mode.Cell)
                        ret = new ConstrainedMatrixTypeInfo(ret, null, sizes.Take(len).Select(d => CreateSizeExpression(d >= 0, d)).ToArray());
                    return ret;
                }
                else
                    return new QTypeInfo(type, len) { typeParameters = typeParameters };
            }

            /// <summary>
            /// Known sizes become numeric symbols; unknown ones become a Variable symbol named ":".
            /// </summary>
            private static ExpressionTreeNode CreateSizeExpression(bool set, int val)
            {
                return set ? new ExpressionTreeNode(new Symbol(val)) : new ExpressionTreeNode(new Symbol(Quasar.Compiler.Expressions.SymbolTypes.Variable, ":"));
            }

            public static QTypeInfo zeros_size_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                return matrix_alloc_speculator(cb, args, Mode.Real);
            }

            public static QTypeInfo czeros_size_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                return matrix_alloc_speculator(cb, args, Mode.Complex);
            }

            /// <summary>
            /// rand() without arguments yields a single scalar rather than a matrix.
            /// </summary>
            public static QTypeInfo rand_size_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                if(args.Length == 0)
                    return QTypeInfo.Scalar;
                return matrix_alloc_speculator(cb, args, Mode.Real);
            }
            
            /// <summary>
            /// Same as the real allocator, but any fixed length or fixed shape is cleared from the
            /// returned type, leaving dimensions and size flags.
            /// </summary>
            public static QTypeInfo shared_size_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                var ret = matrix_alloc_speculator(cb, args, Mode.Real);
                ret.typeLength = null;
                ret.fixedMatrixSize = null;
                return ret;
            }

            /// <summary>
            /// Cell allocation goes through the same handler; the scalar-argument cases there skip
            /// fixed lengths for cells.
            /// </summary>
            public static QTypeInfo cell_size_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                return matrix_alloc_speculator(cb, args, Mode.Cell);
            }
        }
        #endregion
    }
}
