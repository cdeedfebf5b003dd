/*
 * Wraps System.Xml DOM nodes as script-visible qxmlnode objects and converts Quasar values to and
 * from XML elements. XmlLib.run stores the computation engine in a static field that CreateMatrix,
 * serialize and deserialize read, so run must be called before those are used. Each XmlNode keeps
 * a list of wrapper objects for its DOM children. That list is rebuilt from the DOM on
 * construction, on innerxml assignment and on load, and get and deserialize read it. serialize
 * writes a value as an element with a type attribute plus either inner text or child elements, and
 * deserialize parses that type name back and rebuilds the value recursively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Compiler;
using Quasar.TypeSystem;
using System.Xml;
using System.IO;

namespace Quasar.Xml
{
    /// <summary>
    /// Static helpers shared by every qxmlnode. It holds session state set by run and the text
    /// codecs used by serialize and deserialize.
    /// </summary>
    public class XmlLib
    {
        /// <summary>
        /// Engine stored by run. It is used for matrix creation, type parsing and typed-object
        /// field access, and it is shared by all nodes.
        /// </summary>
        internal static IComputationEngine ce;
        /// <summary>
        /// Evaluation stack stored by run alongside the engine.
        /// </summary>
        internal static IEvaluationStack es;

        public XmlLib() { }

        /// <summary>
        /// Loads XmlLib into a Quasar session.
        /// </summary>
        public static void run(IComputationEngine ce, IEvaluationStack es)
        {
            XmlLib.ce = ce;
            XmlLib.es = es;
        }

        public static void main(QValue args) { }

        public static void cleanup() { }

        internal static Matrix CreateMatrix<T>(IEnumerable<T> data, params int[] dims)
            where T:QObject
        {
            // Copies the sequence into an array and passes it to the engine's matrix factory with
            // the given dimensions; children passes a single dimension equal to the count.
            return ce.MatrixFactory.New(AllocationFlags.None, data.ToArray(), dims);
        }

        internal static string XmlEncode(string value)
        {
            // Fragment conformance lets a bare text value be written without a root element or XML
            // declaration.
            XmlWriterSettings settings = new XmlWriterSettings() {
                ConformanceLevel = ConformanceLevel.Fragment,
            };

            StringBuilder sb = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(sb, settings))
            {
                // WriteString escapes markup characters, so for example "a<b" comes out as
                // "a&lt;b".
                writer.WriteString(value);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reverses XmlEncode by reading the text as a fragment; the first node read is the text
        /// node, and its Value holds the unescaped characters.
        /// </summary>
        internal static string XmlDecode(string xmlEncodedValue)
        {
            XmlReaderSettings settings = new XmlReaderSettings() {
                ConformanceLevel = ConformanceLevel.Fragment,
            };

            using (var stringReader = new StringReader(xmlEncodedValue))
            using (var xmlReader = XmlReader.Create(stringReader, settings))
            {
                // For an empty input Read finds no node and Value is empty, so an empty string
                // round-trips to an empty string.
                xmlReader.Read();
                return xmlReader.Value;
            }
        }

        /// <summary>
        /// Reads back a complex number as Complex.ToString writes it ("re+imi", "re-imi"): the
        /// parts are split at the last sign that is neither the first character nor an exponent's.
        /// </summary>
        internal static Complex ParseComplex(string text)
        {
            // k starts on the trailing 'i'. The loop pre-decrements, so it scans from the
            // character before 'i' down to index 1. Index 0 is never checked, which lets a leading
            // sign stay with the real part.
            int k = text.Length - 1;
            while (--k > 0 && !((text[k] == '+' || text[k] == '-') && char.ToLower(text[k - 1]) != 'e')) ;
            // Worked example "1.5-2e-3i" (length 9): the '-' at 6 is skipped because it follows
            // 'e', and the scan stops at 3. Real is "1.5" and imaginary is Substring(3, 5) =
            // "-2e-3". With no interior sign k reaches 0, and the empty real part makes
            // Double.Parse throw.
            return new Complex(Double.Parse(text.Substring(0, k).TrimEnd('+')), Double.Parse(text.Substring(k, text.Length - k - 1)));
        }
    }

    /// <summary>
    /// Exposed to scripts as qxmlnode. Each instance pairs one DOM node with a list of wrappers for
    /// its direct children.
    /// </summary>
    [QObject.ClassVisible("qxmlnode")]
    [System.ComponentModel.CategoryAttribute("Utilities/XML")]
    public class XmlNode : QObject
    {
        /// <summary>
        /// The DOM node this wrapper stands for. It may be the XmlDocument itself, an element, or a
        /// text or other child node.
        /// </summary>
        protected readonly System.Xml.XmlNode _wrappedNode;

        /// <summary>
        /// A parameterless construction gives a new empty document, which is the only kind of node
        /// that save and load accept.
        /// </summary>
        public XmlNode(): this(new XmlDocument()) { }

        /// <summary>
        /// Cache of wrappers for direct DOM children. get hands back these same instances, and
        /// deserialize walks them in order.
        /// </summary>
        protected List<XmlNode> _children = new List<XmlNode>();

        public XmlNode(System.Xml.XmlNode wrappedNode)
        {
            this._wrappedNode = wrappedNode;
            // Building the cache constructs a wrapper per child, and each of those builds its own
            // cache, so the whole subtree is wrapped eagerly.
            this.InternalUpdate();
        }

        public override string ToString()
        {
            return this._wrappedNode.OuterXml;
        }

        /// <summary>
        /// An XmlDocument has no OwnerDocument, so the root returns itself. Any other node returns
        /// the document it belongs to, which must create new elements.
        /// </summary>
        private XmlDocument Owner
        {
            get {
                if (this._wrappedNode is XmlDocument)
                    return (XmlDocument)this._wrappedNode;
                return this._wrappedNode.OwnerDocument;
            }
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description("function: qxmlnode.add\n\nAdds an XML node with the specified name\n\nUsage:\nfunction [node : qxmlnode] = qxmlnode.add(name : string)")]
        public XmlNode add(string text)
        {
            // CreateElement throws for names that are not valid XML names. Because serialize
            // passes field and variable names here, every such name must be a legal element name.
            this._children.Add(new XmlNode(this._wrappedNode.AppendChild(this.Owner.CreateElement(text))));
            // The new wrapper was just appended, so it is the last entry in the cache.
            return this._children[this._children.Count-1];
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description("function: qxmlnode.remove\n\nRemoves the specified child XML node\n\nUsage:\nfunction [] = qxmlnode.remove(child : qxmlnode)")]
        public void remove(XmlNode node)
        {
            // The DOM node is detached and its wrapper is dropped from _children.
            this._wrappedNode.RemoveChild(node._wrappedNode);
            // Matching is by the wrapped DOM reference rather than by wrapper identity, so passing
            // a fresh wrapper from get still drops the cached one.
            this._children.RemoveAll(n => ReferenceEquals(n._wrappedNode, node._wrappedNode));
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description("function: qxmlnode.get\n\nGets a single XML node satisfying the xpath expression\n\nUsage:\nfunction [] = qxmlnode.get(xpath : string)")]
        public XmlNode get(string xpath)
        {
            // The XPath is evaluated relative to this node; SelectSingleNode returns the first
            // match in document order.
            System.Xml.XmlNode xNode = this._wrappedNode.SelectSingleNode(xpath);
            if (xNode == null)
                return null;
            // A direct child returns its cached wrapper. A deeper match gets a new wrapper that is
            // not added to any cache, so repeated calls give different instances.
            return this._children.FirstOrDefault(n => ReferenceEquals(n._wrappedNode, xNode)) ?? new XmlNode(xNode);
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description("function: qxmlnode.clear\n\nRemoves all child nodes of this XML node\n\nUsage:\nfunction [] = qxmlnode.clear()")]
        public void clear()
        {
            // RemoveAll also strips attributes, and the _children cache is emptied as well.
            this._wrappedNode.RemoveAll();
            this._children.Clear();
        }

        [QObject.MemberVisible("vec[qxmlnode]")]
        [System.ComponentModel.Description("Gets or sets the child nodes of this XML node")]
        public Matrix children
        {
            // Exposes the cache, not a fresh DOM scan, as a vector of qxmlnode.
            get { return XmlLib.CreateMatrix(_children, this._children.Count); }
            // Only the wrapper list is replaced; the DOM children are not changed, so outerxml,
            // save and get still see the existing nodes.
            set { this._children = new List<XmlNode>(value.raw_ptr<XmlNode>()); }
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description("Gets or sets the inner text of this XML node")]
        public string innertext
        {
            get { return this._wrappedNode.InnerText; }
            // Assigning InnerText replaces the DOM children with a single text node (escaping
            // markup), and _children is left as it was.
            set { this._wrappedNode.InnerText = value; }
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description("Gets or sets the inner XML text of this XML node")]
        public string innerxml
        {
            get { return this._wrappedNode.InnerXml; }
            // The DOM parses the string as a fragment and replaces all children, so the cache is
            // rebuilt to match.
            set { this._wrappedNode.InnerXml = value; this.InternalUpdate(); }
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description("Gets the outer XML text of this XML node")]
        public string outerxml
        {
            get { return this._wrappedNode.OuterXml; }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Discards all cached wrappers and re-wraps every child node, including text, comment and
        /// whitespace nodes, not only elements.
        /// </summary>
        private void InternalUpdate()
        {
            this._children.Clear();
            foreach(System.Xml.XmlNode node in this._wrappedNode.ChildNodes)
                this._children.Add(new XmlNode(node));
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description("Gets the name of the XML node")]
        public string name
        {
            // Standard DOM names apply, so the root reports "#document" and text nodes report
            // "#text".
            get { return this._wrappedNode.Name; }
            set { throw new NotSupportedException("name is read-only!"); }
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description("function: qxmlnode.setAttribute\n\nSets an XML node attribute to a specified value\n\nUsage:\nfunction [] = qxmlnode.setAttribute(name : string, value : string)\n\nSee also:\n  <qxmlnode.getAttribute>")]
        public void setAttribute(string name, string value)
        {
            ((XmlElement)this._wrappedNode).SetAttribute(name, value);
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description("function: qxmlnode.getAttribute\n\nGets the value of an XML node attribute\n\nUsage:\nfunction [] = qxmlnode.getAttribute(name : string)\n\nSee also:\n  <qxmlnode.setAttribute>")]
        public string getAttribute(string name)
        {
            // The cast throws InvalidCastException on the document root or on non-element nodes. A
            // missing attribute yields an empty string rather than null.
            return ((XmlElement)this._wrappedNode).GetAttribute(name);
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description("function: qxmlnode.save\n\nSaves an XML document data structure to a file\n\nUsage:\nfunction [] = qxmlnode.save(filename : string)\n\nNotes:\n* This function can only be called on the root Xml node, otherwise an error is generated.\n\nSee also:\n  <qxmlnode.save>")]
        public void save(string fileName)
        {
            // Only the root may be saved, so a subtree can never be written as a whole file.
            if (!(this._wrappedNode is XmlDocument))
                throw new InvalidOperationException("The qxmlnode.save function can only be called on the root node!");

            this.Owner.Save(fileName);
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description("function: qxmlnode.load\n\nLoads an XML document data structure from a file\n\nUsage:\nfunction [] = qxmlnode.load(filename : string)\n\nNotes:\n +* This function can only be called on the root Xml node, otherwise an error is generated.\n\nSee also:\n  <qxmlnode.load>")]
        public void load(string fileName)
        {
            if (!(this._wrappedNode is XmlDocument))
                throw new InvalidOperationException("The qxmlnode.load function can only be called on the root node!");

            // A null resolver stops the loader from fetching external DTDs or entities referenced
            // by the file.
            this.Owner.XmlResolver = null;
            this.Owner.Load(fileName);
            // Load replaces the document's content, so the child cache must be rebuilt from the
            // new DOM.
            this.InternalUpdate();
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description("function: qxmlnode.serialize\n\nSerializes the specified Quasar object to XML\n\nUsage:\nfunction [node : qxmlnode] = qxmlnode.serialize(name : string, obj)\n\nSee also:\n  <qxmlnode.deserialize>")]
        public XmlNode serialize(string name, QValue obj)
        {
            XmlNode node;

            // Every case appends a new child element named name via add, so the result is also
            // cached under this node.
            switch (obj.type) {
                case QValue.Types.QVT_SCALAR:
                    node = this.add(name);
                    node.setAttribute("type", "scalar");
                    // Scalars are stored as their ToString text and read back with Double.Parse.
                    node.innertext = obj.ToString();
                    break;
                case QValue.Types.QVT_COMPLEXSCALAR:
                    node = this.add(name);
                    node.setAttribute("type", "cscalar");
                    // The complex text is the "re+imi" form that ParseComplex splits on
                    // deserialize.
                    node.innertext = obj.ToString();
                    break;
                case QValue.Types.QVT_STRING:
                    node = this.add(name);
                    node.setAttribute("type", "string");
                    // The text is encoded here and then escaped again by the DOM when it is
                    // assigned. Reading InnerText undoes the DOM layer, and XmlDecode undoes this
                    // one.
                    node.innertext = XmlLib.XmlEncode(obj.ToString());
                    break;
                case QValue.Types.QVT_MATRIX:
                {
                    Matrix m = (Matrix)obj.value;
                    node = this.add(name);
                    // The type name written here is what deserialize parses to recover the element
                    // type and dimension count.
                    node.setAttribute("type", obj.TypeName);

                    // A 1-D matrix records only numel. Otherwise dims are written as dim1..dimN,
                    // so a 2×3 matrix gets dim1="2" dim2="3".
                    if (m.numdims == 1)
                        node.setAttribute("numel", m.numel.ToString());
                    else for (int i = 0; i < m.numdims; i++)
                        node.setAttribute("dim"+(i+1), m.length(i).ToString());

                    XmlNode dataNode = node.add("data");
                    // Reference-counted or QValue elements cannot be written as plain numbers, so
                    // each is serialized recursively as an "elem" child. Its index attribute is
                    // informational, because deserialize relies on child order.
                    if (m.IsElemRefCountable || m.elemTypeId == MatrixElemTypeId.QValue) {
                        for (int k = 0; k < m.numel; k++) {
                            var elem = dataNode.serialize("elem",m.GetAt(k));
                            elem.setAttribute("index", k.ToString());
                        }
                    }
                    else { // string of numbers
                        string[] strs = new string[m.numel];
                        for (int k = 0; k < m.numel; k++)
                            strs[k] = m.GetAt(k).ToString();
                        // Numeric elements are joined by single spaces into the data node's text;
                        // deserialize splits on a single space.
                        dataNode.innertext = string.Join(" ", strs);
                    }
                    break;
                }
                case QValue.Types.QVT_COMPLEXMATRIX:
                {
                    ComplexMatrix m = (ComplexMatrix)obj.value;
                    node = this.add(name);
                    node.setAttribute("type", obj.TypeName);

                    if (m.numdims == 1)
                        node.setAttribute("numel", m.numel.ToString());
                    else for (int i = 0; i < m.numdims; i++)
                        node.setAttribute("dim"+(i+1), m.length(i).ToString());

                    XmlNode dataNode = node.add("data");
                    string[] strs = new string[m.numel];
                    for (int k = 0; k < m.numel; k++)
                        strs[k] = m[k].ToString();
                    dataNode.innertext = string.Join(" ", strs);

                    break;
                }
                case QValue.Types.QVT_TYPEDOBJECT:
                {
                    QTypedObject m = (QTypedObject)obj.value;
                    node = this.add(name);
                    node.setAttribute("type", obj.TypeName);
                    // bool.ToString gives "True" or "False", which Convert.ToBoolean reads back.
                    node.setAttribute("isnull", (m == null).ToString());

                    if (m != null) {
                        var info = m.TypeInfo.GetTypedObjectInfo();
                        // Fields are enumerated from the type's declared field table, and each
                        // becomes a child element named after the field.
                        foreach (string key in info.fields.Keys) {
                            var value = m.GetValue(XmlLib.ce, key);
                            node.serialize(key, value);
                            // Each fetched field value is disposed once its XML has been written.
                            value.Dispose();
                        }
                    }
                    break;
                }
                case QValue.Types.QVT_UNTYPEDOBJECT:
                {
                    QObject m = (QObject)obj.value;
                    node = this.add(name);
                    node.setAttribute("type", obj.TypeName);
                    node.setAttribute("isnull", (m == null).ToString());

                    if (m != null) {
                        // Enumerating the object yields its member names, and each is serialized
                        // under its own name.
                        foreach (string key in m)
                            node.serialize(key, m[key]);
                    }
                    break;
                }
                default: throw new InvalidOperationException("qxmlnode.serialize: don't know how to serialize an object of type '" + obj.TypeName + "'!");
            }

            return node;
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description("function: qxmlnode.deserialize\n\nDeserializes the specified node to a Quasar object\n\nUsage:\nfunction [obj] = qxmlnode.deserialize(xpath : string)\n\nSee also:\n  <qxmlnode.serialize>")]
        public QValue deserialize(string xpath)
        {
            // The XPath picks the element to read; the private overload does the type dispatch.
            XmlNode child = get(xpath);
            return deserialize(child);
        }

        private QValue deserialize(XmlNode child)
        {
            string typeName = child.getAttribute("type");
            // The type attribute is parsed against the engine's type cache; if it cannot be
            // parsed, Unspecified is used.
            var type = Quasar.TypeSystem.QTypeInfo.Parse(typeName, null, XmlLib.ce.TypeCache, false, false);
            if (type == null)
                type = QTypeInfo.Unspecified;

            QValue ret = default(QValue);
            switch (type.typeSpec) {
                case QValue.Types.QVT_SCALAR:
                    ret = new QValue(Double.Parse(child.innertext));
                    break;
                case QValue.Types.QVT_COMPLEXSCALAR:
                    ret = new QValue(XmlLib.ParseComplex(child.innertext));
                    break;
                case QValue.Types.QVT_STRING:
                    ret = new QValue(XmlLib.XmlDecode(child.innertext));
                    break;
                case QValue.Types.QVT_MATRIX:
                {
                    // ReadDims uses the type's max_dims to decide between the numel form and the
                    // dim1..dimN form.
                    var dims = XmlNode.ReadDims(child, type.max_dims);
                    var type2 = type.GetElementType().GetRawType(XmlLib.ce.TypeEnvironment, false);
                    // The backing array is sized to the product of the dims; for a 1-D vector that
                    // is 1 × numel.
                    var data = GenericTypes.NewArray(type2, CoreUtils.Prod64(dims));

                    Matrix m = XmlLib.ce.MatrixFactory.New(AllocationFlags.None, data, dims);
                    ret = m;
                    if (m.IsElemRefCountable || m.elemTypeId == MatrixElemTypeId.QValue) {
                        XmlNode dataNode = child.get("data");
                        // Elements are read from the data node's cached children in document
                        // order, so the i-th element child fills index i.
                        for (int i = 0; i < dataNode._children.Count; i++) {
                            var elem = deserialize(dataNode._children[i]);
                            m.SetAt(i, elem);
                            // SetAt receives the value before it is released here.
                            elem.Dispose();
                        }
                    }
                    else { // string of numbers
                        // child.innertext includes the text of the nested data element. Each token
                        // is converted to the element's raw type and written into the array given
                        // to the factory.
                        string[] strs = child.innertext.Split(' ');
                        for (int i = 0; i < strs.Length; i++)
                            data.SetValue(Convert.ChangeType(strs[i], type2), i);
                    }

                    break;
                }
                case QValue.Types.QVT_COMPLEXMATRIX:
                {
                    var dims = XmlNode.ReadDims(child, type.max_dims);
                    var type2 = type.GetElementType().GetRawType(XmlLib.ce.TypeEnvironment, false);
                    var data = GenericTypes.NewArray(type2, CoreUtils.Prod64(dims));
                    ComplexMatrix m = XmlLib.ce.MatrixFactory.Complex(AllocationFlags.None, data, dims);
                    ret = m;

                    string[] strs = child.innertext.Split(' ');
                    for (int i = 0; i < strs.Length; i++) {
                        Complex c = XmlLib.ParseComplex(strs[i]);
                        // Parsed values are double-precision Complex and are narrowed with an
                        // explicit cast when the element type is FltComplex.
                        data.SetValue(type2 == typeof(FltComplex) ? (object)(FltComplex)c : c, i);
                    }

                    break;
                }
                case QValue.Types.QVT_TYPEDOBJECT:
                {
                    // isnull is read from the attribute written by serialize.
                    bool isnull = Convert.ToBoolean(child.getAttribute("isnull"));
                    if (isnull)
                        ret = QTypedObject.Null;
                    else {
                        var tinfo = type.GetTypedObjectInfo();
                        QTypedObject obj = tinfo.CreateInstance<QTypedObject>(XmlLib.ce, false, null);
                        ret = obj;
                        // Every cached child is treated as a field, with the element name used as
                        // the field name and its subtree deserialized recursively.
                        foreach (XmlNode fieldsNode in child._children)
                            using(QValue value = deserialize(fieldsNode))
                                obj.SetValue(XmlLib.ce, fieldsNode.name, value);
                    }
                    break;
                }
                case QValue.Types.QVT_UNTYPEDOBJECT:
                {
                    bool isnull = Convert.ToBoolean(child.getAttribute("isnull"));
                    if (isnull)
                        ret = QObject.Null;
                    else {
                        var tinfo = type.GetTypedObjectInfo();
                        // When the type name carries no typed-object info, a plain QObject is
                        // created.
                        QObject obj = tinfo != null ? tinfo.CreateInstance<QObject>(XmlLib.ce, false, null) : new QObject();
                        ret = obj;
                        foreach (XmlNode fieldsNode in child._children)
                            using(QValue value = deserialize(fieldsNode))
                                obj[fieldsNode.name] = value;
                    }
                    break;
                }
                default: throw new InvalidOperationException(string.Format("qxmlnode.deserialize: don't know how to deserialize node '{0}'!", child.name));
            }

            return ret;
        }

        /// <summary>
        /// Returns dims in the order serialize wrote them.
        /// </summary>
        private static int[] ReadDims(XmlNode child, int numDims)
        {
            // The 1-D form becomes a row shape, so numel="5" gives { 1, 5 }.
            if (numDims == 1)
                return new int[] { 1, int.Parse(child.getAttribute("numel")) };

            int[] dims = new int[numDims];
            for (int i = 0; i < numDims; i++)
                dims[i] = int.Parse(child.getAttribute("dim" + (i + 1)));
            return dims;
        }

    }

}
