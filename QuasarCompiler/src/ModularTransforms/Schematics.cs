/*
 * Holds a dataflow graph of components whose buses are joined by wires, and turns it into
 * generated code, a compressed binary file or an independent copy. Connect and Unconnect keep each
 * wire registered in five places at once: the schematics, both components and both buses. Clone
 * rebuilds those links on copied buses. Save and Load share one binary layout, while LoadText
 * builds a graph from one text line per component and attaches input wires only after every line
 * is read. GenerateCodeBlock first runs Analyze to count how often each bus is read, then emits
 * code for each component in list order. Context and ContextStack map variable names to buses,
 * searching from the innermost context outward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using Quasar.Computations;
using Quasar.TypeSystem;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;
using System.Text.RegularExpressions;
using Quasar.Compiler.CodeFactory.Transforms;
using Quasar.Utils.Compress;
using Quasar.Utils.Compress.LZMA;

namespace Quasar.Compiler.ModularTransforms
{
    /// <summary>
    /// Encapsulates an entire modular graph containing components and wires to connect them.
    /// </summary>
    public class Schematics : ICloneable, AltSerialize.IAltSerializable
    {
        /// <summary>
        /// Magic bytes that Save writes first and that Load compares against the start of the
        /// stream before reading anything else.
        /// </summary>
        private const string MOD_SCHEMATICS_HEADER_STRING = "QUASAR?s";

        public readonly string name;
        public readonly LineNumberRange lineNumber;
        /// <summary>
        /// List order is the order used by GenerateCodeBlock, UpdateSequenceIndex and IndexOf, so
        /// inserting or moving a component changes generated code order.
        /// </summary>
        public LinkedList<Component> components = new LinkedList<Component>();
        /// <summary>
        /// Every wire created by Connect. The same Wire objects are also held by the components and
        /// buses at both ends, so removal must go through Unconnect to keep all holders in step.
        /// </summary>
        public List<Wire> wires = new List<Wire>();

        // allocation of variables
        public PropagateArraySize.State arraySizes = new PropagateArraySize.State();

        public Schematics(string name, LineNumberRange lineNumber)
        {
            this.name = name;
            this.lineNumber = lineNumber;
        }

        /// <summary>
        /// Makes a connection between two buses (aka pins).
        /// </summary>
        /// <param name="outputBus">The output bus(aka pin) to connect</param>
        /// <param name="inputBus">The input bus (aka pin) to connect</param>
        public void Connect(BusInstance outputBus, BusInstance inputBus)
        {
            // A wire is registered in five places: this list, the driving component's outputWires,
            // the receiving component's inputWires, the input bus's single inputWire slot and the
            // output bus's outputWires. An output bus can fan out to many wires, but an input bus
            // holds one.
            Wire wire = new Wire(outputBus, inputBus);
            this.wires.Add(wire);
            outputBus.component.outputWires.Add(wire);
            inputBus.component.inputWires.Add(wire);
            inputBus.inputWire = wire;
            outputBus.outputWires.Add(wire);
        }

        /// <summary>
        /// Numbers components 0, 1, 2, ... in current list order. The indices reflect the list only
        /// as it was at the time of the call.
        /// </summary>
        public void UpdateSequenceIndex()
        {
            int sequenceIndexCounter = 0;
            foreach (Component c in this.components)
                c.sequenceIndex = sequenceIndexCounter++;
        }

        /// <summary>
        /// Removes a connection between two buses (aka pins).
        /// </summary>
        /// <param name="wire">The connecting wire.</param>
        public void Unconnect(Wire wire)
        {
            var removed1 = wires.Remove(wire);
            var removed2 = wire.start.component.outputWires.Remove(wire) && wire.end.component.inputWires.Remove(wire);
            wire.start.outputWires.Remove(wire);
            // Clears the slot only if it still points at this wire, so a different wire attached
            // to the same input bus is not detached.
            if (wire.end.inputWire == wire)
                wire.end.inputWire = null;
        }

        /// <summary>
        /// Removes a collection of connections between pairs of buses (pins).
        /// </summary>
        /// <param name="wires">The enumeration of connecting wires to remove.</param>
        public void Unconnect(IEnumerable<Wire> wires)
        {
            wires.ToArray().ForEach(this.Unconnect); // enumerate directly to create a shadow copy necessary to attempt the removal
        }

        private Component GetComponentByName(string name)
        {
            return components.FirstOrDefault(c => c.name == name);
        }

        private BusInstance GetBusByName(string name)
        {
            return components.SelectMany(c => c.inputBuses.Concat(c.outputBuses)).FirstOrDefault(bus => bus.name == name);
        }

        /// <summary>
        /// Appends an increasing counter until no component has the name. For example, with "Add"
        /// and "Add1" taken, this tries "Add", then "Add1", and returns "Add2". Each attempt scans
        /// the whole component list.
        /// </summary>
        public string GetUniqueComponentName(string name)
        {
            int i = 0;
            string uniqueName = name;
            while (GetComponentByName(uniqueName) != null)
                uniqueName = string.Format("{0}{1}", name, ++i);
            return uniqueName;
        }

        /// <summary>
        /// Same scheme as GetUniqueComponentName, but checks names across every input and output
        /// bus of every component.
        /// </summary>
        public string GetUniqueBusName(string name)
        {
            int i = 0;
            string uniqueName = name;
            while (GetBusByName(uniqueName) != null)
                uniqueName = string.Format("{0}{1}", name, ++i);
            return uniqueName;
        }

        /// <summary>
        /// Marked Conditional, so calls to it are removed from builds without DEBUG defined.
        /// </summary>
        [Conditional("DEBUG")]
        public void Print() { Print(Console.Out); }

        [Conditional("DEBUG")]
        public void Print(TextWriter writer)
        {
        }

        /// <summary>
        /// Layout written: the header bytes, a four-byte zero, the encoder's coder properties, an
        /// eight-byte uncompressed length, then the LZMA-compressed serialized schematics.
        /// </summary>
        public void Save(Stream streamOut)
        {
            var encoder = new Quasar.Utils.Compress.LZMA.Encoder();
            encoder.SetDefaultCoderProperties();

            byte[] headerString = Encoding.ASCII.GetBytes(MOD_SCHEMATICS_HEADER_STRING);
            streamOut.Write(headerString, 0, headerString.Length);
            
            // Four-byte field written as zero. Load reads it back into its version variable.
            var header = BitConverter.GetBytes(0);
            streamOut.Write(header, 0, 4);

            // The coder properties go before the size field, because Load reads them as five bytes
            // immediately after the four-byte field.
            encoder.WriteCoderProperties(streamOut);

            using (var decodedStream = new MemoryStream())
            {
                var serializer = new AltSerialize.AltSerializer(decodedStream);
                serializer.Serialize(this);

                // Stream.Length is a long, so this yields eight bytes. Load reads them to learn
                // how many bytes to decompress.
                var uncompressedSize = BitConverter.GetBytes(decodedStream.Length);
                streamOut.Write(uncompressedSize, 0, 8);

                // The serializer left the position at the end. Rewinding lets the encoder read the
                // whole buffer from the start.
                decodedStream.Seek(0, SeekOrigin.Begin);
                encoder.Code(decodedStream, streamOut, -1, -1, null);

                // Closes the caller's stream, so nothing can be written to it after Save returns.
                // Save(string) relies on this together with its own using block.
                streamOut.Close();
            }
        }

        public void Save(string fileName)
        {
            using (var fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                Save(fs);
        }

        /// <summary>
        /// Loads a Schematics instance from a file.
        /// </summary>
        /// <param name="streamIn">Input binary stream.</param>
        /// <returns>A Schematics instance.</returns>
        public static Schematics Load(Stream streamIn)
        {
            // Reads the fields in the same order Save writes them, decompresses the rest into
            // memory, and deserializes a Schematics from that buffer.
            var decoder = new Quasar.Utils.Compress.LZMA.Decoder();
            using (var decodedStream = new MemoryStream())
            {
                var headerString = new byte[MOD_SCHEMATICS_HEADER_STRING.Length];
                streamIn.Read(headerString, 0, headerString.Length);

                string headerStr = Encoding.ASCII.GetString(headerString);
                if (headerStr != MOD_SCHEMATICS_HEADER_STRING && headerStr != MOD_SCHEMATICS_HEADER_STRING)
                    throw new ApplicationException("load: Invalid/unrecognized file format. Only Quasar modular schematics files are accepted!");
                
                int version = 0;
                // Reads the four-byte field that follows the header, which moves the stream to the
                // coder properties.
                if (headerStr == MOD_SCHEMATICS_HEADER_STRING)
                {
                    var buffer = new byte[4];
                    streamIn.Read(buffer, 0, 4);
                    version = BitConverter.ToInt32(buffer, 0);
                }

                var properties = new byte[5];
                streamIn.Read(properties, 0, 5);

                var uncompressedSize = new byte[8];
                streamIn.Read(uncompressedSize, 0, 8);
                long decompressedSize = BitConverter.ToInt64(uncompressedSize, 0);

                decoder.SetDecoderProperties(properties);
                // Passes streamIn.Length as the input size, so the stream must support Length.
                // decompressedSize tells the decoder how many bytes to produce.
                decoder.Code(streamIn, decodedStream, streamIn.Length, decompressedSize, null);
                decodedStream.Seek(0, SeekOrigin.Begin);

                var serializer = new AltSerialize.AltSerializer(decodedStream);
                return (Schematics)serializer.Deserialize(typeof(Schematics));
            }
        }

        public static Schematics LoadText(TextReader streamReader)
        {
            var schematics = new Schematics(string.Empty, new LineNumberRange());
            // One component per line. For example, "[Expression] e1: inputs [[x:int<-a.x]] outputs
            // [[r:int]] :expr: 'x+1'" gives type Expression, name e1, one input bus x wired from
            // bus x of component a, one output bus r, and the expression text x+1. "arg" is the
            // optional second word inside the brackets, and "arg2" is the text after a trailing ":
            // ".
            var regex = new Regex(@"^\[(?<type>\w+)(\, (?<arg>\w+))?\] (?<name>[\w$]+)\: inputs \[\[(?<inputs>(.*))\]\] outputs \[\[(?<outputs>(.*))\]\]( flags (?<flags>[^:]*))?( :expr\:( \[=\])?)?( \'(?<expr>.*)\')?(\: (?<arg2>.*))?$", RegexOptions.Compiled);

            // Input wires are collected here rather than connected at once, because a line may
            // refer to a component that appears later in the text.
            var pendingConnections = new List<Tuple<BusInfo, BusInstance>>();
            string text;
            while ((text = streamReader.ReadLine()) != null)
            {
                var match = regex.Match(text);
                if (match.Success)
                {
                    string type = match.Groups["type"].Value;
                    string arg = match.Groups["arg"].Value;
                    string name = match.Groups["name"].Value;
                    string inputs = match.Groups["inputs"].Value;
                    string outputs = match.Groups["outputs"].Value;
                    string flags = match.Groups["flags"].Value;
                    string expr = match.Groups["expr"].Value;
                    string arg2 = match.Groups["arg2"].Value;

                    Component c = null;
                    // The type must be one of the six names handled below. Component bodies are
                    // built with empty argument lists and a default LineNumberRange.
                    switch (type)
                    {
                        case "Expression":
                            c = new Components.Expression(new LineNumberRange(),
                                ExpressionTree.Parse(expr));
                            break;
                        case "FunctionCall":
                            c = new Components.FunctionCall(new InstructionNodes.Function(new LineNumberRange(),
                                new FunctionDescriptor
                                {
                                    inArgs = new ArgumentDecl[0],
                                    outArgs = new ArgumentDecl[0],
                                }));
                            break;
                        case "InputArgument":
                            // "arg" must name an ArgumentTypes member and is matched
                            // case-insensitively. The argument index is set to 0.
                            c = new Components.InputArgument(new LineNumberRange(),
                                new ArgumentDecl(name, Quasar.TypeSystem.QTypeInfo.Unspecified),
                                0, (ArgumentTypes)Enum.Parse(typeof(ArgumentTypes), arg, true));
                            break;
                        case "OutputArgument":
                            c = new Components.OutputArgument(new LineNumberRange(),
                                new ArgumentDecl(name, Quasar.TypeSystem.QTypeInfo.Unspecified), 
                                0, (ArgumentTypes)Enum.Parse(typeof(ArgumentTypes), arg, true));
                            break;
                        case "LocalFunction":
                            c = new Components.LocalFunction(new InstructionNodes.Function(new LineNumberRange(),
                                new FunctionDescriptor
                                {
                                    inArgs = new ArgumentDecl[0],
                                    outArgs = new ArgumentDecl[0],
                                    closureVars = new TypedObjectInfo()
                                }));
                            break;
                        case "ParallelSerialDo":
                            // The ParallelSerialDo kind comes from the trailing arg2 text, not
                            // from the bracketed arg.
                            var pdType = (Components.ParallelSerialDo.Types)Enum.Parse(typeof(Components.ParallelSerialDo.Types), arg2, true);
                            c = new Components.ParallelSerialDo(new LineNumberRange(), pdType, new FunctionDescriptor
                            {
                                inArgs = new ArgumentDecl[0],
                                outArgs = new ArgumentDecl[0]
                            }, false);
                            break;
                    }

                    c.name = name;
                    // Drops any buses the constructor added, so the file's bus lists alone define
                    // the component's pins.
                    c.inputBuses.Clear();
                    c.outputBuses.Clear();
                    foreach (var busInfo in ParseBusList(inputs))
                    {
                        var input = c.CreateInputBus(busInfo.busName, busInfo.typeInfo, BusInstance.Flags.None);
                        // Only inputs written with "<-component.bus" produce a pending connection.
                        // Plain inputs are left unwired.
                        if (busInfo.inputComponent != null)
                            pendingConnections.Add(new Tuple<BusInfo, BusInstance>(busInfo, input));
                    }
                    foreach (var busInfo in ParseBusList(outputs))
                        c.CreateOutputBus(busInfo.busName, busInfo.typeInfo, null, BusInstance.Flags.None);

                    schematics.components.AddLast(c);
                }
                else
                {
                    // A line that does not match the format breaks into the debugger, then is
                    // skipped.
                    Debugger.Break();
                }
            }

            foreach (var pendingConnection in pendingConnections)
            {
                var busInfo = pendingConnection.Item1;
                var inputBus = pendingConnection.Item2;
                // The component and bus named after "<-" must both exist somewhere in the text, or
                // the lookup result is null when the connection is made.
                var inputComponent = schematics.GetComponentByName(busInfo.inputComponent);
                var outputBus = inputComponent.GetOutputBusByName(busInfo.inputBusName);
                schematics.Connect(outputBus, inputBus);
            }

            return schematics;
        }

        /// <summary>
        /// One parsed bus entry. inputComponent and inputBusName are null unless the entry named a
        /// driving bus with "&lt;-".
        /// </summary>
        private struct BusInfo
        {
            public string busName;
            public QTypeInfo typeInfo;
            public string inputComponent;
            public string inputBusName;
        }

        /// <summary>
        /// Splits on commas that are not nested inside () or []. Both bracket kinds share one
        /// counter. For example, "a:f(x,y),b:int[]" yields "a:f(x,y)" and "b:int[]". The final
        /// segment is always yielded, so text with no commas yields itself.
        /// </summary>
        static IEnumerable<string> SplitCommas(string text)
        {
            int paren = 0; // '[' parenthesis counter
            int offset = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                switch (c)
                {
                    case ']':
                    case ')':
                        paren--;
                        break;

                    case '(':
                    case '[':
                        paren++;
                        break;

                    case ',':
                        if (paren == 0)
                        {
                            yield return text.Substring(offset, i - offset);
                            offset = i + 1;
                        }
                        break;
                }

            }
            yield return text.Substring(offset, text.Length - offset);
        }

        /// <summary>
        /// Parses a list of bus
        /// </summary>
        private static IEnumerable<BusInfo> ParseBusList(string argList)
        {
            // Returns an empty sequence for null or empty text. Otherwise, each comma-separated
            // entry must have the form "name:type" or "name:type<-component.bus".
            var args = new List<BusInfo>();
            if (string.IsNullOrEmpty(argList))
                return Enumerable.Empty<BusInfo>();

            foreach (string arg in SplitCommas(argList))
            {
                string text = arg.Trim();
                int colon = text.IndexOf(':');
                // Each entry must contain a colon; without one, the Substring length is -1 and the
                // call throws.
                string var = text.Substring(0, colon);
                
                // Searching from the colon ensures that "<-" is found only in the type part. For
                // "b:float<-e1.r", the type is "float", the component is "e1" and the bus is "r".
                int connectionIndex = text.IndexOf("<-", colon);
                string type, inputComponent, inputBusName;
                if (connectionIndex < 0)
                {
                    type = text.Substring(colon + 1);
                    inputComponent = inputBusName = null;
                }
                else
                {
                    type = text.Substring(colon + 1, connectionIndex - colon - 1);
                    string nextPart = text.Substring(connectionIndex + 2);
                    // The text after "<-" must contain a dot. Only the first two dot-separated
                    // parts are used.
                    string[] dotSplit = nextPart.Split('.');
                    inputComponent = dotSplit[0];
                    inputBusName = dotSplit[1];
                }
                // A type that QTypeInfo.Parse cannot read, returning null, falls back to
                // Unspecified instead of failing the load.
                var typeInfo = QTypeInfo.Parse(type, null, null) ?? QTypeInfo.Unspecified;
                args.Add(new BusInfo
                {
                    busName = var,
                    typeInfo = typeInfo,
                    inputBusName = inputBusName,
                    inputComponent = inputComponent
                });
            }
            return args;
        }

        /// <summary>
        /// Resets the temporary counters for graph analysis purposes
        /// </summary>
        private void ResetCounters()
        {
            // Zeroes the use counter on every input and output bus, so Analyze always starts
            // counting from scratch.
            foreach (var bus in components.SelectMany(c => c.inputBuses.Concat(c.outputBuses)))
                bus.counter = 0;
        }

        /// <summary>
        /// Analyzes the schematics to mark elements which are used more than once.
        /// </summary>
        internal void Analyze()
        {
            // Counts reads of each driving bus. Each wire into a component adds one to the wire's
            // start bus. An output bus whose dependency input is wired adds one more to the bus
            // driving that input. An OutputArgument adds one to its first input bus. For example,
            // an output bus feeding two wires ends with a count of 2.
            ResetCounters();
            foreach (var comp in components)
            {
                foreach (var wire in comp.inputWires)
                    wire.start.counter++;
                foreach (var bus in comp.outputBuses)
                    if (bus.Dependency != null && comp.GetInputBusWire(bus.Dependency) != null)
                        comp.GetInputBusWire(bus.Dependency).start.counter++;
                // Assumes each OutputArgument has at least one input bus.
                if (comp is Components.OutputArgument)
                    ((Components.OutputArgument)comp).inputBuses[0].counter++;
            }
        }
        public CodeBlock GenerateCodeBlock(bool generateFunctionHdr)
        {
            var block = new CodeBlock(initTerminator: true);

            if (generateFunctionHdr)
            {
                // Input parameters come from every InputArgument component, ordered by argIndex,
                // with each parameter's type taken from the component's first output bus.
                var descriptor = new FunctionDescriptor
                {
                    name = this.name,
                    inArgs = this.components.OfType<Components.InputArgument>().OrderBy(arg => arg.argIndex).Select(c => new ArgumentDecl(c.name, c.outputBuses[0].dataType)).ToArray(),
                };
                // Output parameters include only FunctionParameter OutputArguments whose name is
                // not already an input, so a parameter that is both read and written is declared
                // once, as an input.
                descriptor.outArgs = this.components.OfType<Components.OutputArgument>().Where(c => c.argType == ArgumentTypes.FunctionParameter && !descriptor.inArgs.Any(a => a.name == c.name)).OrderBy(arg => arg.argIndex).Select(c => new ArgumentDecl(c.name, c.inputBuses[0].dataType)).ToArray();
                var function = new InstructionNodes.Function(this.lineNumber, descriptor);
                // Points the function's exit at the block end, so jumps out of the function land
                // after the generated body.
                function.ExitJump = block.End;
                block.AppendInstruction(function);
            }

            // Counts must be current before the IsUsedOnce and IsResultUnused checks below, so
            // Analyze runs on every call.
            this.Analyze();

            // Generated instructions are inserted at this position. With a header, that is the
            // KW_FUNCTION keyword. Otherwise, it is the block end.
            var position = block.End;

            if (generateFunctionHdr)
                position = block.AppendInstruction(new InstructionNodes.Keyword(this.lineNumber, KeywordTypes.KW_FUNCTION));

            // generate code blocks for all individual components
            foreach (var component in components)
            {
                // don't generate code for unused expressions
                if (component is Components.Expression && component.IsResultUnused && (component.flags & ComponentFlags.PreventDeletion) == 0)
                    continue;

                // run a preliminary pass to eliminate any buses in the expression which are used multiple times
                bool mustBeExpanded = false;
                // Because of short-circuit evaluation, MustBeExpanded is read only for components
                // used exactly once. A component used more than once enters without mustBeExpanded
                // set, so GenerateAssignment is not added here.
                if (!component.IsUsedOnce || (mustBeExpanded = component.MustBeExpanded))
                    if (component.flags.HasFlag(ComponentFlags.SupportsGenerateExpression))
                    {
                        if (mustBeExpanded)
                            component.flags |= ComponentFlags.GenerateAssignment;

                        var expr = component.GenerateExpression();

                        // don't generate anything if the result is a variable != we'll handle this later
                        if (expr != null && !expr.IsVariableRef())
                            block.PrependExpressionInstruction(ref position, component.lineNumber, expr);
                    }

                // Runs independently of the expression step, so a component that supports both
                // kinds of generation produces both.
                if (component.flags.HasFlag(ComponentFlags.SupportsGenerateCodeBlock))
                    component.GenerateCodeBlock(block, position, this);
            }

            return block;
        }

        /// <summary>
        /// Indicates whether a component is part of schematics.
        /// </summary>
        /// <param name="component">Component to examine.</param>
        public bool ContainsComponent(Component component)
        {
            // Compares by reference, so a separate component that is merely equal does not count
            // as contained.
            return components.Any(c => ReferenceEquals(c, component));
        }

        /// <summary>
        /// Looks up an Output argument that matches a name.
        /// </summary>
        /// <param name="variableName">Name of variable to lookup.</param>
        /// <param name="component">Output argument found</param>
        public bool LookupOutputArgument(string variableName, out Components.OutputArgument component)
        {
            // Returns the first OutputArgument with a matching name, in component list order. The
            // out value is null when the method returns false.
            component = components.OfType<Components.OutputArgument>().FirstOrDefault(arg => arg.name == variableName);
            return !(component == null);
        }

        public enum VisitingStrategy
        {
            ParentFirst,
            ChildrenFirst
        }

        public delegate bool VisitorDelegate(Schematics schema);

        /// <summary>
        /// Recursively visits schematics and its children.
        /// </summary>
        /// <param name="strategy">Visiting strategy.</param>
        /// <param name="visitor">Workload function</param>
        public void Visit(VisitingStrategy strategy, VisitorDelegate visitor)
        {
            // With ParentFirst, a false result from the visitor skips this schematics' children.
            // Visiting continues with the caller's remaining siblings.
            if (strategy == VisitingStrategy.ParentFirst)
            {
                if (!visitor(this))
                    return;
            }
            foreach (var component in components)
            {
                if (component.flags.HasFlag(ComponentFlags.HasSubschematics))
                {
                    var sub = component.GetSubschematics();
                    sub.Visit(strategy, visitor);
                }
            }
            // With ChildrenFirst, the visitor's result has no effect, because all children were
            // already visited.
            if (strategy == VisitingStrategy.ChildrenFirst)
            {
                if (!visitor(this))
                    return;
            }
        }

        public int NumInputArguments
        {
            // Counts only FunctionParameter inputs. GenerateCodeBlock's header, by contrast, takes
            // every InputArgument.
            get { return components.OfType<Components.InputArgument>().Where(c => c.argType == ArgumentTypes.FunctionParameter).Count(); }
        }

        public int NumOutputArguments
        {
            get { return components.OfType<Components.OutputArgument>().Where(c => c.argType == ArgumentTypes.FunctionParameter).Count(); }
        }

        public object Clone()
        {
            var busCopyDic = new Dictionary<BusInstance, BusInstance>();
            // The shallow copy shares name and lineNumber. Every mutable collection is replaced
            // below, so the copy shares no lists or buses with the original.
            var copy = (Schematics)MemberwiseClone();

            // clone array properties
            copy.arraySizes = (PropagateArraySize.State)this.arraySizes.Clone();

            // Components are cloned in order, so the copy keeps the original's list order.
            copy.components = new LinkedList<Component>();
            foreach (var component in this.components)
            {
                var cCopy = (Component)component.Clone();
                // Fresh lists are needed so the clone's bus and wire links are not shared with the
                // original. Wires are restored afterwards by Connect.
                cCopy.inputBuses = new List<BusInstance>();
                cCopy.outputBuses = new List<BusInstance>();
                cCopy.inputWires = new List<Wire>();
                cCopy.outputWires = new List<Wire>();
                for (int i = 0; i < component.inputBuses.Count; i++)
                {
                    var busCopy = (BusInstance)component.inputBuses[i].Clone();
                    busCopy.component = cCopy;
                    busCopy.inputWire = null;
                    busCopy.outputWires = new List<Wire>();
                    // Maps each original bus to its copy. This lets output dependencies and wires
                    // be redirected to the copied buses.
                    busCopyDic[component.inputBuses[i]] = busCopy;
                    cCopy.inputBuses.Add(busCopy);
                }
                for (int i = 0; i < component.outputBuses.Count; i++)
                {
                    var busCopy = (BusInstance)component.outputBuses[i].Clone();
                    busCopy.component = cCopy;
                    busCopy.inputWire = null;
                    busCopy.outputWires = new List<Wire>();
                    busCopyDic[component.outputBuses[i]] = busCopy;
                    cCopy.outputBuses.Add(busCopy);
                    // The dependency must already be in the map: an input bus of the same
                    // component, or an earlier output bus. Otherwise, the lookup throws
                    // KeyNotFoundException.
                    if (busCopy.Dependency != null)
                        busCopy.Dependency = busCopyDic[busCopy.Dependency];
                }
                copy.components.AddLast(cCopy);
            }
            copy.wires = new List<Wire>();
            // Connect refills all five wire holders on the copies. Each wire's ends must belong to
            // components in this schematics for the map lookups to succeed.
            foreach (var wire in this.wires)
                copy.Connect(busCopyDic[wire.start], busCopyDic[wire.end]);

            return copy;
        }

        /// <summary>
        /// Validates the consistency of the modular schematic.
        /// </summary>
        [Conditional("DEBUG")]
        internal void Validate()
        {
            // DEBUG-only checks: each bus points back at its component, each dependency stays
            // within the component, each wire touches the component holding it, and each input bus
            // has a wire ending at it in the component's inputWires.
            foreach (var comp in components)
            {
                for (int i = 0; i < comp.inputBuses.Count; i++)
                    ValidationCheck(comp.inputBuses[i].component == comp, "Modular schematics: inconsistent component pointer on input bus.");
                for (int i = 0; i < comp.outputBuses.Count; i++)
                    ValidationCheck(comp.outputBuses[i].component == comp, "Modular schematics: inconsistent component pointer on output bus.");
                foreach (var bus in comp.inputBuses.Concat(comp.outputBuses))
                    if (bus.Dependency != null)
                        ValidationCheck(bus.Dependency.component == comp, "Modular schematics: inconsistent component for Bus dependency");
                foreach (var wire in comp.inputWires.Concat(comp.outputWires))
                    ValidationCheck(wire.start.component == comp || wire.end.component == comp, "Modular schematics: inconsistent component for wire.");
                foreach (var inBus in comp.inputBuses)
                    ValidationCheck(comp.inputWires.Any(w => w.end == inBus), "Modular schematics: inconsistent schematic: Input bus isn't unique to a wire");
                if (comp is Components.Expression)
                {
                    var exprComponent = (Components.Expression)comp;
                    foreach (var varAccess in CodeBlock.EnumVariableAccesses(exprComponent.expr, null).Where(access => access.IsVariableRef() || access.IsArrayIndexer()))
                    {
                        string varName = varAccess.GetVariableName();
                    }
                }
                else if (comp is Components.ParallelSerialDo)
                {
                    var psd = (Components.ParallelSerialDo)comp;
                    var kc = psd.GetKernelFunction();
                }
            }
            foreach (var wire in wires)
            {
                int index = IndexOf(components, wire.start.component);
            }
        }

        /// <summary>
        /// Validates the topological ordering of the Nodes in a modular schematics.
        /// </summary>
        [Conditional("DEBUG")]
        internal void ValidateOrder()
        {
        }

        /// <summary>
        /// Determines the index of a node in a list.
        /// </summary>
        /// <param name="list">List to search in.</param>
        /// <param name="c">Node to match.</param>
        /// <returns>Index of the first node in the list, with a reference equal to the specified node.</returns>
        private int IndexOf(LinkedList<Component> list, Component c)
        {
            // Walks the linked list counting positions and returns the first match, or -1 when the
            // component is not present.
            int i = 0;
            foreach (var component in list)
            {
                if (component == c)
                    return i;
                i++;
            }
            return -1;
        }

        private IEnumerable<ArgumentDecl> FilterSpecialArgs(ArgumentDecl[] inArgs)
        {
            // Keeps only the arguments that KernelFunctionDefs.IsNotSpecialArg accepts, preserving
            // their order.
            return inArgs.Where(KernelFunctionDefs.IsNotSpecialArg);
        }

        /// <summary>
        /// Validates for integrity constraints. Does nothing if the condition is satisfied.
        /// </summary>
        /// <param name="condition">Condition to satisfy.</param>
        /// <param name="text">Error message to show if condition is not met.</param>
        [Conditional("DEBUG")]
        private void ValidationCheck(bool condition, string text)
        {
        }

        #region Serialization methods
        public void Serialize(AltSerialize.AltSerializer serializer)
        {
            // Writes only the component list, as an array. The schematics' wires list, name and
            // arraySizes are not written by this method.
            serializer.Serialize(this.components.ToArray());
        }

        public void Deserialize(AltSerialize.AltSerializer deserializer)
        {
            // Restores only the component list, in its saved order.
            components = new LinkedList<Component>((Component[])deserializer.Deserialize(typeof(Component[])));
        }
        #endregion
    }

    /// <summary>
    /// Maintains a dictionary of symbols to Bus Objects.
    /// </summary>
    internal sealed class Context
    {
        /// <summary>
        /// Optional owner of this scope. It is null when the context is built with the one-argument
        /// constructor.
        /// </summary>
        Component component;
        Schematics schematics;
        /// <summary>
        /// Variable name to the bus currently carrying that variable's value in this scope.
        /// </summary>
        Dictionary<string, BusInstance> variables = new Dictionary<string, BusInstance>();

        public Context(Schematics schematics)
        {
            this.schematics = schematics;
        }

        public Context(Schematics schematics, Component component)
        {
            this.schematics = schematics;
            this.component = component;
        }

        public void Add(string name, BusInstance bus)
        {
            // Overwrites any earlier bus for the same name, so the latest definition wins.
            variables[name] = bus;
        }

        public BusInstance this[string name]
        {
            // Throws KeyNotFoundException for unknown names. LookupVariable is the non-throwing
            // form.
            get { return variables[name]; }
        }

        public bool LookupVariable(string name, out BusInstance busInstance)
        {
            return variables.TryGetValue(name, out busInstance);
        }

        public Component Component
        {
            get { return component; }
            set { component = value; }
        }

        public Schematics Schematics
        {
            get { return schematics; }
        }

        /// <summary>
        /// Performs a reverse lookup to get the bus name from a BusInstance
        /// </summary>
        public bool ReverseLookupBus(BusInstance busInstance, out string name)
        {
            // Linear scan. If several names map to the same bus, the first one in dictionary
            // enumeration order is returned.
            var p = variables.FirstOrDefault(var => var.Value == busInstance);
            // A found entry always has a non-null key, so it never equals the default pair. Only a
            // miss yields the default.
            if (!p.Equals(default(KeyValuePair<string, BusInstance>)))
            {
                name = p.Key;
                return true;
            }
            name = null;
            return false;
        }
    }

    /// <summary>
    /// Maintains a stack of Contexts.
    /// </summary>
    internal sealed class ContextStack
    {
        /// <summary>
        /// Innermost scope on top. Local and the lookup methods throw InvalidOperationException if
        /// the stack is empty.
        /// </summary>
        Stack<Context> stack = new Stack<Context>();

        public ContextStack()
        {
        }

        public void Push(Context context)
        {
            stack.Push(context);
        }

        public Context Pop()
        {
            return stack.Pop();
        }

        public Context Local
        {
            // Peeks without removing, so the top context stays active until Pop.
            get { return stack.Peek(); }
        }

        /// <summary>
        /// Attempts to find the bus attached to a variable definition in the current context only.
        /// </summary>
        /// <param name="variableName">The variable name.</param>
        /// <param name="busInstance">The result bus object.</param>
        /// <returns>true if the variable is defined in the current context. false otherwise.</returns>
        public bool FindBusForVariableInTopContext(string variableName, out BusInstance busInstance)
        {
            if(Local.LookupVariable(variableName, out busInstance))
                return true;
            return false;
        }

        /// <summary>
        /// Attempts to find the bus attached to a variable definition in the current context, or,
        /// any of the parent contexts.
        /// </summary>
        /// <param name="variableName">The variable name.</param>
        /// <param name="busInstance">The result bus object.</param>
        /// <returns>true if the variable is defined in any of the context stack. false otherwise.</returns>
        public bool FindBusForVariable(string variableName, out BusInstance busInstance, out List<ComponentSchematicsPair> parentSchematics)
        {
            parentSchematics = new List<ComponentSchematicsPair>();
            // Stack enumeration starts at the top, so the innermost definition of a name shadows
            // outer ones.
            foreach (var context in stack)
            {
                // Added before the lookup, so the list ends with the context that defines the
                // variable. For example, with inner above outer and the name defined in outer, the
                // list is [inner, outer]. On a miss, the list holds every context.
                parentSchematics.Add(new ComponentSchematicsPair(context.Component, context.Schematics));
                if (context.LookupVariable(variableName, out busInstance))
                    return true;
            }
            busInstance = null;
            return false;
        }
    }

    /// <summary>
    /// Immutable pairing of a context's owning component with its schematics, as collected by
    /// ContextStack.FindBusForVariable.
    /// </summary>
    public struct ComponentSchematicsPair
    {
        public readonly Component component;
        public readonly Schematics subSchematics;

        public ComponentSchematicsPair(Component component, Schematics subSchematics)
        {
            this.component = component;
            this.subSchematics = subSchematics;
        }
    }
}
