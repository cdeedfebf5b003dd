/*
 * Gives structured objects named, typed fields that scripts can read, write, copy, print and call
 * as methods, and turns them into flat byte images and back. Each field's getter, setter, byte
 * offset and type come from the type info, which is fetched once per instance and then cached.
 * Field reads and writes keep reference counts balanced: retained values must be disposed by the
 * caller, and stored values are retained by the object. Marshalling copies a raw block in one step
 * when the type does not require marshalling. Otherwise it walks the fields and writes each one at
 * its offset, handing pointer-like values to caller-supplied delegates. Unmarshalling mirrors this
 * path and puts replaced references on a release list rather than disposing them.
 */
using System.Runtime.InteropServices;
using System;
using System.Diagnostics;
using System.Text;
using Quasar.TypeSystem;
using System.Collections.Generic;
using Quasar.Utils;

namespace Quasar.Computations
{
    ///<summary>
    /// Base class for datastructures. This class is capable of creating a raw memory representation of itself
    /// that can be transferred to external devices (GPU).
    /// 
    /// This class is derived from QValue, therefore the datastructure can be used in expressions... i.g.
    /// Declaring a class
    ///     someClass = classdef
    ///       field1 | field2, field3
    ///     end;
    ///     
    ///  in quasar translates to
    ///     type SomeClass : QTypedObject { Matrix^ Field1, Field2; UInt32 Field3; Matrix^ Field4; }
    /// 
    ///</summary>
    [DebuggerDisplay("{ToStringDbg}")]
    public class QTypedObject : ISafeStringConvertible
    {
        /// <summary>
        /// Cached type descriptor; it stays null until the TypeInfo property is first read.
        /// </summary>
        internal QTypeInfo typeInfo = null;

        /// <summary>
        ///         Prepare object for read calls
        /// </summary>
        ///         
        public virtual void BeginRead()
        {
        }

        /// <summary>
        /// Prepare object for write calls
        /// </summary>
        public virtual void BeginWrite()
        {
        }

        /// <summary>
        /// Does no setup; type info is resolved lazily through TypeInfo instead.
        /// </summary>
        public QTypedObject()
        {
            
        }

        /// <summary>
        /// Virtual hook with an empty body that subclasses may override.
        /// </summary>
        public virtual void OnCreatedFromRaw()
        {
        }

        public QTypeInfo TypeInfo
        {
            get
            {
                // The null-coalescing assignment stores the lookup on the first read and returns
                // the stored value afterwards; GetType gives the runtime type, so a subclass
                // resolves its own descriptor.
                return typeInfo ?? (typeInfo = TypedObjectInfo.Get(this.GetType()));
            }
        }

        /// <summary>
        /// Reads a field by name through its getter after BeginRead. A value is retained when its
        /// field has neither a typeLength nor a fixedMatrixSize, or when it is a cell matrix, so
        /// the caller then owns a reference and must Dispose it, as Copy, PrintToStringBuilder and
        /// CallMethod do. Scalars and fixed-size matrices come back unretained.
        /// </summary>
        public QValue GetValue(IComputationEngine ce, string name)
        {
            TypedFieldInfo field = null;
            // RaiseFieldUndefinedException always throws, so field is never used while null.
            if (!this.TypeInfo.typedObjectDef.fields.TryGetValue(name, out field))
                RaiseFieldUndefinedException(name);

            // BeginRead runs before the getter so that an override can bring the object's state up
            // to date first.
            this.BeginRead();
            var retValue = field.get(ce, this);

            // do not retain matrices
            if ((field.type.typeLength == null && field.type.fixedMatrixSize == null) ||
                field.type.typeSpec == QValue.Types.QVT_CELLMATRIX)
                retValue.Retain();

            // Example: a dynamically sized matrix field comes back with one extra reference, while
            // a matrix field with a fixed size comes back with none.
            return retValue;
        }

        /// <summary>
        /// Stores a value into a named field, and the value's type decides how references are
        /// handled. A typed object stored into a pointer field unlinks the old target and links the
        /// new one. Dynamically sized matrices, cells, untyped objects and lambdas dispose the old
        /// non-null value and retain the new one. Everything else, including fixed-size matrices,
        /// is stored directly with no reference counting.
        /// </summary>
        public virtual void SetValue(IComputationEngine ce, string name, QValue value)
        {
            TypedFieldInfo field = null;
            if (!this.TypeInfo.typedObjectDef.fields.TryGetValue(name, out field))
                RaiseFieldUndefinedException(name);

            // BeginWrite runs before any getter or setter call on this object.
            BeginWrite();

            switch (value.type)
            {
                case QValue.Types.QVT_TYPEDOBJECT:
                    var isPtr = field.type.IsPointer;
                    if (isPtr)
                    {
                        // A non-null old target is unlinked; an empty old value is disposed
                        // instead.
                        var oldVal = field.get(ce, this);
                        if (oldVal.value != null)
                            Unlink((QTypedObject)oldVal.value);
                        else
                            oldVal.Dispose();
                    }
                    field.set(ce, this, value);
                    // Only a non-null target is linked, and addRef is true here;
                    // UpdatePointerFromDevMemory passes false.
                    if (isPtr && value.value != null)
                        Link((QTypedObject)value.value, true);
                    break;
                case QValue.Types.QVT_MATRIX:
                // Matrices with no compile-time size share the cell branch below; fixed-size ones
                // fall to default and are stored plainly.
                case QValue.Types.QVT_COMPLEXMATRIX:
                    // retain value if sparse or cell, cleanup old value
                    if (!(field.type.typeLength.HasValue || field.type.fixedMatrixSize != null))
                        goto case QValue.Types.QVT_CELLMATRIX;
                    else
                        goto default;
                case QValue.Types.QVT_CELLMATRIX:
                case QValue.Types.QVT_UNTYPEDOBJECT:
                case QValue.Types.QVT_LAMBDAEXPRESSION:
                    // cleanup old value
                    var oldValue = field.get(ce, this);
                    // Storing the same object again returns early, so its count is not dropped by
                    // a dispose and then raised by a retain.
                    if (oldValue.value == value.value) break;
                    // A null old value is neither disposed nor counted.
                    if (oldValue.value != null)
                        oldValue.Dispose();
                    field.set(ce, this, value);
                    // The retain happens after the store, so the object holds its own reference
                    // apart from the caller's.
                    value.Retain();
                    break;
                default:
                    // Scalars and fixed-size matrices are stored as given, with no retain or
                    // dispose.
                    field.set(ce, this, value);
                    break;
            }
        }

        /// <summary>
        /// Always throws an ApplicationException that names the type and the field; GetValue and
        /// SetValue rely on it never returning.
        /// </summary>
        protected void RaiseFieldUndefinedException(string name)
        {
            throw new ApplicationException(string.Format("Type '{0}' does not define a field with name '{1}'",this.TypeInfo.ToString(), name));
        }

        /// <summary>
        /// Empty virtual hooks for pointer fields. SetValue calls Link with addRef true and Unlink
        /// for the replaced target, and device unmarshalling calls Link with addRef false.
        /// </summary>
        public virtual void Link(QTypedObject b, bool addRef) { }

        public virtual void Unlink(QTypedObject b) { }



        /// <summary>
        /// Shared typed-object value with a null payload.
        /// </summary>
        public static readonly QValue Null = new QValue(QValue.Types.QVT_TYPEDOBJECT, null);


        /// <summary>
        /// Wraps the object without retaining it; CallMethod relies on this conversion when it
        /// pushes this onto the stack.
        /// </summary>
        public static implicit operator QValue(QTypedObject a)
        {
            return new QValue(QValue.Types.QVT_TYPEDOBJECT, a);
        }

        /// <summary>
        /// Makes a copy of the object. A type that needs no marshalling is cloned by taking its raw
        /// block and building a new instance from it. Otherwise a new instance is created through
        /// the global computation engine, and each field is read, copied with CoreLibrary.copy and
        /// stored into the copy with SetValue.
        /// </summary>
        public virtual QTypedObject Copy()
        {
            var tInfo = this.TypeInfo.GetTypedObjectInfo();
            QTypedObject copy;

            if ((tInfo.flags & TypedObjectInfo.TypedObjectFlags.RequiresMarshalling) == 0)
                copy = tInfo.CreateInstanceFromRaw(tInfo.getRaw(this), true);
            else
            {
                var ce = CoreLibrary.ComputationEngine;
                copy = tInfo.CreateInstance<QTypedObject>(ce, true);

                foreach (var fieldName in tInfo.fields.Keys)
                {
                    var thisValue = GetValue(ce, fieldName);
                    var copiedValue = CoreLibrary.copy(thisValue);
                    copy.SetValue(ce, fieldName, copiedValue);
                    // Both temporaries are disposed here; the copy keeps the reference that
                    // SetValue took when it stored the value.
                    thisValue.Dispose();
                    copiedValue.Dispose();
                }
            }

            return copy;
        }

        /// <summary>
        /// Prints with a limit of 1024 characters, in organized layout, and with copyToSystemMem
        /// true, so BeginRead runs before the fields are read.
        /// </summary>
        public override string ToString()
        {
            var str = new StringBuilder();
            ((ISafeStringConvertible)this).PrintToStringBuilder(str, 1024, true, true);
            return str.ToString();
        }

        /// <summary>
        /// Backs the DebuggerDisplay attribute and is itself hidden from the debugger's member
        /// view. It puts the type name in brackets before the text and passes false for
        /// copyToSystemMem, which makes the output carry the "(may be not updated)" marker.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public string ToStringDbg
        {
            get
            {
                var str = new StringBuilder();
                str.AppendFormat("[{0}] ", TypeInfo.GetTypedObjectInfo().name);
                ((ISafeStringConvertible)this).PrintToStringBuilder(str, 1024, true, false);
                
                return str.ToString();
            }
        }
        /// <summary>
        /// Prints the object as Name(field=value,...) in the order the field table enumerates its
        /// keys. Each value comes from GetValue, so per-field BeginRead still runs, and each is
        /// disposed after it is printed. A printedObjects set is created when null and passed to
        /// the helper, so nested values share one set.
        /// </summary>
        void ISafeStringConvertible.PrintToStringBuilder(StringBuilder sb, int characterLimit, bool nicelyOrganized, bool copyToSystemMem, HashSet<ISafeStringConvertible> printedObjects)
        {
            printedObjects = printedObjects ?? new HashSet<ISafeStringConvertible>();

            if (copyToSystemMem)
                BeginRead();
            else
                sb.Append("(may be not updated) ");

            sb.Append(TypeInfo.GetTypedObjectInfo().name);
            sb.Append('(');

            // Example: fields a and b give Name(a=…,b=…); the comma goes before every field except
            // the first.
            bool firstRun = true;
            QValue fieldValue;
            var ce = CoreLibrary.ComputationEngine;
            foreach (string fieldName in TypeInfo.GetTypedObjectInfo().fields.Keys)
            {
                if (!firstRun)
                    sb.Append(',');

                sb.Append(fieldName);
                sb.Append('=');
                fieldValue = GetValue(ce, fieldName);

                // Each value's text, including how it is cut at characterLimit, comes from the
                // helper.
                sb.Append(ISafeStringConvertibleHelpers.PrintValueToStringBuilder(fieldValue, printedObjects, characterLimit, nicelyOrganized, copyToSystemMem));
                fieldValue.Dispose();
                
                firstRun = false;
            }

            sb.Append(')');
        }

        /// <summary>
        /// Calls a method stored as a field: the field's value is fetched with GetValue and
        /// dispatched on its type. A lambda is invoked with args. An external function gets this
        /// pushed onto the evaluation stack first, so the callee can find its target there. Any
        /// other type throws NotSupportedException. The result is whatever value is popped from the
        /// engine's evaluation stack after the call.
        /// </summary>
        public QValue CallMethod(IComputationEngine engine, string methodName, QValue[] args)
        {
            var stack = engine.EvaluationStack;

            // A name the type does not define throws the field-undefined error here, before the
            // switch is reached.
            QValue val = GetValue(engine, methodName);

            try
            {
                switch (val.type)
                {
                    // This covers a defined field whose value is void.
                    case QValue.Types.QVT_VOID:
                        throw new ApplicationException(string.Format("Class method '{0}' not found!", methodName));

                    case QValue.Types.QVT_LAMBDAEXPRESSION:
                        (val.value as QLambdaExpression).Invoke(args);
                        break;

                    case QValue.Types.QVT_EXTERNAL_FUNCTION:
                        stack.Push(this);
                        (val.value as QLambdaExpression).Invoke(args);
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }
            finally
            {
                // The value fetched by GetValue is released even when the call throws.
                val.Dispose();
            }

            return stack.PopValue();
        }
        /// <summary>
        /// Turns a value into the byte image of a device pointer. Its length decides where trailing
        /// dims or a closure pointer are written.
        /// </summary>
        public delegate byte[] MarshalPointerDelegate(QValue value);
        /// <summary>
        /// Reads a pointer-like field of the given type at an offset in the buffer and returns it
        /// as a value; objects it creates can be added to createList.
        /// </summary>
        public delegate QValue UnmarshalPointerDelegate(Utils.MemorySpan<byte> bytes, long offset, QTypeInfo type, List<IRefCountable> createList);

        /// <summary>
        /// Writes this object into dst at offset, using layout t. Types flagged NoMarshalling throw
        /// an error that lists the class. Types that do not require marshalling write their base
        /// class first, then copy the rest of their raw block. All other types are written field by
        /// field at their offsets, with matrices, objects and lambdas held by pointer turned into
        /// bytes by marshalPointer.
        /// </summary>
        public unsafe void MarshalObj(TypedObjectInfo t, Utils.MemorySpan<byte> dst, long offset, MarshalPointerDelegate marshalPointer, IComputationEngine ce)
        {
            if ((t.flags & TypedObjectInfo.TypedObjectFlags.NoMarshalling) > 0)
            {
                // The message ends with a listing in class Name, then name : type per field, then
                // end form.
                StringBuilder err = new StringBuilder();
                err.Append(
                    "This object does not support marshalling! This is most likely because one of its members has an unspecified type!\n");
                err.AppendFormat("class {0}\n", t.name);
                foreach (TypedFieldInfo field in t.fields.Values)
                {
                    err.AppendFormat("\t{0} : {1}\n", field.name, field.type.ToString());
                }
                err.Append("end");
                throw new ApplicationException(err.ToString());
            }

            // for nonsafe types the memory layout of the raw object must be compatible with marshalledSize and the marshalling algorithm must be known beforehead
            if ((t.flags & TypedObjectInfo.TypedObjectFlags.RequiresMarshalling) == 0)
            {
                // Example: marshalledSize 24 with a base class of size 8. The base writes bytes
                // 0–7, then offset and xoffset grow by 8 and olen becomes 16, so bytes 8–23 of the
                // raw block go to dst at offset+8.
                int olen = t.marshalledSize;
                int xoffset = 0;
                if (t.BaseClass != null)
                {
                    // The recursion uses the base layout on this same object, so the base part of
                    // the raw block is written by its own rules.
                    MarshalObj(t.BaseClass, dst, offset, marshalPointer, ce);
                    offset += t.BaseClass.marshalledSize;
                    xoffset += t.BaseClass.marshalledSize;
                    olen -= t.BaseClass.marshalledSize;
                }

                object block = t.getRaw(this);
                // The block is pinned so the garbage collector cannot move it while its address is
                // used for the unmanaged copy.
                System.Runtime.InteropServices.GCHandle gch = GCHandle.Alloc(block, GCHandleType.Pinned);
                Unsafe.UnsafeCopyMemory(new IntPtr(dst.Pointer.ToInt64() + offset), new IntPtr(gch.AddrOfPinnedObject().ToInt64() + xoffset), olen);
                gch.Free();

                return;
            }

            // may not be most efficient compared to memory management via Pinned Memory
            byte[] pointer = null;
            // Each field's offset is taken from the object's start, not from the previous field,
            // so the order of the fields in the table does not change where bytes land.
            long originOffset = offset;
            foreach (TypedFieldInfo field in t.fields.Values)
            {
                QValue fieldvalue = field.get(ce, this);
                offset = originOffset + field.offset;
                switch (field.type.typeSpec)
                {
                    case QValue.Types.QVT_SCALAR:
                        // Non-integer scalars are written according to their float precision bits.
                        if ((field.type.flags & QTypeInfo.Flags.Integer) == 0)
                        {
                            switch (field.type.flags & QTypeInfo.Flags.Float_PrecisionMask)
                            {
                                case QTypeInfo.Flags.Float_Single:
                                    dst.WriteSingle(offset, (float)fieldvalue.ToDouble());
                                    break;
                                case QTypeInfo.Flags.Float_Double:
                                    dst.WriteDouble(offset, fieldvalue.ToDouble());
                                    break;
                                case QTypeInfo.Flags.Float_Half:
                                    // Half precision is written as its 16-bit pattern.
                                    dst.WriteInt16(offset, (short)fieldvalue.ToHalf().UShortValue);
                                    break;
                                case QTypeInfo.Flags.None: // unspecified floating point precision is voodoo
                                    if (ce.TypeEnvironment.ScalarType == ScalarTypes.Single)
                                        goto case QTypeInfo.Flags.Float_Single;
                                    if (ce.TypeEnvironment.ScalarType == ScalarTypes.Double)
                                        goto case QTypeInfo.Flags.Float_Double;

                                    // QVT_SCALAR will preferably be stored in double components
                                    // when marshalling to targets that do not support Double precision floating point types
                                    // this is a workaround to disable a correct marshalling of double types!
                                    goto case QTypeInfo.Flags.Float_Half;
                            }
                        }
                        else
                            switch (field.type.flags & QTypeInfo.Flags.Integer_PrecisionMask)
                            {
                                // An unspecified integer width is written as a 4-byte int32.
                                case QTypeInfo.Flags.None:
                                case QTypeInfo.Flags.Integer_int32:
                                    dst.WriteInt32(offset, fieldvalue.ToInt());
                                    break;
                                // Casts to 8-bit types keep only the low byte, so 300 becomes 44.
                                // The Convert calls throw OverflowException on values out of
                                // range, for example 40000 written as int16.
                                case QTypeInfo.Flags.Integer_int8:
                                    dst.WriteInt8(offset, (sbyte)fieldvalue.ToInt());
                                    break;
                                case QTypeInfo.Flags.Integer_int16:
                                    dst.WriteInt16(offset, Convert.ToInt16(fieldvalue.value));
                                    break;
                                case QTypeInfo.Flags.Integer_int64:
                                    dst.WriteInt64(offset, Convert.ToInt64(fieldvalue.value));
                                    break;
                                case QTypeInfo.Flags.Integer_uint32:
                                    dst.WriteUInt32(offset, Convert.ToUInt32(fieldvalue.value));
                                    break;
                                case QTypeInfo.Flags.Integer_uint8:
                                    dst.WriteUInt8(offset, (byte)fieldvalue.ToInt());
                                    break;
                                case QTypeInfo.Flags.Integer_uint16:
                                    dst.WriteUInt16(offset, Convert.ToUInt16(fieldvalue.value));
                                    break;
                                case QTypeInfo.Flags.Integer_uint64:
                                    dst.WriteUInt64(offset, Convert.ToUInt64(fieldvalue.value));
                                    break;
                                default:
                                    throw new NotImplementedException();
                            }
                        break;
                    case QValue.Types.QVT_COMPLEXSCALAR:
                        // FltComplex writes two floats at +0 and +4 for 8 bytes in total; Complex
                        // writes two doubles at +0 and +8 for 16 bytes. Any other ComplexFltType
                        // writes nothing.
                        if (ce.ComplexFltType == typeof(Math.FltComplex))
                        {
                            // The payload is unboxed as Math.Complex and then converted to the
                            // single-precision form.
                            Math.FltComplex val = (Math.FltComplex)(Math.Complex)fieldvalue.value;
                            dst.WriteSingle(offset, val.re);
                            dst.WriteSingle(offset + 4, val.im);
                        }
                        else if (ce.ComplexFltType == typeof(Math.Complex))
                        {
                            Math.Complex val = (Math.Complex)fieldvalue.value;
                            dst.WriteDouble(offset, val.re);
                            dst.WriteDouble(offset + 8, val.im);
                        }
                        break;
                    case QValue.Types.QVT_MATRIX:
                    case QValue.Types.QVT_CELLMATRIX:
                        Math.Matrix m = (Math.Matrix)fieldvalue.value;
                        // A null matrix is accepted only when the field's flags equal
                        // KernelOutputArgument exactly, and then nothing is written for it.
                        if (m == null)
                        {
                            if (field.flags != TypedFieldFlags.KernelOutputArgument)
                                throw new NotSupportedException(string.Format("Field '{0}' in '{1}': found a matrix null pointer. This is currently not allowed for program stability reasons!", field.name, t.name));
                            break;
                        }
                        // Example: with a pointer image of 8 bytes and max_dims 2, dims[0] and
                        // dims[1] go to offset+8 and offset+12. With max_dims 1, numel is written
                        // once at offset+8. Cell matrices always take this path.
                        if (!(field.type.typeLength.HasValue || field.type.fixedMatrixSize != null) ||
                             field.type.typeSpec == QValue.Types.QVT_CELLMATRIX)
                        {
                            // no element count given at compile time.. store pointer and size dynamically
                            // (retrieve dims at runtime from raw memory buffer)
                            int[] sz = field.type.InferMatrixSize();

                            // Without a marshalPointer, a field whose size can be inferred writes
                            // nothing, and one whose size cannot be inferred throws.
                            if (marshalPointer != null)
                            {
                                pointer = marshalPointer(m);
                                dst.BlockCopyFromArray(pointer, 0, offset, pointer.Length);

                                // HACK: include dims in every buffer
                                int marshalledPointerLength = pointer.Length;
                                if (field.type.max_dims == 1)
                                    dst.WriteInt32(offset + marshalledPointerLength, Math.Math2.LongToInt(m.numel));
                                else
                                    for (int i = 0; i < field.type.max_dims; i++)
                                        dst.WriteInt32(offset + marshalledPointerLength + i * 4, m.dims[i]);
                                        
                            }
                            else if (sz == null)
                                NotSupportedMarshallingException(field);
                        }
                        else
                        {
                            // A fixed-size matrix is copied inline. For an integer field type,
                            // float, double and half elements are first truncated toward zero into
                            // ints, so 2.7 becomes 2 and -1.5 becomes -1.
                            Array raw = m.raw;

                            // convert floating point into int if unsigned/signed int is requested
                            if (field.type.IsIntegerMatrixType || (field.type.flags & QTypeInfo.Flags.Integer) > 0)
                            {
                                if (m.elemTypeId == Math.MatrixElemTypeId.Single)
                                {
                                    float[] fa = (float[])raw;
                                    int[] ia = new int[fa.Length];
                                    for (int i = 0; i < fa.Length; i++) ia[i] = (int)fa[i];
                                    raw = ia;
                                }
                                else if (m.elemTypeId == Math.MatrixElemTypeId.Double)
                                {
                                    double[] da = (double[])raw;
                                    int[] ia = new int[da.Length];
                                    for (int i = 0; i < da.Length; i++) ia[i] = (int)da[i];
                                    raw = ia;
                                }
                                else if (m.elemTypeId == Math.MatrixElemTypeId.Half)
                                {
                                    Math.HalfFloat[] da = (Math.HalfFloat[])raw;
                                    int[] ia = new int[da.Length];
                                    for (int i = 0; i < da.Length; i++) ia[i] = (int)(float)da[i];
                                    raw = ia;
                                }
                            }


                            dst.BlockCopyFromArray(raw, 0, offset, raw.Length);
                        }
                        break;
                    case QValue.Types.QVT_COMPLEXMATRIX:
                        Math.ComplexMatrix cm = (Math.ComplexMatrix)fieldvalue.value;
                        if (cm == null)
                        {
                            if (field.flags != TypedFieldFlags.KernelOutputArgument)
                                throw new NotSupportedException(string.Format("Field '{0}' in '{1}': found a matrix null pointer. This is currently not allowed for program stability reasons!", field.name, t.name));
                            break;
                        }
                        // A dynamically sized complex matrix needs marshalPointer or it throws,
                        // then gets its pointer and trailing dims written as real matrices do.
                        if (!(field.type.typeLength.HasValue || field.type.fixedMatrixSize != null))
                        {
                            // no element count given at compile time.. store pointer and size dynamically
                            // (retrieve dims at runtime from raw memory buffer)
                            if (marshalPointer == null) NotSupportedMarshallingException(field);
                            pointer = marshalPointer(cm);
                            dst.BlockCopyFromArray(pointer, 0, offset, pointer.Length);

                            // HACK: include dims in every buffer
                            int marshalledPointerLength = pointer.Length;
                            if (field.type.max_dims == 1)
                                dst.WriteInt32(offset + marshalledPointerLength, Math.Math2.LongToInt(cm.numel));
                            else
                                for (int i = 0; i < field.type.max_dims; i++)
                                    dst.WriteInt32(offset + marshalledPointerLength + i * 4, cm.dims[i]);
                        }
                        else
                        {
                            // A fixed-size complex matrix copies numel elements of its raw data
                            // inline.
                            dst.BlockCopyFromArray(cm.raw, 0, offset, Math.Math2.LongToInt(cm.numel));
                        }
                        break;
                    case QValue.Types.QVT_TYPEDOBJECT:
                        // A pointer field stores only the image from marshalPointer. An embedded
                        // object is written in place by recursing with the field's own layout at
                        // this offset.
                        if (field.type.IsPointer)
                        {
                            if (marshalPointer == null) NotSupportedMarshallingException(field);
                            QTypedObject obj = (QTypedObject)fieldvalue.value;
                            pointer = marshalPointer(obj);
                            dst.BlockCopyFromArray(pointer, 0, offset, pointer.Length);
                        }
                        else
                        {
                            QTypedObject obj = (QTypedObject)fieldvalue.value;
                            obj.MarshalObj(field.type.typedObjectDef, dst, offset, marshalPointer, ce);
                        }
                        break;
                    // A lambda must be a device function unless it is null. Two pointer images are
                    // written back to back: with 8-byte images, the function goes at offset and
                    // its closure at offset+8. A null lambda has both images made from null.
                    case QValue.Types.QVT_LAMBDAEXPRESSION:
                        if (marshalPointer == null) NotSupportedMarshallingException(field);
                        QLambdaExpression lamExpr = (QLambdaExpression)fieldvalue.value;
                        if (lamExpr != null && lamExpr.functionDescriptor.functionType != FunctionTypes.DeviceFunction)
                            throw new NotSupportedException(string.Format("Field '{0}' in '{1}': should be a __device__ function!", field.name, t.name));

                        pointer = marshalPointer(lamExpr);
                        int pLength = pointer.Length;
                        dst.BlockCopyFromArray(pointer, 0, offset, pointer.Length);
                        pointer = marshalPointer(lamExpr != null ? lamExpr.closure : null);
                        dst.BlockCopyFromArray(pointer, 0, offset + pLength, pointer.Length);
                        break;

                    default:
                        throw new NotImplementedException();
                }
            }
        }

        /// <summary>
        /// Always throws NotSupportedException naming the field.
        /// </summary>
        void NotSupportedMarshallingException(TypedFieldInfo fieldInfo)
        {
            throw new NotSupportedException(string.Format("Field '{0}' contains a matrix that could not be serialized", fieldInfo.name));
        }

        /// <summary>
        /// Rounds up to a multiple of 8 when target pointers are 8 bytes, so 13 becomes 16 and 16
        /// stays 16. For any other pointer size the offset comes back unchanged.
        /// </summary>
        internal static int Align(int offset, TypeEnvironment typeEnvironment)
        {
            if (typeEnvironment.targetPtrSize == 8)
                offset = ((offset + 7) & ~7);
            return offset;
        }

        /// <summary>
        /// Replaces a reference field of obj with a value read from device memory. Storing the same
        /// object again does nothing. A non-null old reference goes onto releaseList for the caller
        /// to release later instead of being disposed here. A non-null typed object stored in a
        /// pointer field is linked with addRef false.
        /// </summary>
        private unsafe void UpdatePointerFromDevMemory(QTypedObject obj, TypedFieldInfo field, IComputationEngine ce, QValue value, List<IRefCountable> releaseList)
        {
            // The as cast yields null when the old value is not ref-countable, and then nothing is
            // queued.
            var oldDevPointer = (field.get(ce, obj).value as IRefCountable);
            var isPtr = field.type.IsPointer;
            if (value.value == oldDevPointer)
                return;

            // link old (i.e. sub) objects to be released
            if (oldDevPointer != null) releaseList.Add(oldDevPointer);
            field.set(ce, obj, value);

            if (isPtr && value.type == QValue.Types.QVT_TYPEDOBJECT && value.value != null)
                obj.Link((QTypedObject)value.value, false);
        }

        
        /// <summary>
        /// Reads this object back from src at offset, the reverse of MarshalObj. A type that needs
        /// no marshalling copies marshalledSize bytes into its pinned raw block in one step and
        /// stores the block back with setRaw. Otherwise each field is read at originOffset plus its
        /// offset. Replaced references go to releaseList, and objects made by unmarshalPointer can
        /// be added to createList.
        /// </summary>
        public unsafe void UnmarshalObj(TypedObjectInfo classDef, Utils.MemorySpan<byte> src, long offset, IComputationEngine ce, List<IRefCountable> releaseList, List<IRefCountable> createList, UnmarshalPointerDelegate unmarshalPointer)
        {
            if ((classDef.flags & TypedObjectInfo.TypedObjectFlags.RequiresMarshalling )== 0)
            {
                // deserialize raw memory only 
                object block = classDef.getRaw(this);
                GCHandle gch = GCHandle.Alloc(block, GCHandleType.Pinned);
                Unsafe.UnsafeCopyMemory(gch.AddrOfPinnedObject(), new IntPtr(src.Pointer.ToInt64() + offset), classDef.marshalledSize);
                gch.Free();
                classDef.setRaw(this, block);
                return;
            }

            long originOffset = offset;
            foreach (var field in classDef.fields.Values)
            {
                QValue.Types type = field.type.typeSpec;
                offset = originOffset + field.offset;
                switch (type)
                {
                    // Scalars are stored as doubles, integers included, except half precision,
                    // which is kept as a HalfFloat value.
                    case QValue.Types.QVT_SCALAR:
                        if ((field.type.flags & QTypeInfo.Flags.Integer) == 0)
                        {
                            switch (field.type.flags & QTypeInfo.Flags.Float_PrecisionMask)
                            {
                                case QTypeInfo.Flags.Float_Single:
                                    field.set(ce, this, new QValue((double)src.ReadSingle(offset)));
                                    break;
                                case QTypeInfo.Flags.Float_Double:
                                    field.set(ce, this, new QValue(src.ReadDouble(offset)));
                                    break;
                                case QTypeInfo.Flags.Float_Half:
                                    field.set(ce, this, new QValue(Math.HalfFloat.FromUShort((ushort)src.ReadInt16(offset))));
                                    break;
                                // Any precision not matched above follows the engine's scalar
                                // type, like the None case when marshalling.
                                default: // unspecified floating point precision is voodoo
                                    if (ce.TypeEnvironment.ScalarType == ScalarTypes.Single)
                                        goto case QTypeInfo.Flags.Float_Single;
                                    if (ce.TypeEnvironment.ScalarType == ScalarTypes.Double)
                                        goto case QTypeInfo.Flags.Float_Double;

                                    // QVT_SCALAR will preferably be stored in double components
                                    // when marshalling to targets that do not support Double precision floating point types
                                    // this is a workaround to disable a correct marshalling of double types!
                                    goto case QTypeInfo.Flags.Float_Half;
                            }
                        }
                        else
                            switch (field.type.flags & QTypeInfo.Flags.Integer_PrecisionMask)
                            {
                                case QTypeInfo.Flags.None:
                                case QTypeInfo.Flags.Integer_int32:
                                    field.set(ce, this, new QValue((double)src.ReadInt32(offset)));
                                    break;
                                case QTypeInfo.Flags.Integer_int8:
                                    field.set(ce, this, new QValue((double)src.ReadInt8(offset)));
                                    break;
                                case QTypeInfo.Flags.Integer_int16:
                                    field.set(ce, this, new QValue((double)src.ReadInt16(offset)));
                                    break;
                                case QTypeInfo.Flags.Integer_int64:
                                    field.set(ce, this, new QValue((double)src.ReadInt64(offset)));
                                    break;
                                case QTypeInfo.Flags.Integer_uint32:
                                    field.set(ce, this, new QValue((double)src.ReadUInt32(offset)));
                                    break;
                                case QTypeInfo.Flags.Integer_uint8:
                                    field.set(ce, this, new QValue((double)src.ReadUInt8(offset)));
                                    break;
                                case QTypeInfo.Flags.Integer_uint16:
                                    field.set(ce, this, new QValue((double)src.ReadUInt16(offset)));
                                    break;
                                case QTypeInfo.Flags.Integer_uint64:
                                    field.set(ce, this, new QValue((double)src.ReadUInt64(offset)));
                                    break;

                                default:
                                    throw new NotImplementedException();
                            }
                        break;

                    case QValue.Types.QVT_COMPLEXSCALAR:
                        Math.Complex cplx;
                        // Any ComplexFltType other than FltComplex is read as two doubles at +0
                        // and +8.
                        if (ce.ComplexFltType == typeof(Math.FltComplex))
                        {
                            float re = src.ReadSingle(offset);
                            float im = src.ReadSingle(offset + 4);
                            cplx = new Math.Complex(re, im);
                        }
                        else
                        {
                            double re = src.ReadDouble(offset);
                            double im = src.ReadDouble(offset + 8);
                            cplx = new Math.Complex(re, im);
                        }
                        field.set(ce, this, new QValue(cplx));
                        break;

                    case QValue.Types.QVT_MATRIX:
                        // find out if matrix has length specification at compile time..
                        // if not, we need to alloc a matrix, since its full megamorphic
                        // set matrix raw data later
                        bool hasFixLength = (field.type.typeLength.HasValue || field.type.fixedMatrixSize != null);
                        // A dynamically sized matrix is replaced by whatever unmarshalPointer
                        // builds from the pointer image, as long as that delegate is given.
                        if (!hasFixLength && unmarshalPointer != null)
                        {
                            UpdatePointerFromDevMemory(this, field, ce, unmarshalPointer(src, offset, field.type, createList), releaseList);
                        }
                        else
                        {
                            // Otherwise the existing matrix is refilled in place with numel
                            // elements, and a size that cannot be inferred throws first.
                            int[] size = field.type.InferMatrixSize();

                            if (size == null)
                                NotSupportedMarshallingException(field);

                            Math.Matrix m = (Math.Matrix)field.get(ce, this).value;
                            m.BeginWrite();
                            src.BlockCopyToArray(m.raw, 0, offset, m.numel);
                            field.set(ce, this, m);
                            // Only fixed-length fields drop a reference after the store.
                            if (hasFixLength) m.Release(); // dereference from stackalloc
                        }
                        break;
                    case QValue.Types.QVT_CELLMATRIX:
                        // Cell matrices are always rebuilt through unmarshalPointer, which must
                        // not be null here.
                        UpdatePointerFromDevMemory(this, field, ce, unmarshalPointer(src, offset, field.type, createList), releaseList);
                        break;
                    case QValue.Types.QVT_COMPLEXMATRIX:
                        hasFixLength = (field.type.typeLength.HasValue || field.type.fixedMatrixSize != null);
                        if (!hasFixLength && unmarshalPointer != null)
                        {
                            UpdatePointerFromDevMemory(this, field, ce, unmarshalPointer(src, offset, field.type, createList), releaseList);
                        }
                        else
                        {
                            int[] size = field.type.InferMatrixSize();

                            if (size == null)
                                NotSupportedMarshallingException(field);

                            Math.ComplexMatrix m = (Math.ComplexMatrix)field.get(ce, this).value;
                            m.BeginWrite();
                            src.BlockCopyToArray(m.raw, 0, offset, m.numel);
                            field.set(ce, this, m);
                            if (hasFixLength) m.Release(); // dereference from stackalloc
                        }
                        break;
                    case QValue.Types.QVT_TYPEDOBJECT:
                        if (field.type.IsPointer)
                        {
                            UpdatePointerFromDevMemory(this, field, ce, unmarshalPointer(src, offset, field.type, createList), releaseList);
                        }
                        else
                        {
                            // An embedded object is refilled recursively at this offset with its
                            // own layout, then stored back into the field.
                            QTypedObject obj = (QTypedObject)field.get(ce, this).value;
                            obj.UnmarshalObj(field.type.typedObjectDef, src, offset, ce, releaseList, createList, unmarshalPointer);
                            field.set(ce, this, obj);
                        }
                        break;
                    case QValue.Types.QVT_LAMBDAEXPRESSION:
                        // do nothing for device callback functions (should be unmodified..)
                        break;

                    default:
                        throw new NotImplementedException();
                }
            }
        }

        /// <summary>
        /// Returns an empty string here, and decRef is not used; subclasses may override it.
        /// </summary>
        public virtual string DebugInfoToString(bool decRef)
        {
            return string.Empty;
        }
    }





}
