/*
 * Holds a compiled Quasar module: its instruction array, kernel function descriptors, anonymous
 * types, reduction and symbol definitions, and the list of modules it depends on. Stored as a
 * binary file by serializing with AltSerializer into memory, writing a fixed ASCII header, then
 * LZMA-compressing the payload; Load undoes these steps in the same order and resolves
 * dependencies through a Pool of modules already loaded. GetFileName derives the paths of every
 * generated artifact from module_path and module_name, adding a path hash when an intermediate
 * directory is configured. The dependency list feeds a lazily rebuilt transitive map and the
 * recompilation checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Quasar.TypeSystem;
using System.Text;
using Quasar.Utils;
using System.Diagnostics;
using Quasar.Computations.CUDA;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using AltSerialize;
using LZMA = Quasar.Utils.Compress.LZMA;

namespace Quasar.Compiler.Backends.CUDA
{
    /// <summary>
    /// Only aliasName is set by the constructor; the other public fields can be given as named
    /// arguments where the attribute is applied.
    /// </summary>
    public class CuGenAttribute : Attribute
    {
        public string aliasName;
        public bool castGetValueToInt;

        public bool arg1vecX;

        public string CuGenclass;

        public CuGenAttribute(string aliasName)
        {
            this.aliasName = aliasName;
        }
    }
}

namespace Quasar.Compiler
{
    /// <summary>
    /// Represents a search case (in a switch statement). Can be a scalar value, or another case.
    /// </summary>
    [Serializable]
    public struct Case
    {
        public Expressions.Symbol value;
        /// <summary>
        /// Target of the branch; ToString prints its offset after "br".
        /// </summary>
        public LocalJump jump;
        public object data;
        public override string ToString()
        {
            return String.Format("{0}:br {1}", value, jump.offset);
        }
    }

    /// <summary>
    /// Represents an object produced by the Quasar compiler.
    /// </summary>
    public class CompiledProgram : MarshalByRefObject, IAltSerializable, ICompiledProgram
    {
        #region Constructors
		/// <summary>
		/// The collections are created here because Deserialize clears kernelFunctions and appends
		/// to anonymousTypes in place, so it relies on both being non-null.
		/// </summary>
		public CompiledProgram() {
			kernelFunctions = new Dictionary<Expressions.Symbol, FunctionDescriptor>(); 
			dependencies = new List<CompiledProgram>();
			importedDllLibraries = new List<ModuleImportInfo>();
            anonymousTypes = new List<QTypeInfo>();

            // A new program starts with a single metadata (no-op) instruction, not an empty array.
            this.instructions = new Instruction[1] { new Instruction(InstructionTypes.II_METADATA, KeywordTypes.KW_NOP, new LineNumberRange()) };

            this.module_type = ModuleTypes.SourceCodeModule;
        }
        #endregion

        /// <summary>
        /// Written as ASCII bytes at the start of every saved binary; Load reads exactly this many
        /// bytes and compares them, so changing the text makes earlier files unreadable.
        /// </summary>
        const string DATA_HEADER_STRING = "QBIN - Quasar Portable Binary Program Code / Jane Doe";

        public Instruction[] instructions { get; set; }
        public string source_filename { get; set; }
        public string module_name { 
			get
			{ 
				return _module_name; 
			}
			set {
				_module_name = value;
			}
		}
		private string _module_name;
        public string module_path { get; set; }
        public ModuleTypes module_type { get; set; }

        public int line_count { get; set; }
        public DateTime timestamp_compiled { get; set; }
        public bool compilation_successful { get; set; }

		/// <summary>
		/// Used by GetFileName to decide whether a native executable gets an ".exe" extension.
		/// </summary>
		static bool IsUnix()
		{
			return RuntimeSystem.Platform == RuntimeSystem.Platforms.Unix;
		}
		static bool IsMac()
		{
			return RuntimeSystem.Platform == RuntimeSystem.Platforms.MacOS;
		}

        #region Static methods
        /// <summary>
        /// A source written at the same instant as the compile timestamp also counts as stale,
        /// because the comparison is &gt;= rather than &gt;.
        /// </summary>
        public static bool RequiresRecompilation(ICompiledProgram program)
        {
            return File.GetLastWriteTime(program.source_filename) >= program.timestamp_compiled;
        }
        public static bool RequiresRecompilationRecursively(ICompiledProgram program)
        {
            // Walks the whole dependency chain; each program is checked at most once.
            return RequiresRecompilationRecursively(program, new HashSet<ICompiledProgram>());
        }

        private static bool RequiresRecompilationRecursively(ICompiledProgram program, HashSet<ICompiledProgram> visited)
        {
            // A program already seen (shared dependency or cycle) contributes false, so recursion
            // ends on cyclic graphs.
            if (!visited.Add(program))
                return false;
            // Any stops at the first stale program, so later dependencies are not checked once one
            // is found.
            return RequiresRecompilation(program) || program.Dependencies.Any(dependency => RequiresRecompilationRecursively(dependency, visited));
        }

        #endregion

        #region Public methods

        public enum FileTypes { SourceFile, CppSourceFile, CudaSourceFile, CudaPTXFile, CSharpTranslation, Executable, DynamicLinkLibrary, ClassLibrary, OptimizedProgramDump, LLVMBitCode, OpenCLPTXFile, VivadoHLSFile, OpenCLSourceFile, CompileLog, QuasarBinary, HLCppSourceFile, HLNativeExecutable }

        public string GetFileName(FileTypes type, ScalarTypes scalarType)
		{
			return GetFileName(type, scalarType, true);
		}

		/// <summary>
		/// Builds the extension from the file type, then picks the directory: module_path by
		/// default, or the intermediate directory with a hashed name for derived artifacts. With
		/// generateHash false, or for source files, executables and class libraries, the name is
		/// just module_name plus the extension.
		/// </summary>
		public string GetFileName(FileTypes type, ScalarTypes scalarType, bool generateHash)
        {
            var extension = string.Empty;
            switch (type)
            {
                case FileTypes.SourceFile: extension = ".q"; break;                
                // With CuEngine.CUDA32 false the extension is "." followed by 64, the type suffix
                // for scalarType, and ".ptx".
                case FileTypes.CudaPTXFile: extension = String.Format(".{0}{1}.ptx", CuEngine.CUDA32 ? 32 : 64, TypeEnvironment.GetSuffix(scalarType)); break;
                case FileTypes.OpenCLPTXFile: extension = String.Format(".{0}{1}.clptx", CuEngine.CUDA32 ? 32 : 64, TypeEnvironment.GetSuffix(scalarType)); break;
                case FileTypes.CppSourceFile: extension = ".cpp"; break;
                case FileTypes.CudaSourceFile: extension = ".cu"; break;
                case FileTypes.OpenCLSourceFile: extension = ".cl"; break;
                case FileTypes.CSharpTranslation: extension = ".cs"; break;
                case FileTypes.Executable:
					extension = ".exe"; 
                    break;
				case FileTypes.HLNativeExecutable:
					{
						// The bit count comes from IntPtr.Size of the running process, so a 32-bit
						// process produces ".32" names even on a 64-bit machine.
						string exeExtension = (IsUnix() || IsMac()) ? "" : ".exe";
						int platformBits = (IntPtr.Size == 4) ? 32 : 64;

						extension = String.Format(".{0}{1}{2}", platformBits, TypeEnvironment.GetSuffix(scalarType), exeExtension); break;
					}
                case FileTypes.DynamicLinkLibrary: extension = RuntimeSystem.GetNativeDllExtension(scalarType); break;
                case FileTypes.ClassLibrary: extension = String.Format("{0}.qlib", TypeEnvironment.GetLibrarySuffix(scalarType)); break;
                case FileTypes.OptimizedProgramDump: extension = ".optimized.q"; break;
                case FileTypes.LLVMBitCode: extension = ".bc"; break;
                case FileTypes.VivadoHLSFile: extension = ".cpp"; break;
                case FileTypes.HLCppSourceFile: extension = ".hl.cpp"; break;
                case FileTypes.CompileLog: extension = ".log.xml"; break;
                case FileTypes.QuasarBinary: extension = ".qbin"; break;
            }

            // module_path may be null; in that case the final step returns a bare relative name.
            string path = module_path;

            string object_file_name = module_name;
            // we need a hash to separate modules that have the same name but are located on a different path.
            if (type != FileTypes.SourceFile
    			&& type != FileTypes.Executable 
    			&& type != FileTypes.ClassLibrary 
                && generateHash)
            {
                string intermediateDir = RuntimeSystem.GetIntermediateDir();

				// Without an intermediate directory nothing is hashed and files stay next to
				// module_path.
				if (!string.IsNullOrEmpty(intermediateDir))
				{					
					path = intermediateDir;

					if (module_path != null)
					{
						var fullPath = Path.GetFullPath(Path.Combine(RuntimeSystem.BaseDirectory, module_path));
						// Only the low 16 bits of the full path's hash are kept, so the suffix has
						// at most four base-36 digits.
						uint bashCode = (uint)(fullPath.GetHashCode() & 0xFFFF);

						char[] charMap = new char[36];
						for (int i = 0; i < 10; i++)
							charMap[i] = (char)('0' + i);
						for (int i = 0; i < 26; i++)
							charMap[i + 10] = (char)('A' + i);

						StringBuilder sb = new StringBuilder(object_file_name);
						sb.Append('_');
						// Digits are appended least significant first: for a masked value of 100,
						// 100 % 36 = 28 gives 'S', then 100 / 36 = 2 gives '2', so the name
						// becomes module_name + "_S2". A masked value of 0 leaves just a trailing
						// '_'.
						while (bashCode > 0)
						{
							sb.Append(charMap[bashCode % 36]);
							bashCode /= 36;
						}
						object_file_name = sb.ToString();
					}
				}
            }

			// Only a null path yields a relative name; otherwise the combined path is made
			// absolute.
			if (path == null)
				return object_file_name + extension;
			return Path.GetFullPath(Path.Combine(path, object_file_name + extension));
        }

        public string GetFileName(FileTypes type)
        {
            return GetFileName(type, ScalarTypes.Single);
        }        
        
		/// <summary>
		/// Returns null when the requested array has not been filled; the index itself is not
		/// range-checked here.
		/// </summary>
		public PostFixExpressionTypeInfo GetTypeInfoForInstruction(int index, bool optimized)
		{
			if (optimized)
				return instructionTypeInfo == null ? null : instructionTypeInfo[index];
			else
				return nonOptimizedInstructionTypeInfo == null ? null : nonOptimizedInstructionTypeInfo[index];
		}
		#endregion

        /// <summary>
        /// Lists the source file of every module held in this program's pool.
        /// </summary>
        public string[] GetPoolSourceFileNames()
        {
            return pool.Values.Select(s => s.source_filename).ToArray();
        }

        public void Save(string fileName)
        {
            using (FileStream streamWrite = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                Save(streamWrite);
            }
        }

        /// <summary>
        /// Layout: ASCII header, LZMA coder properties, the uncompressed length as 8 bytes from
        /// BitConverter, then the compressed serialized program. Load reads the fields back in
        /// exactly this order.
        /// </summary>
        public void Save(Stream streamOut)
        {
            using (MemoryStream streamMem = new MemoryStream())
            {
                AltSerializer serializer = new AltSerializer(streamMem);
                // Context is assigned before Serialize runs, so serialization can see this module.
                serializer.Context = this; // needed for serializing anonymous types (e.g. code block types) which need to resolve the surrounding context module.
                // The serialized program is buffered in memory first because its length must be
                // written before the compressed data.
                serializer.Serialize(this);
                // Rewinds the buffer so the encoder reads the payload from the start.
                streamMem.Position = 0;

                // write header to mark binary as a Quasar Portable Binary Program Code file.
                byte[] outputHeader = Encoding.ASCII.GetBytes(DATA_HEADER_STRING);
                streamOut.Write(outputHeader, 0, outputHeader.Length);

                // write in LZMA-compressed format
                LZMA.Encoder encoder = new LZMA.Encoder();
                encoder.SetDefaultCoderProperties();
                // These property bytes are what Load reads back as its 5-byte properties block.
                encoder.WriteCoderProperties(streamOut);
                streamOut.Write(BitConverter.GetBytes(streamMem.Length), 0, 8);
                // The -1 sizes let the encoder consume the memory stream to its end.
                encoder.Code(streamMem, streamOut, -1, -1, null);

                // The stream passed in is closed here, so a caller cannot append anything after
                // Save returns.
                streamOut.Close();
            }
        }

        /// <summary>
        /// The pool is handed to the deserializer as Context so dependencies already loaded are
        /// reused instead of duplicated, and is stored on the result afterwards because the pool
        /// field is not serialized.
        /// </summary>
        public static CompiledProgram Load(Stream streamIn, CompiledProgram.Pool pool)
        {
            using (MemoryStream streamOut = new MemoryStream())
            {
                LZMA.Decoder decoder = new LZMA.Decoder();

                // first check whether we deal with a Quasar Binary file (otherwise just throw exception).
                byte[] tmpHeaderData = new byte[DATA_HEADER_STRING.Length];
                streamIn.Read(tmpHeaderData, 0, tmpHeaderData.Length);
                string tmpHeaderDataString = Encoding.ASCII.GetString(tmpHeaderData);
                // Any stream that does not begin with the exact header throws before decompression
                // is attempted.
                if (tmpHeaderDataString != DATA_HEADER_STRING)
                    throw new ApplicationException("Invalid/unrecognized file format. Only Quasar Portable Binary Program Code files (.qbin) are accepted!");

                byte[] properties = new byte[5];
                streamIn.Read(properties, 0, 5);
                byte[] fileLengthBytes = new byte[8];
                streamIn.Read(fileLengthBytes, 0, 8);
                // This length tells the decoder how many uncompressed bytes to produce.
                long fileLength = BitConverter.ToInt64(fileLengthBytes, 0);
                decoder.SetDecoderProperties(properties);
                decoder.Code(streamIn, streamOut, streamIn.Length, fileLength, null);

                // Rewinds the decompressed buffer before deserialization reads from it.
                streamOut.Seek(0, SeekOrigin.Begin);
                AltSerializer deserializer = new AltSerializer(streamOut);

                // Transfer which modules have already been loaded earlier, so that the deserialization can reference the already-loaded modules.
                deserializer.Context = pool;

                var program = (CompiledProgram)deserializer.Deserialize(typeof(CompiledProgram));
                program.pool = pool;
                return program;
            }
        }

        /// <summary>
        /// Convenience overload for an in-memory binary; the memory stream is disposed after
        /// loading.
        /// </summary>
        public static CompiledProgram Load(byte[] bytes, CompiledProgram.Pool pool)
        {
            using (var stream = new MemoryStream(bytes))
            {
                return Load(stream, pool);
            }
        }

        /// <summary>
        /// Opens the file read-only and loads it with the stream overload.
        /// </summary>
        public static CompiledProgram Load(string fileName, CompiledProgram.Pool pool)
        {
            using (FileStream streamRead = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                return CompiledProgram.Load(streamRead, pool);
            }
        }
        #region Dependency management
		/// <summary>
		/// Each dependency mutator sets the dirty flag so RecursiveDependencies rebuilds its map on
		/// next access. Only changes made through this instance's methods set it; a change to a
		/// dependency's own list does not.
		/// </summary>
		public void ClearDependencies()
		{
            dependencies.Clear();
            _hasDirtyDependencies = true;
		}

		public void AddDependency(CompiledProgram dependency)
		{
			dependencies.Add(dependency);
            _hasDirtyDependencies = true;
		}

		public void SetDependencies(IEnumerable<ICompiledProgram> newDependencies)
        {
			// Implementations of ICompiledProgram that are not CompiledProgram are dropped by
			// OfType.
			this.dependencies = new List<CompiledProgram>(newDependencies.OfType<CompiledProgram>()); // deep copy
            _hasDirtyDependencies = true;
		}

		/// <summary>
		/// Exposes only direct dependencies; RecursiveDependencies gives the transitive set.
		/// </summary>
		public IReadOnlyList<ICompiledProgram> Dependencies
		{
			get { return this.dependencies; }
		}

        /// <summary>
        /// Maps source_filename to program for this module and everything reachable from it;
        /// rebuilt only while _hasDirtyDependencies is set.
        /// </summary>
        [NonSerialized]
        private Dictionary<string, ICompiledProgram> _cachedRecursiveDependencies = new Dictionary<string, ICompiledProgram>();

        [NonSerialized]
        private bool _hasDirtyDependencies = true;

		public IReadOnlyDictionary<string, ICompiledProgram> RecursiveDependencies
		{
			get
			{
                // The flag starts true, so the map is built on first access.
                if (_hasDirtyDependencies)
                {
                    // The map is cleared and the flag reset before the walk, and the result is
                    // kept until a dependency mutator marks it dirty again.
                    this._cachedRecursiveDependencies.Clear();
                    _hasDirtyDependencies = false;
                    Queue<CompiledProgram> requests = new Queue<CompiledProgram>();
                    // Breadth-first walk starting from this program, so the map includes this
                    // module itself under its own source_filename.
                    requests.Enqueue(this);

                    while (requests.Count > 0) {
                        var request = requests.Dequeue();

                        foreach (var dependency in request.dependencies)
                        {
                            // A program reached by two paths before it is recorded can be queued
                            // twice; the assignment below then just overwrites the same key.
                            // Cycles end because recorded programs are not queued again.
                            if (!this._cachedRecursiveDependencies.ContainsKey(dependency.source_filename))
                            {
                                requests.Enqueue(dependency);
                            }
                        }
                        // Keyed by source_filename, so two modules with the same source path
                        // occupy one entry, the one processed last.
                        this._cachedRecursiveDependencies[request.source_filename] = request;
                    }
                }



				return _cachedRecursiveDependencies;
			}
		}

		/// <summary>
		/// A new ModuleImportInfo is built on each access from the current name, path and type.
		/// </summary>
		public ModuleImportInfo ModuleImportInfo {
			get { return new ModuleImportInfo(this.source_filename, this.module_name, this.module_type); }
		}
#endregion
		#region Dumping, code lines
		/// <summary>
		/// Hands the whole instruction array to the formatter in one call.
		/// </summary>
		public void Dump(IQILFormatter formatter)

		{
			formatter.Process(instructions);
		}
        
        [NonSerialized]
        private string[] cached_code_lines;

        /// <summary>
        /// Lazily reads the module's source text line by line and caches it; the setter replaces
        /// the cache, and assigning null forces a re-read on next access.
        /// </summary>
        public string[] code_lines
        {
            get
            {
                if (cached_code_lines == null)
                {
                    // Only source_filename is tested for null, but the file actually read is
                    // GetFileName(SourceFile), built from module_path and module_name.
                    if (this.source_filename == null)
                        return null;

                    // A missing file returns null without caching, so the existence check runs
                    // again on the next access.
                    if (!File.Exists(GetFileName(FileTypes.SourceFile)))
                        return null;

                    TextReader textReader = new StreamReader(GetFileName(FileTypes.SourceFile));
                    try
                    {
                        List<string> lines = new List<string>();
                        while (true)
                        {
                            string line = textReader.ReadLine();
                            if (line == null)
                                break;
                            lines.Add(line);
                        }

                        cached_code_lines = lines.ToArray();
                    }
                    finally
                    {
                        textReader.Close();
                    }
                }
                return cached_code_lines;
            }
            set
            {
                cached_code_lines = value;
            }
        }

		/// <summary>
		/// An ip at or past the end of the instructions returns false instead of throwing.
		/// </summary>
		public bool IsAutoGenerated(int ip)
		{
			return ip < instructions.Length && ((instructions[ip].flags & DebuggingFlags.AutoGenerated) > 0);
		}
		#endregion

		#region Serialization

        /// <summary>
        /// Free-form attributes; unlike the fields marked NonSerialized, this dictionary carries no
        /// such marker.
        /// </summary>
        public Dictionary<string, object> attributes = new Dictionary<string, object>();

        /// <summary>
        /// Set by Load to the pool used for deserialization; a program constructed directly gets
        /// its own empty pool.
        /// </summary>
        [NonSerialized]
        public Pool pool = new Pool();

        [NonSerialized]
        public bool isTopLevel = false;

		/// <summary>
		/// Type information per instruction index, read through GetTypeInfoForInstruction.
		/// </summary>
		[NonSerialized]
		public PostFixExpressionTypeInfo[] instructionTypeInfo;

		// useful to construct PostFixExpression objects
		[NonSerialized]
		public PostFixExpressionTypeInfo[] nonOptimizedInstructionTypeInfo;

		[NonSerialized]
		public Dictionary<Expressions.Symbol, Quasar.Computations.FunctionDescriptor> kernelFunctions;

		/// <summary>
		/// Neither this list nor reductions is written by Serialize; Deserialize only ensures
		/// reductions is not null.
		/// </summary>
		public List<SymbolDefinition> symbolDefinitions;

		public List<ReductionDefinition> reductions;

		public List<ModuleImportInfo> importedDllLibraries;

        [NonSerialized]
        public List<QTypeInfo> anonymousTypes;

		// not serialized: calculate last write time of dependencies
		[NonSerialized]
		private List<CompiledProgram> dependencies;

        /// <summary>
        /// Modules keyed by module name, the key Deserialize looks up when resolving dependencies,
        /// together with a shared type cache.
        /// </summary>
        public class Pool : Dictionary<string, CompiledProgram>
        {
            public TypeCache typeCache = new TypeCache();
        }


        /// <summary>
        /// Holds a search expression, its replacement, an optional where clause, parameters and
        /// typed variables. All are stored as text and re-parsed on load.
        /// </summary>
        public class ReductionDefinition : IAltSerializable
        {
            public ReductionDefinition(ExpressionTreeNode searchExpression, ExpressionTreeNode replacementExpression, ExpressionTreeNode whereClause, OrderedDictionary<string, QTypeInfo> variables, ExpressionTreeNode parameters, LineNumberRange lineNumber)
            {
                this.searchExpression = searchExpression;
                this.replacementExpression = replacementExpression;
                this.whereClause = whereClause;
                this.parameters = parameters;
                this.variables = variables;
                this.lineNumber = lineNumber;
            }

            public ExpressionTreeNode searchExpression { get { return _searchExpression; } private set { this._searchExpression = value; } }
            public ExpressionTreeNode replacementExpression { get { return _replacementExpression; } private set { this._replacementExpression = value; } }
            public ExpressionTreeNode whereClause { get { return _whereClause; } private set { this._whereClause = value; } }
            public ExpressionTreeNode parameters { get { return _parameters; } private set { this._parameters = value; } }
            public OrderedDictionary<string, QTypeInfo> variables { get { return _variables; } private set { this._variables = value; } }

            [NonSerialized]
            private ExpressionTreeNode _searchExpression;
            [NonSerialized]
            private ExpressionTreeNode _replacementExpression;
            [NonSerialized]
            private ExpressionTreeNode _whereClause;
            [NonSerialized]
            private ExpressionTreeNode _parameters;
            [NonSerialized]
            private OrderedDictionary<string, QTypeInfo> _variables;

            [NonSerialized]
            public LineNumberRange lineNumber;

            #region AltSerialize
            /// <summary>
            /// A null node is written as an empty string and nothing else, which
            /// DeserializeExpression reads back as null without reading flags.
            /// </summary>
            private void SerializeExpression(AltSerializer serializer, ExpressionTreeNode node)
            {
                if (node == null)
                {
                    serializer.Write("");
                    return;
                }

                // The node's text is followed by its flags, so the flags survive even though
                // parsing rebuilds the tree from text.
                serializer.Write(node.ToString());
                serializer.WriteVarLen((uint)node.flags);
            }

            private ExpressionTreeNode DeserializeExpression(AltSerializer serializer)
            {
                var data = serializer.ReadString();
                if (string.IsNullOrEmpty(data))
                    return null;

                // Re-parses the text written by SerializeExpression, then restores flags that the
                // text alone does not carry.
                var result = ExpressionTree.Parse(data);

                result.flags = (ExpressionTreeNode.Flags)serializer.ReadVarLen();

                return result;
            }

            /// <summary>
            /// Writes the count plus one so that 0 can mean a null dictionary: 2 entries are
            /// written as 3, an empty dictionary as 1.
            /// </summary>
            private void SerializeDict(AltSerializer serializer, OrderedDictionary<string, QTypeInfo> dict)
            {
                if (dict == null)
                {
                    serializer.WriteVarLen(0);
                    return;
                }

                serializer.WriteVarLen((uint)(dict.Count + 1));
                foreach (var e in dict)
                {
                    serializer.Write(e.Key);
                    // Writes 1 when the value is a TypeParameter and 0 otherwise, ahead of the
                    // type's text form.
                    serializer.Write(e.Value is TypeParameter ? 1 : 0);
                    serializer.Write(e.Value.ToString());
                }
            }

            private OrderedDictionary<string, QTypeInfo> DeserializeDict(AltSerializer serializer)
            {
                int len = (int)serializer.ReadVarLen();
                // Undoes the count-plus-one encoding: 0 becomes -1 and returns null, 3 becomes 2
                // entries.
                if (--len < 0)
                    return null;

                var result = new OrderedDictionary<string, QTypeInfo>();

                // resolves type names that refer to the variables of this dictionary
                TypeResolverDelegate alt = (string typeName, TypeResolverFlags flags, out bool isLocal) =>
                {
                    QTypeInfo typeInfo;
                    // Only keys added before the current entry can be found, so a type may refer
                    // only to variables that precede it in the dictionary's order.
                    if (result.TryGetValue(typeName, out typeInfo))
                    {
                        isLocal = true;
                        return new TypeParameter(typeName, typeInfo);
                    }
                    isLocal = false;
                    return null;
                };

                foreach (var i in Enumerable.Range(0, len))
                {
                    string key = serializer.ReadString();
                    bool isLocal = serializer.ReadInt32() == 1;
                    string data = serializer.ReadString();
                    // The resolver lets the parsed text refer to earlier variables, which come
                    // back as TypeParameter instances.
                    var value = QTypeInfo.Parse(data, alt, null, false, false);
                    result[key] = value;
                }
                return result;
            }


            

            /// <summary>
            /// Reads in the exact order Serialize writes: variables, the four expressions, then the
            /// line range.
            /// </summary>
            public void Deserialize(AltSerializer deserializer)
            {
                variables = DeserializeDict(deserializer);
                this.searchExpression = DeserializeExpression(deserializer);
                this.replacementExpression = DeserializeExpression(deserializer);
                this.whereClause = DeserializeExpression(deserializer);
                this.parameters = DeserializeExpression(deserializer);
                // The line range is stored as two ints and narrowed back to short.
                this.lineNumber = new LineNumberRange((short)deserializer.ReadInt32(), (short)deserializer.ReadInt32());
            }

            public void Serialize(AltSerializer serializer)
            {
                SerializeDict(serializer, variables);
                SerializeExpression(serializer, searchExpression);
                SerializeExpression(serializer, replacementExpression);
                SerializeExpression(serializer, whereClause);
                SerializeExpression(serializer, parameters);
                serializer.Write((int)lineNumber.start);
                serializer.Write((int)lineNumber.end);

            }
            #endregion
        }



        /// <summary>
        /// Stores only the name and the text form of the value; definingInstruction is not written
        /// and stays unset after loading.
        /// </summary>
        public class SymbolDefinition : IAltSerializable
		{
			public SymbolDefinition(string name, QValue value, object definingInstruction) {
				this.name = name;
				this.value = value;
				this.definingInstruction = definingInstruction;
			}

            [NonSerialized]
            public string name;
            [NonSerialized]
            public QValue value;

            [NonSerialized]
            public object definingInstruction;

            #region AltSerialize


            public void Deserialize(AltSerializer deserializer)
            {
                name = deserializer.ReadString();
                var data = deserializer.ReadString();
                // An empty string means no QTypeInfo value was stored, so value is not assigned.
                if (data.Length > 0)
                    value = (QValue)QTypeInfo.Parse(data, null, null, false, false);
            }

            public void Serialize(AltSerializer serializer)
            {
                serializer.Write(this.name);
                // Only a value whose inner value is a QTypeInfo is written; anything else is
                // stored as an empty string.
                var qvalue = value.value as QTypeInfo;
                if (qvalue == null)
                {
                    serializer.Write("");
                    return;
                }
                serializer.Write(qvalue.ToString());
            }
            #endregion
        }


        #region AltSerialization
        public static string ModuleName(ICompiledProgram program)
		{
            return program.module_name;
		}

        /// <summary>
        /// Field order here must match Deserialize exactly: version, name, source path, line count,
        /// instructions, kernel descriptors, reduction count, anonymous types, then dependencies.
        /// </summary>
        public void Serialize (AltSerializer serializer)
        {
            // Leading format version, read back as a ushort.
            serializer.Write((ushort)0);
            // The program itself: a server that receives the binary runs these instructions.
            serializer.Write(module_name);
            serializer.Write(source_filename);
            serializer.Write(line_count);
            serializer.Serialize(instructions);
            serializer.WriteVarLen((uint)kernelFunctions.Count);
            foreach (var funcDef in kernelFunctions.Values)
                serializer.Serialize(funcDef);
            serializer.WriteVarLen((uint)(reductions?.Count ?? 0));

            serializer.WriteVarLen((uint)anonymousTypes.Count);
            foreach (var anonymType in anonymousTypes)
            {
                // Each anonymous type is stored only by its definition's name and flags;
                // Deserialize rebuilds it from these under this module's name.
                serializer.Write(anonymType.typedObjectDef.name);
                serializer.Write((int)anonymType.typedObjectDef.flags);
            }

            // Dependencies are written by name and source path only; their content is resolved
            // through the pool at load time.
            serializer.WriteVarLen((uint)dependencies.Count);
            foreach (var dep in dependencies)
            {
                serializer.Write(dep.module_name);
                serializer.Write(dep.source_filename);
            }
        }

        /// <summary>
        /// module_path, module_type and timestamp_compiled are not in the stream.
        /// </summary>
        public void Deserialize (AltSerializer deserializer)
        {
            var version = deserializer.ReadUInt16();
            module_name = deserializer.ReadString();
            source_filename = deserializer.ReadString();
            line_count = deserializer.ReadInt32();
            instructions = (Instruction[])deserializer.Deserialize(typeof(Instruction[]));

            int count = (int)deserializer.ReadVarLen();
            // Clears any existing entries so the loaded descriptors fully replace them; each is
            // keyed by its refSymbol, and a repeated symbol keeps the last descriptor.
            kernelFunctions.Clear();
            for (int i = 0; i < count; ++i)
            {
                var funcDef = (FunctionDescriptor)deserializer.Deserialize(typeof(FunctionDescriptor));
                kernelFunctions[funcDef.refSymbol] = funcDef;
            }

            deserializer.ReadVarLen(); // reductions

            count = (int)deserializer.ReadVarLen();
            for (int i = 0; i < count; ++i)
            {
                string anonymTypeName = deserializer.ReadString();
                var flags = (TypedObjectInfo.TypedObjectFlags)deserializer.ReadInt32();
                // The type is recreated under this module's name, which is why module_name is read
                // before this loop.
                var typeInfo = new TypedObjectInfo(this.module_name, anonymTypeName);
                typeInfo.flags = flags;
                anonymousTypes.Add(typeInfo.GetInstanceType());
            }

            // Load puts the pool in Context; other callers may leave it null, which the lookup
            // below allows.
            var pool = (CompiledProgram.Pool)deserializer.Context;


            count = (int)deserializer.ReadVarLen();
            dependencies = new List<CompiledProgram>();
            for (int j = 0; j < count; j++)
            {
                string module_name = deserializer.ReadString();
                string source_fileName = deserializer.ReadString();
                CompiledProgram dependency;
                // A module already in the pool is shared; otherwise a stub with only name and
                // source path is added.
                if (pool != null && pool.TryGetValue(module_name, out dependency))
                    dependencies.Add(dependency);
                else
                    dependencies.Add(new CompiledProgram { module_name = module_name, source_filename = source_fileName });

            }

            // Leaves reductions non-null after loading.
            this.reductions = this.reductions ?? new List<ReductionDefinition>();
        }
        #endregion
        #endregion
    }




}
