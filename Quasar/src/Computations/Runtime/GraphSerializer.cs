/*
 * Walks a graph of QValues depth-first and builds a mapped copy of it, with a per-node mapping
 * delegate chosen by mode: deep copying, turning typed objects into plain keyed objects tagged
 * with their class name, or turning such tagged objects back into typed instances. Process is the
 * entry point. For each container node it asks the delegate for an empty or shallow target and
 * records source to target in a dictionary. Only then does it fill the target's elements or fields
 * by recursive Process calls. Because the record comes before the recursion, a node reached twice,
 * even through a cycle, yields the same target instead of looping.
 */
using Quasar.Computations.Math;
using Quasar.TypeSystem;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Quasar.Computations.Runtime
{
    public class GraphSerializer
    {
        /// <summary>
        /// UserDefined is only reachable through the delegate constructor; passing it to the mode
        /// constructor falls into the default branch and throws.
        /// </summary>
        public enum Modes { Serialize, Deserialize, Clone, UserDefined }
        /// <summary>
        /// A mapping receives the serializer and one source node and returns the target node for
        /// it; Process, not the mapping, fills in children afterwards.
        /// </summary>
        public delegate QValue ObjectMappingDelegate(GraphSerializer graph, QValue src);

        /// <summary>
        /// Clone starts from a copy of the node, and Process then overwrites its reference-holding
        /// elements and fields with recursively cloned children.
        /// </summary>
        static ObjectMappingDelegate cloneObjectMap = (graph, src) =>
        {
            return CoreLibrary.copy(src);
        };

        /// <summary>
        /// Maps each source node already visited to its target; it is never cleared, so several
        /// Process calls on one instance share targets for shared nodes.
        /// </summary>
        protected Dictionary<QValue, QValue> data = new Dictionary<QValue, QValue>();

        protected ObjectMappingDelegate objectMapping;
        protected IComputationEngine ce;
        protected bool isSerializing;
        protected Modes mode;

        public GraphSerializer(IComputationEngine ce, Modes mode)
        {
            this.ce = ce;
            this.mode = mode;
            switch (mode)
            {
                case Modes.Clone: objectMapping = cloneObjectMap; break;
                case Modes.Serialize: objectMapping = SerializingMappingFunction; break;
                case Modes.Deserialize: objectMapping = DeserializingMappingFunction; break;
                default: throw new NotSupportedException();
            }
        }

        public GraphSerializer(IComputationEngine ce, ObjectMappingDelegate objectMapping)
        {
            this.ce = ce;
            this.objectMapping = objectMapping;
            this.mode = Modes.UserDefined;
        }

        public IComputationEngine ComputationEngine { get { return ce; } }
        /// <summary>
        /// All array entries go through the same dictionary, so two entries referring to one node
        /// map to one target.
        /// </summary>
        public QValue[] Process(QValue[] obj) { QValue[] res = new QValue[obj.Length]; for (int i = 0; i < obj.Length; ++i) res[i] = Process(obj[i]); return res; }
        public QValue Process(QValue obj)
        {
            // Scalars, complex scalars, strings and void are returned as-is and never enter the
            // dictionary; other unlisted types are only allowed in Clone and UserDefined modes.
            switch (obj.type)
            {
                case QValue.Types.QVT_VOID:
                case QValue.Types.QVT_SCALAR:
                case QValue.Types.QVT_COMPLEXSCALAR:
                case QValue.Types.QVT_STRING:
                    return obj;
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_COMPLEXMATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                case QValue.Types.QVT_TYPEDOBJECT:
                case QValue.Types.QVT_UNTYPEDOBJECT:
                    break;
                default:
                    if (mode != Modes.UserDefined &&
                        mode != Modes.Clone)
                        throw new NotSupportedException(string.Format("Serialization of objects of type '{0}' is currently not supported!", obj.TypeName));
                    break;
            }
            
            QValue c;
            // A hit here is what keeps shared references shared and stops recursion on cycles.
            if (data.TryGetValue(obj, out c))
                return c;

            switch (obj.type)
            {
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                    {
                        // A null matrix value is replaced by an empty matrix of the engine's
                        // floating type before mapping, so the mapping functions always see a
                        // Matrix.
                        if (obj.value == null)
                        {
                            obj = new Matrix(ComputationEngine.FltType, new int[1]); //empty matrix
                        }
                        Matrix src = (Matrix)obj.value;

                        // The target is recorded before the elements are walked, so an element
                        // that refers back to this matrix resolves to the same target.
                        c = objectMapping(this, obj);
                        data[obj] = c;

                        // Only element kinds that hold references are walked; numeric elements are
                        // left as the mapping produced them.
                        switch (src.elemTypeId)
                        {
                            case MatrixElemTypeId.ComplexMatrix:
                            case MatrixElemTypeId.Matrix:
                            case MatrixElemTypeId.QValue:
                            case MatrixElemTypeId.UntypedObject:
                            case MatrixElemTypeId.TypedObjectPtr:
                                {
                                    src = (Matrix)c.value;
                                    // Elements are written into the target matrix c.value, while
                                    // the values are read from the source obj.
                                    src.BeginWrite();
                                    for (int i = 0; i < src.numel; ++i)
                                    {
                                        QValue e = Process(((Matrix)obj).GetAt(i));
                                        src.SetAt(i, e);
                                        // The processed element is disposed once SetAt has stored
                                        // it, the same release pattern used for fields below.
                                        e.Dispose();
                                    }
                                    break;
                                }
                            // Function-pointer elements stop the whole traversal with an exception
                            // in every mode.
                            case MatrixElemTypeId.FunctionPointer:
                                throw new NotSupportedException("Serialization of function pointers is currently not supported!");
                        }

                        break;
                    }
                case QValue.Types.QVT_COMPLEXMATRIX:
                    {
                        c = objectMapping(this, obj);
                        data[obj] = c;
                        break;
                    }

                case QValue.Types.QVT_TYPEDOBJECT:
                    {
                        c = objectMapping(this, obj);
                        data[obj] = c;
                        // A null typed object maps to a null target, which has no fields to fill.
                        if (c.value == null)
                            break;

                        // In Serialize mode the source is a typed object and the target a QObject,
                        // so fields are read through the type's field list and written by name.
                        if (this.mode == Modes.Serialize)
                        {
                            QTypedObject qObj = (QTypedObject)obj.value;
                            QObject tgt = (QObject)c.value;
                            foreach (var field in qObj.TypeInfo.typedObjectDef.fields.Values)
                            {
                                QValue fieldValue = qObj.GetValue(ce, field.name);
                                QValue serializedField = Process(fieldValue);
                                tgt[field.name] = serializedField;
                                fieldValue.Dispose();
                            }
                        }
                        else if (this.mode == Modes.Deserialize)
                        {
                            // In Deserialize mode the roles flip: the source payload is a QObject
                            // keyed by field name, and the fields to restore come from the
                            // target's type, so keys not declared by the type are ignored.
                            QObject qObj = (QObject)obj.value;
                            QTypedObject tgt = (QTypedObject)c.value;

                            foreach (var field in tgt.TypeInfo.typedObjectDef.fields.Values)
                            {
                                QValue subObj = qObj[field.name];
                                QValue obj2 = Process(subObj);
                                tgt.SetValue(ce, field.name, obj2);  //this looses object identity, but must be done this way since value-semantics when setting struct fields (those must be set to the field at once)
                                obj2.Dispose();
                            }
                        }
                        else
                        {
                            // Clone and UserDefined modes copy typed-to-typed, reading each field
                            // through its getter and writing through SetValue.
                            var qObj = (QTypedObject)obj.value;
                            var tgt = (QTypedObject)c.value;
                            if (qObj != null)
                            {
                                var typeInfo = qObj.TypeInfo.typedObjectDef;
                                foreach (var field in typeInfo.fields.Values)
                                {
                                    QValue subObj = field.get(ce, qObj);
                                    QValue obj2 = Process(subObj);
                                    tgt.SetValue(ce, field.name, obj2);  //this looses object identity, but must be done this way since value-semantics when setting struct fields (those must be set to the field at once)
                                    obj2.Dispose();
                                }
                            }
                        }
                        break;
                    }
                case QValue.Types.QVT_UNTYPEDOBJECT:
                    {
                        c = objectMapping(this, obj);
                        data[obj] = c;

                        QObject qObj = (QObject)obj.value;
                        QObject tgt = (QObject)c.value;
                        if (qObj != null)
                        {
                            // ToArray takes the keys up front so the loop can assign into tgt,
                            // which in Deserialize mode is the same QObject as qObj.
                            foreach (var key in qObj.ToArray())
                            {
                                tgt[key] = Process(qObj[key]);
                                tgt[key].Dispose();
                            }
                        }
                        break;
                    }
                case QValue.Types.QVT_LAMBDAEXPRESSION:
                    {
                        // The closure is passed through the mapping delegate directly, not through
                        // Process, so its fields are not walked recursively here.
                        c = objectMapping(this, obj);
                        var le = (QLambdaExpression)c.value;
                        le.closure = (QTypedObject)objectMapping(this, le.closure);
                        break;
                    }
            }
            return c;
        }

        #region SerializationMappings

        /// <summary>
        /// Builds an empty or shallow serialized counterpart for one node; Process fills in nested
        /// values afterwards.
        /// </summary>
        protected static QValue SerializingMappingFunction(GraphSerializer graphSer, QValue obj)
        {
            QValue tgt;
            switch (obj.type)
            {
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                    {
                        Matrix src = (Matrix)obj.value;
                        src.BeginRead();
                        // Matrices of reference-countable elements get a fresh, empty element
                        // array of the same size and dims, to be filled with processed elements;
                        // other matrices are built over src.raw directly.
                        if (src.IsElemRefCountable)
                        {
                            if (src.elemTypeId == MatrixElemTypeId.ComplexMatrix)
                                tgt = new Matrix(GenericTypes.NewArray(typeof(ComplexMatrix), src.numel), src.dims);
                            else if (src.elemTypeId == MatrixElemTypeId.Matrix)
                                tgt = new Matrix(GenericTypes.NewArray(typeof(Matrix), src.numel), src.dims);
                            else
                                tgt = new Matrix(GenericTypes.NewArray(src.elemType, src.numel), src.dims);
                        }
                        else
                            tgt = new Matrix(src.raw, src.dims);
                        break;
                    }
                case QValue.Types.QVT_COMPLEXMATRIX:
                    {
                        ComplexMatrix src = (ComplexMatrix)obj.value;
                        src.BeginRead();
                        tgt = new ComplexMatrix(src.raw, src.dims);
                        break;
                    }
                case QValue.Types.QVT_UNTYPEDOBJECT:
                    {
                        QObject src = (QObject)obj.value;
                        tgt = new QObject();
                        break;
                    }
                case QValue.Types.QVT_TYPEDOBJECT:
                    {
                        if (obj.value == null)
                        {
                            // A null typed object stays as the same QValue, which Process then
                            // leaves unwalked.
                            tgt = obj;
                        }
                        else
                        {
                            // The result keeps the typed-object tag but carries a QObject payload;
                            // the "@class" entry holds the type name that
                            // DeserializingMappingFunction later resolves.
                            tgt = new QValue(QValue.Types.QVT_TYPEDOBJECT, new QObject());
                            ((QObject)tgt.value)["@class"] = obj.TypeName;
                        }
                        break;
                    }
                default:
                    throw new NotSupportedException();
            }
            return tgt;
        }

        /// <summary>
        /// Rebuilds an engine-native node from its serialized form, adapting floating-point
        /// precision and element array types to the current engine.
        /// </summary>
        protected static QValue DeserializingMappingFunction(GraphSerializer graphSer, QValue obj)
        {
            QValue tgt = null;
            switch (obj.type)
            {
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                    {
                        Matrix src = (Matrix)obj.value;

                        Array rawdata = src.raw;
                        // Single or Double data is converted when it differs from the engine's
                        // FltType, e.g. a Double matrix loaded into an engine whose FltType is
                        // Single gets a new Single array of numel values.
                        if (src.elemTypeId == MatrixElemTypeId.Single || src.elemTypeId == MatrixElemTypeId.Double)   //accept different floating-point types
                        {
                            if (src.elemType != graphSer.ce.FltType)
                            { //convert matrix to current floating type
                                rawdata = GenericTypes.NewArray(graphSer.ce.FltType, src.numel);
                                GenericTypes.Convert(src.raw, 0, rawdata, 0, src.numel);
                            }
                        }


                        int maxdims = (int)src.elemMaxDims;
                        // When nested matrices carry no stored max-dims, the value is taken from
                        // the largest numdims among the elements, and the element array is
                        // replaced by an empty one of the factory's matrix type for Process to
                        // fill.
                        if (src.elemTypeId == MatrixElemTypeId.Matrix && maxdims == 0)
                        {
                            maxdims = src.raw_ptr<Matrix>().Max((mtx) => mtx.numdims);
                            rawdata = GenericTypes.NewArray(graphSer.ce.MatrixFactory.MatrixType, src.numel);
                        }
                        if (src.elemTypeId == MatrixElemTypeId.ComplexMatrix && maxdims == 0)
                        {
                            maxdims = src.raw_ptr<ComplexMatrix>().Max((mtx) => mtx.numdims);
                            rawdata = GenericTypes.NewArray(graphSer.ce.MatrixFactory.ComplexMatrixType, src.numel);
                        }
                            

                        tgt = graphSer.ce.MatrixFactory.New(AllocationFlags.None, rawdata, new ElemMaxDims(maxdims), src.dims);
                        break;
                    }
                case QValue.Types.QVT_COMPLEXMATRIX:
                    {
                        ComplexMatrix src = (ComplexMatrix)obj.value;
                        // Complex data is not converted; a precision mismatch with the engine's
                        // complex type throws.
                        if (src.elemType != graphSer.ce.ComplexFltType)
                            throw new NotImplementedException("Floating point precision does not match!");
                        tgt = graphSer.ce.MatrixFactory.Complex(AllocationFlags.None, src.raw, src.dims);
                        break;
                    }
                case QValue.Types.QVT_UNTYPEDOBJECT:
                    {
                        QObject src = (QObject)obj.value;
                        // Untyped objects are reused, not copied, so Process rewrites their
                        // entries in place with deserialized values.
                        tgt = src;
                        break;
                    }
                case QValue.Types.QVT_TYPEDOBJECT:
                    {
                        if (obj.value == null)
                        {
                            tgt = obj;
                        }
                        else
                        {
                            // The "@class" entry written during serialization names the type to
                            // look up; lookup is asked to raise an error when the type does not
                            // exist.
                            string typePath = (string)((QObject)obj.value)["@class"];
                            bool unitTypeCreated;
                            TypedObjectInfo typeInfo = graphSer.ce.FindType(typePath, TypeResolverFlags.GenerateErrorIfNotExists, out unitTypeCreated).GetTypedObjectInfo();

                            // A fresh instance of the resolved type is created here; its fields
                            // are populated afterwards by Process from the QObject entries.
                            tgt = typeInfo.CreateInstance<QTypedObject>(graphSer.ce, true, null);
                        }
                        break;
                    }
                default:
                    throw new NotSupportedException();
            }

            return tgt;
        }
        #endregion
    }

}
