/*
 * Turns the statement list collected for one kernel or device function into CUDA or C++ source and
 * then into a compiled module. OptimizeStatements folds temporaries into the expressions that use
 * them and drops no-op and trailing line-number statements. The declaration writers and
 * BuildSpecialKernelArgument map variables and special arguments to CUDA text; the last of these
 * also sets the cooperative-threading and tensor-core flags that Close later reads. Close turns
 * those flags into COMPILER_INTERFACE_FLAGS in program.attributes and finalizes the in-memory
 * output stream. GenerateOutputFile calls Close, then writes the source file only when its content
 * changed. CallExternalCompiler then compares timestamps to decide whether nvcc or the C++
 * compiler must run, and both compiler calls read the stored flags back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.TypeSystem;

namespace Quasar.Compiler.Backends.CUDA {
	public partial class CuKernelFunctionGen : IKernelFunctionGenerator , IDisposable {

		/// <summary>
		/// Works in two passes. The first counts the uses of each temporary that is neither a loop
		/// index register nor an argument. The second replaces rarely used temporaries by their
		/// defining expression. The list is then compacted by delete markers.
		/// </summary>
		protected void OptimizeStatements () {
			var localVariableAccesses = new Dictionary < Variable , int > ();
			var substitutedVariables = new HashSet < Variable > ();

			// find temporary variables
			foreach ( var stat in statements ) {
				// A temporary's count starts at 0 on its first assignment. A second assignment
				// marks it IsProtected, which blocks the count-2 substitution below.
				if ( stat is AssignmentStatement assignmentStat ) {
					var assignedVar = assignmentStat.@var;
					if ( assignedVar.isTemporary && ( assignedVar.flags & ( VariableFlags.IsLoopIndexRegister | VariableFlags.IsArgument ) ) == 0 ) {
						if ( ! localVariableAccesses.TryGetValue ( assignedVar , out var access_count ) )
							localVariableAccesses [ assignedVar ] = 0;
						else
							assignedVar.flags |= VariableFlags.IsProtected;
					}
				} else if ( stat is AtomicOperationStatement || stat is StructOperationStatement ) {
				} else if ( stat is MemMgtStatement mntstat ) {
					// The variable of a memory management statement is protected so that it keeps
					// its own storage.
					mntstat.var.flags |= VariableFlags.IsProtected;
				}

				// The counter grows by one for every variable EnumVariables reports, but only for
				// variables already registered by an earlier or the same assignment.
				foreach ( var var in stat.EnumVariables () )
					if ( localVariableAccesses.TryGetValue ( var , out var access_count ) )
						localVariableAccesses [ var ] = ++access_count;
			}

			foreach ( var stat in statements ) {
				// Visits every variable a statement reads, skipping the variable that the
				// statement itself assigns.
				foreach ( var a in stat.EnumVariables ().Select ( @var => new { @var , assignmentStat = stat as AssignmentStatement } ).Where ( a => a.assignmentStat == null || ! ReferenceEquals ( a.assignmentStat.@var , a.@var ) ).Select ( a => a.@var ) ) {
					var access_count = -1;
					var hasAccessCounter = ( a.flags & VariableFlags.NoSubstitution ) == 0 && localVariableAccesses.TryGetValue ( a , out access_count );
					// A count of 2 substitutes only unprotected variables, while a count of 1
					// substitutes regardless of protection. Both require a definition whose
					// expression allows substitution and no NoSubstitution flag.
					if ( hasAccessCounter && a.definition != null && ! a.definition.expr.DisableSubstitution () && access_count == 2 && ( a.flags & VariableFlags.IsProtected ) == 0 ) {
						// propagate temporary expressions to its occurences
						var occurances = stat.Substitute ( a , a.definition.expr );
						// The count is lowered by the number of replaced occurrences. For example,
						// a count of 2 with one replacement leaves 1, so a later statement that
						// still reads the variable is handled by the count-1 branch.
						access_count -= occurances;
						localVariableAccesses [ a ] = access_count;
						substitutedVariables.Add ( a );
					} else if ( hasAccessCounter && access_count == 1 && a.definition != null && ! a.definition.expr.DisableSubstitution () ) {
						// always propagate temporary expressions to its occurences (if the number of occurances is equal to one)
						stat.Substitute ( a , a.definition.expr );
						// After a count-1 substitution the counter is set to 0, so the variable is
						// never substituted again.
						localVariableAccesses [ a ] = 0;
						substitutedVariables.Add ( a );
					}
				}
			}
			// A variable that was substituted anywhere is removed from the variables table by its
			// ref_id.
			foreach ( var var in substitutedVariables )
				variables.Remove ( var.ref_id );

			var deleteMarkers = new bool [ statements.Count ];
			statements.ForEach ( (stat , i) => {
				if ( stat is SetLineNumberStatement ) {
					if ( i > 0 ) {
						var prev_i = i - 1;
						while ( prev_i >= 0 && ( deleteMarkers [ prev_i ] || statements [ prev_i ] is SetLineNumberStatement ) )
							prev_i--;
						// delete duplicate set_line_number statements
						if ( prev_i >= 0 ) {
							if ( statements [ prev_i ] is SetLineNumberStatement a && a.lineNumberRange.Equals ( ((SetLineNumberStatement) stat ).lineNumberRange ) ) {
								deleteMarkers [ i ] = true;
							}
						}
					}
				} else if ( stat is NopStatement ) {
					// Nop statements are always marked for deletion.
					deleteMarkers [ i ] = true;
				}
			} );
			// remove last statements (from back to front)
			{
				// Walks back from the end, skipping marked and Nop statements. When the last
				// surviving statement is a line-number marker, it is marked and the scan repeats.
				// For example, [x, L1, nop, L2] marks L2 and then L1, and stops at x.
				var i = statements.Count - 1;
				bool done;
				do {
					done = true;
					while ( i >= 0 && ( deleteMarkers [ i ] || statements [ i ] is NopStatement ) ) i--;
					if ( i >= 0 && statements [ i ] is SetLineNumberStatement ) {
						deleteMarkers [ i ] = true;
						done = false;
					}
				} while ( ! done );
				statements.RemoveAll ( deleteMarkers );
			}
		}

		/// <summary>
		/// Emits one line per special argument in the form "type name = expression;", with the type
		/// and the initializer derived from the argument's original name and the kernel dimension.
		/// </summary>
		protected void WriteSpecialArgumentDeclarations ( FunctionWriter altWriter , IEnumerable < Variable > specialArgs , int kernel_dimension ) {
			foreach ( var arg in specialArgs ) {
				altWriter.WriteLine ( "{0} {1} = {2};" , TranslateSpecialKernelArgumentType ( arg.originalName , kernel_dimension ) , arg.name , BuildSpecialKernelArgument ( arg.originalName , kernel_dimension ) );
			}
		}

		public void FunctionEpilogue ( FunctionEpilogueArgs args ) {
		}

		/// <summary>
		/// Emits one declaration per type key, listing all its variables. For pointer types ending
		/// in "*", the star is repeated before each later name because in C it binds to the
		/// declarator. For example, "float*" with [a, b] gives "float* a, *b;".
		/// </summary>
		protected void WriteVariableDeclarations ( FunctionWriter writer , Dictionary < string , List < string > > varDecl ) {
			foreach ( var t in varDecl.Keys ) {
				var builder = new StringBuilder ();
				builder.AppendFormat ( "{0} " , t );
				var varList = varDecl [ t ];
				for ( var i = 0 ; i < varList.Count ; i++ ) {
					if ( i > 0 )
						builder.Append ( ", " );
					if ( i > 0 && t.EndsWith ( "*" ) )
						builder.Append ( "*" );
					builder.Append ( varList [ i ] );
				}

				builder.Append ( ";" );
				writer.WriteLine ( builder.ToString () );
			}
		}

		/// <summary>
		/// The name is first mapped to an index through a small local table. Position-like
		/// arguments then pick a string from a three-entry array by dimension - 1, so only
		/// dimensions 1 to 3 are valid and any other value makes the array index throw. Vector
		/// components are listed in reverse CUDA order, so the first component comes from y (2D) or
		/// z (3D) and the last from x.
		/// </summary>
		protected string BuildSpecialKernelArgument ( string arg_name , int dimension ) {
			string s = null;
			static Dictionary < string , int > lookup_dict () => new Dictionary < string , int > ( 11 ) {
				{ "pos", 0 },
				{ "blkdim", 1 },
				{ "blkpos", 2 },
				{ "blkidx", 3 },
				{ "blkcnt", 4 },
				{ "warpsize", 5 },
				{ "coalesced_threads", 6 },
				{ "this_thread_block", 7 },
				{ "this_grid", 8 },
				{ "this_multi_grid", 9 },
				{ "tc", 10 },
			};

			if ( arg_name != null && lookup_dict ().TryGetValue ( arg_name , out var arg_index ) ) {
				switch ( arg_index ) {
					case 0: return ( new [] {
						"blockIdx.x * blockDim.x + threadIdx.x" ,
						"make_int2(blockIdx.y * blockDim.y + threadIdx.y, blockIdx.x * blockDim.x + threadIdx.x)" ,
						"make_int3(blockIdx.z * blockDim.z + threadIdx.z, blockIdx.y * blockDim.y + threadIdx.y, blockIdx.x * blockDim.x + threadIdx.x)"
					} ) [ dimension - 1 ];
					case 1: return ( new [] {
						"blockDim.x" ,
						"make_int2(blockDim.y, blockDim.x)" ,
						"make_int3(blockDim.z, blockDim.y, blockDim.x)"
					} ) [ dimension - 1 ];
					case 2: return ( new [] {
						"threadIdx.x" ,
						"make_int2(threadIdx.y, threadIdx.x)" ,
						"make_int3(threadIdx.z, threadIdx.y, threadIdx.x)"
					} ) [ dimension - 1 ];
					case 3: return ( new [] {
						"blockIdx.x" ,
						"make_int2(blockIdx.y, blockIdx.x)" ,
						"make_int3(blockIdx.z, blockIdx.y, blockIdx.x)"
					} ) [ dimension - 1 ];
					case 4: return ( new [] {
						"gridDim.x" ,
						"make_int2(gridDim.y, gridDim.x)" ,
						"make_int3(gridDim.z, gridDim.y, gridDim.x)"
					} ) [ dimension - 1 ];
					// warpsize is defined only for one dimension. In any other case s stays null
					// and the exception below is thrown, as it is for null or unknown names.
					case 5: if ( dimension == 1 ) s = "warpSize"; break;
					// Each cooperative-group argument sets useCooperativeThreading, and "tc" sets
					// useTensorCore. Close turns these into compiler interface flags, so these
					// arguments must be built before Close runs.
					case 6: useCooperativeThreading = true; return "cg::coalesced_threads()";
					case 7: useCooperativeThreading = true; return "cg::this_thread_block()";
					case 8: useCooperativeThreading = true; return "cg::this_grid()";
					case 9: useCooperativeThreading = true; return "cg::this_multi_grid()";
					case 10: useTensorCore = true; return "quasar::tensor_core()";
				}
			}

			if ( s == null )
				throw new KernelFunctionGeneratorException ( "Special argument `{0}` of length `{1}` is not supported!" , arg_name , dimension );
			return s;
		}

		/// <summary>
		/// The else belongs to the IsCooperativeThreadingParam test. Ordinary special arguments
		/// become "int" for one dimension and "int2" or "int3" for more. A cooperative parameter
		/// other than the four listed names falls through to NotSupportedException.
		/// </summary>
		private static string TranslateSpecialKernelArgumentType ( string specialArg , int kernel_dimension ) {
			if ( specialArg == "tc" )
				return "quasar::tensor_core";
			if ( KernelFunctionDefs.IsCooperativeThreadingParam ( specialArg ) )
				switch ( specialArg ) {
					case "coalesced_threads": return "quasar::coalesced_group_ext";
					case "this_multi_grid": return "cg::multi_grid_group";
					case "this_grid": return "cg::grid_group";
					case "this_thread_block": return "cg::thread_block";
				}
			else
				return kernel_dimension <= 1 ? "int" : "int" + kernel_dimension;
			throw new NotSupportedException ();
		}

		/// <summary>
		/// UseDynamicMem is set when any kernel function of the program uses dynamic memory. On
		/// CPU, the host API always implies C++14. On GPU, grid synchronization is enabled by
		/// either this generator's field or any kernel function's flag.
		/// </summary>
		public void Close () {
			var flags = program.kernelFunctions.Values.Any ( ( kf ) => kf.flags.HasFlag ( FunctionFlags.UseDynamicMemory ) ) ? CompilerInterfaceFlags.UseDynamicMem : CompilerInterfaceFlags.None;
			if ( platformTarget == PlatformTargets.CPU ) {
				if ( useHostAPI )
					flags |= CompilerInterfaceFlags.UseHostAPI;
				if ( useHostAPI || compilerSettings.BackEndCPUCppStandard >= BackEndCPUCppStandards.Cpp14 )
					flags |= CompilerInterfaceFlags.UseCpp14;
			} else if ( platformTarget == PlatformTargets.GPU ) {
				if ( useDynamicParallelism )
					flags |= CompilerInterfaceFlags.UseCUDADynamicParallelism;
				if ( useCooperativeThreading )
					flags |= CompilerInterfaceFlags.UseCUDACooperativeThreading;
				if ( useTensorCore )
					flags |= CompilerInterfaceFlags.UseCUDATensorCore;
				if ( useCTGridSynchronization || program.kernelFunctions.Values.Any ( ( kf ) => kf.flags.HasFlag ( FunctionFlags.UseCTGridSynchronization ) ) )
					flags |= CompilerInterfaceFlags.UseCUDAGridSynchronization;
			}
			// The new flags are OR-ed into those already stored, so flags gathered from earlier
			// calls are kept rather than replaced.
			program.attributes [ "COMPILER_INTERFACE_FLAGS" ] = GetCompilerInterfaceFlags () | flags;

			// The streamClosed guard ensures the module_init/module_term exports are appended at
			// most once, before the stream is finalized.
			if ( platformTarget == PlatformTargets.CPU && useHostAPI && ! streamClosed ) {
				fileWriter.WriteLine ( "extern \"C\" EXPORT __device__ void module_init(LPCVOID hostprivParams, LPCVOID moduleDetails, int flags)" );
				fileWriter.WriteLine ( "{" );
				fileWriter.WriteLine ( "\thost = IQuasarHost::Connect(hostprivParams, moduleDetails, flags);" );
				fileWriter.WriteLine ( "}" );
				fileWriter.WriteLine ();
				fileWriter.WriteLine ( "extern \"C\" EXPORT __device__ void module_term()" );
				fileWriter.WriteLine ( "{" );
				fileWriter.WriteLine ( "\tif (host)" );
				fileWriter.WriteLine ( "\t\tdelete host;" );
				fileWriter.WriteLine ( "\thost = NULL;" );
				fileWriter.WriteLine ( "}" );
			}
			if ( ! streamClosed ) {
				fileWriter.Flush ();
				// The length is recorded before rewinding because GenerateOutputFile compares it
				// against the size of the existing file.
				outputStream_length = outputStream.Position;
				outputStream.Seek ( 0 , SeekOrigin.Begin );
				streamClosed = true;
			}
			// The per-function collections are cleared only after all output has been flushed.
			statements?.Clear ();
			inArgs?.Clear ();
			outArgs?.Clear ();
			variables?.Clear ();
			referencedLabels?.Clear ();
			userFunctionTypes?.Clear ();
			userTypes?.Clear ();
		}

		/// <summary>
		/// The output is written only when there are kernel functions or a standalone binary or
		/// local library is requested. Otherwise a stale output file is deleted.
		/// </summary>
		public void GenerateOutputFile ( string sourceFile ) {
			bool outOfDate = true;
			bool sameFile = false;
			var isCPP = platformTarget == PlatformTargets.CPU;
			var isCUDA = platformTarget == PlatformTargets.GPU;
			var outputFileName = program.GetFileName ( isCPP ? CompiledProgram.FileTypes.CppSourceFile : CompiledProgram.FileTypes.CudaSourceFile , typeEnvironment.ScalarType );

			// close first
			Close ();

			if ( program.kernelFunctions.Count > 0 || generateStandaloneBinary || generateLocalLibrary ) {
				if ( File.Exists ( outputFileName ) ) {
					if ( compilerSettings.ForceRebuild ) {
						outOfDate = true;
						sameFile = false;
					} else if ( string.IsNullOrEmpty ( program.source_filename ) && File.GetLastWriteTime ( outputFileName ) > File.GetLastWriteTime ( GetType ().Assembly.Location ) ) {
						outOfDate = false;
					} else {
						// if file size is different, then file is out of date
						if ( new FileInfo ( outputFileName ).Length == outputStream_length ) {
							var outputReader = new BinaryReader ( outputStream );
							outputStream.Seek ( 0 , SeekOrigin.Begin );
							using ( var streamExistingCode = new FileStream ( outputFileName , FileMode.Open , FileAccess.Read ) )
							using ( var readerExistingCode = new BinaryReader ( streamExistingCode ) ) {
								if ( streamExistingCode.Length == outputStream_length && outputReader.AreStreamsEqual ( readerExistingCode , outputStream_length ) ) {
									outOfDate = false;
									sameFile = true;
								}
							}
						}
					}
				}
				if ( outOfDate && ! sameFile ) {
					using ( var strm = new FileStream ( outputFileName , FileMode.Create , FileAccess.Write ) ) {
						outputStream.Seek ( 0 , SeekOrigin.Begin );
						// GetBuffer exposes the whole backing array, which can be longer than the
						// written data, so the write is limited to the stream's length.
						strm.Write ( outputStream.GetBuffer () , 0 , (int) outputStream.Length );
						strm.Flush ();
						strm.Close ();
					}
				}
			} else if ( File.Exists ( outputFileName ) )
				File.Delete ( outputFileName );
			// The stream and writer are disposed and replaced with empty ones, so the generator
			// can start producing the next file.
			CoreUtils.DisposeObj ( ref outputStream );
			CoreUtils.DisposeObj ( ref fileWriter );
			outputStream = new MemoryStream ();
			fileWriter = new StreamWriter ( outputStream );
		}

		/// <summary>
		/// A null sourceFile means the generated source is compiled and CCForceRebuild is true.
		/// Otherwise the caller's file is compiled and the rebuild follows the settings. A missing
		/// input file deletes the stale output for the current target and returns.
		/// </summary>
		public virtual void CallExternalCompiler ( BackEndTaskQueue taskQueue , string sourceFile , params string[] linkModules ) {
			var needsToBuild = true;
			string inputFile;
			var CCForceRebuild = false;
			var isCPP = platformTarget == PlatformTargets.CPU;
			var isCUDA = platformTarget == PlatformTargets.GPU;
			var outputFileCUDA = program.GetFileName ( CompiledProgram.FileTypes.CudaPTXFile , typeEnvironment.ScalarType );
			var outputFileCPP = generateLocalLibrary ? Path.Combine ( program.module_path , program.module_name + RuntimeSystem.GetNativeDllExtension ( typeEnvironment.ScalarType ) ) : program.GetFileName ( generateStandaloneBinary ? CompiledProgram.FileTypes.CppSourceFile : CompiledProgram.FileTypes.DynamicLinkLibrary , typeEnvironment.ScalarType );
			var tmpInputFileCUDA = program.GetFileName ( CompiledProgram.FileTypes.CudaPTXFile , typeEnvironment.ScalarType , false );
			var tmpInputFileCPP = program.GetFileName ( CompiledProgram.FileTypes.DynamicLinkLibrary , typeEnvironment.ScalarType , false );

			if ( sourceFile == null ) {
				inputFile = program.GetFileName ( isCPP ? CompiledProgram.FileTypes.CppSourceFile : CompiledProgram.FileTypes.CudaSourceFile , typeEnvironment.ScalarType );
				CCForceRebuild = true;
			} else {
				inputFile = sourceFile;
				CCForceRebuild = compilerSettings.ForceRebuild;
			}

			if ( ! File.Exists ( inputFile ) ) {
				if ( isCUDA && File.Exists ( outputFileCUDA ) )
					File.Delete ( outputFileCUDA );
				if ( isCPP && File.Exists ( outputFileCPP ) )
					File.Delete ( outputFileCPP );
				return;
			}

			// When temporary PTX or library files exist at another path, they are copied over the
			// outputs and no compiler is run.
			var creatingCUDA = File.Exists ( tmpInputFileCUDA ) && Path.GetFullPath ( tmpInputFileCUDA ) != outputFileCUDA;
			var creatingCPP = File.Exists ( tmpInputFileCPP ) && Path.GetFullPath ( tmpInputFileCPP ) != outputFileCPP;

			if ( creatingCUDA || creatingCPP ) {
				if ( creatingCUDA )
					File.Copy ( tmpInputFileCUDA , outputFileCUDA , true );
				if ( creatingCPP )
					File.Copy ( tmpInputFileCPP , outputFileCPP , true );
			} else {
				if ( ( isCUDA && File.Exists ( outputFileCUDA ) ) || ( isCPP && File.Exists ( outputFileCPP ) ) ) {
					// This branch only applies after a null sourceFile. It still skips the build
					// unless settings force it or the output is older than the input.
					if ( CCForceRebuild ) {
						if ( compilerSettings.ForceRebuild ) {
							needsToBuild = true;
						} else if ( ( isCUDA && File.GetLastWriteTime ( outputFileCUDA ) < File.GetLastWriteTime ( inputFile ) ) || ( isCPP && File.GetLastWriteTime ( outputFileCPP ) < File.GetLastWriteTime ( inputFile ) ) ) {
							needsToBuild = true;
						} else {
							needsToBuild = false;
						}
					}
				}

				if ( File.Exists ( inputFile ) ) {
					if ( File.Exists ( outputFileCUDA ) || File.Exists ( outputFileCPP ) ) {
						// Without a forced rebuild, the build is skipped when the program has no
						// source file name or the output is newer than the input. For example, a
						// given sourceFile with a newer PTX file sets needsToBuild to false.
						if ( ! CCForceRebuild && ( string.IsNullOrEmpty ( program.source_filename ) || ( isCUDA && File.GetLastWriteTime ( outputFileCUDA ) > File.GetLastWriteTime ( inputFile ) ) || ( isCPP && File.GetLastWriteTime ( outputFileCPP ) > File.GetLastWriteTime ( inputFile ) ) ) ) {
							needsToBuild = false;
						}
					}
				}
				// On Windows, a library that is locked while a rebuild is needed raises an error.
				// The message differs depending on whether the lock is held by this process or
				// another.
				if ( needsToBuild && File.Exists ( outputFileCPP ) && RuntimeSystem.Platform == RuntimeSystem.Platforms.Windows && Utils_II.IsLibraryFileLocked ( outputFileCPP , 1 ) ) {
					var process = Utils_II.GetLockingProcess ( outputFileCPP );
					if ( process != null && process.Id == System.Diagnostics.Process.GetCurrentProcess ().Id ) {
						throw new GenericCompilerException ( "File `{0}` is currently in use by Quasar. Please reset the debug session and try again." , Path.GetFileName ( outputFileCPP ) );
					} else {
						throw new GenericCompilerException ( "File `{0}` is currently in use by another process (`{1}`), which prevents the file from being overwritten. Please close the process and try again." , Path.GetFileName ( outputFileCPP ) , process?.ProcessName ?? "unknown" );
					}
				}
				// A compiler also runs when its output file is missing, even if needsToBuild is
				// false, provided the target includes that platform bit.
				if ( needsToBuild || ! File.Exists ( outputFileCUDA ) )
					if ( ( ( platformTarget & PlatformTargets.GPU ) > 0 ) )
						CallNVidiaCompiler ( taskQueue , inputFile , outputFileCUDA , linkModules );
				if ( needsToBuild || ! File.Exists ( outputFileCPP ) )
					if ( ( ( platformTarget & PlatformTargets.CPU ) > 0 ) )
						CallCppCompiler ( taskQueue , inputFile , outputFileCPP , linkModules );
			}
			return;
		}

		/// <summary>
		/// Returns the flags Close stored, or None when Close has not stored any yet.
		/// </summary>
		private CompilerInterfaceFlags GetCompilerInterfaceFlags () => program.attributes.ContainsKey ( "COMPILER_INTERFACE_FLAGS" ) ? (CompilerInterfaceFlags) program.attributes [ "COMPILER_INTERFACE_FLAGS" ] : CompilerInterfaceFlags.None;

		/// <summary>
		/// Runs only when the program has kernel functions. It copies each stored GPU flag onto the
		/// external compiler interface and passes it the current output stream.
		/// </summary>
		protected void CallNVidiaCompiler ( BackEndTaskQueue taskQueue , string inputFile , string outputFile , params string[] linkModules ) {
			if ( program.kernelFunctions.Count > 0 ) {
				var compilerInterfaceFlags = GetCompilerInterfaceFlags ();
				var extCompiler = new CuExtCompilerInterface ( typeEnvironment , compilerSettings , inputFile , outputFile , stdOut );
				extCompiler.useDynamicMem = compilerInterfaceFlags.HasFlag ( CompilerInterfaceFlags.UseDynamicMem );
				extCompiler.useDynamicParallelism = compilerInterfaceFlags.HasFlag ( CompilerInterfaceFlags.UseCUDADynamicParallelism );
				extCompiler.useCooperativeThreading = compilerInterfaceFlags.HasFlag ( CompilerInterfaceFlags.UseCUDACooperativeThreading );
				extCompiler.useTensorCore = compilerInterfaceFlags.HasFlag ( CompilerInterfaceFlags.UseCUDATensorCore );
				extCompiler.useGridSynchronization = compilerInterfaceFlags.HasFlag ( CompilerInterfaceFlags.UseCUDAGridSynchronization );
				extCompiler.linkModules = new List < string > ( linkModules );
				extCompiler.moduleName = program.module_name;
				extCompiler.outputStream = outputStream;
				extCompiler.CallExternalCompiler ( taskQueue );
			}
		}

		protected void CallCppCompiler ( BackEndTaskQueue taskQueue , string inputFile , string outputFile , params string[] _linkModules ) {
			if ( program.kernelFunctions.Count > 0 || generateStandaloneBinary || generateLocalLibrary ) {
				var compilerInterfaceFlags = GetCompilerInterfaceFlags ();
				var extCompiler = new CppExtCompilerInterface ( typeEnvironment , compilerSettings , program.module_name , inputFile , outputFile , stdOut );
				// Dynamic memory and host API come from either this generator's fields or the
				// stored flags. The C++ standard flags come only from the stored flags.
				extCompiler.useDynMem = useDynamicMem || compilerInterfaceFlags.HasFlag ( CompilerInterfaceFlags.UseDynamicMem );
				extCompiler.useHostAPI = useHostAPI || compilerInterfaceFlags.HasFlag ( CompilerInterfaceFlags.UseHostAPI );
				extCompiler.useCpp14 = compilerInterfaceFlags.HasFlag ( CompilerInterfaceFlags.UseCpp14 );
				extCompiler.useCpp17 = compilerInterfaceFlags.HasFlag ( CompilerInterfaceFlags.UseCpp17 );
				extCompiler.linkModules = new List < string > ( _linkModules );
				extCompiler.CallExternalCompiler ( taskQueue );
			}
		}

		public void EndFunctionHeader () {}

		public void SetLocalAddress ( int ip ) {
			localAddress = ip;
		}

		/// <summary>
		/// The current range is always recorded. A marker statement is added only when printing is
		/// enabled, the range is valid, the target has a non-CPU bit, and the start line differs
		/// from the last printed one, so repeated calls for the same start line add a single
		/// marker.
		/// </summary>
		public void SetLineNumber ( LineNumberRange lineNumber ) {
			debugLineNumber = lineNumber;
			if ( printLineNumberInfo ) {
				if ( lineNumber.IsValid && ( platformTarget & ~PlatformTargets.CPU ) > 0 && lineNumber.start != lastLineNumberPrinted ) {
					statements.Add ( new SetLineNumberStatement ( lineNumber , program.module_name ) { localAddress = localAddress } );
					lastLineNumberPrinted = lineNumber.start;
				}
			}
		}

		/// <summary>
		/// ReferenceLabel must run first, because an unreferenced address is not in the dictionary.
		/// The counter is padded to three digits, so the third referenced address in function foo
		/// gives "Lfoo_003".
		/// </summary>
		protected string GetLabel ( int localAddress ) {
			return "L" + writer.functionName + "_" + referencedLabels [ localAddress ].ToString ( "000" );
		}
		/// <summary>
		/// A new address gets the next counter value, and a repeated address keeps the number it
		/// was given first.
		/// </summary>
		protected void ReferenceLabel ( int address ) {
			if ( ! referencedLabels.ContainsKey ( address ) )
				referencedLabels [ address ] = ++labelRefCounter;
		}

		/// <summary>
		/// Emits either an unconditional goto or "if (!(cond)) goto label", and the condition must
		/// have type iscalar. A target below the current local address is a backward jump, as in a
		/// loop, and adds an extra complexity hint.
		/// </summary>
		public void EmitBranch ( BranchTypes branchTypes , int branchAddress , KRef condition ) {
			ReferenceLabel ( branchAddress );
			var labelName = GetLabel ( branchAddress );
			switch ( branchTypes ) {
				case BranchTypes.BRANCH_LOCAL:
					AddMiscStatement ( "goto {0}" , labelName );
					break;
				case BranchTypes.BRANCH_IF_FALSE:
					var cv = GetVariable ( condition );
					if ( condition.type != KTypeId.iscalar && condition.type != KTypeId.iscalar )
						throw new KernelFunctionGeneratorException ( "if: condition should be scalar (got: `{0}`)!" , condition.GetTypeInfo () );
					AddMiscStatement ( "if (!({0})) goto {1}" , cv , labelName );
					break;
			}
			ComplexityHint ( COMPLEXITY_BRANCHES );

			if ( branchAddress < localAddress )
				ComplexityHint ( COMPLEXITY_JUMP_BACK );
		}

		/// <summary>
		/// Builds the whole switch as one statement of goto targets. The case whose value equals
		/// the last case's value becomes default. For example, cases 1, 2 and last give "switch (v)
		/// {case 1: goto Lf_001;case 2: goto Lf_002;default: goto Lf_003;}" when no labels were
		/// referenced before.
		/// </summary>
		public void EmitSwitch ( Case [] cases , KRef condition , int exitLabel ) {
			var eb = new ExpressionBuilder ();
			var cv = GetVariable ( condition );
			eb.Append ( "switch ({0}) " , cv );
			eb.Append ( "{" );
			foreach ( var c in cases ) {
				ReferenceLabel ( c.jump.offset );
				if ( c.value == Utils_II.Last ( cases ).value ) {
					eb.Append ( "default" );
				} else {
					eb.Append ( "case " );
					switch ( c.value.type ) {
						case SymbolTypes.Scalar: {
							// Only scalar case values boxed as Int32 are accepted, and any other
							// kind of case value throws.
							if ( Type.GetTypeCode ( c.value.value.GetType () ) != TypeCode.Int32 )
								throw new KernelFunctionGeneratorException ( "switch: case value ({0}) should be integer!" , c.value.value );
							eb.Append ( Convert.ToInt32 ( c.value.value ) );
						}
						break;
						default:
							throw new KernelFunctionGeneratorException ( "switch: only integer cases are supported inside a kernel/device function!" );
					}
				}
				eb.Append ( ": goto " );
				eb.Append ( GetLabel ( c.jump.offset ) );
				eb.Append ( ";" );
			}
			eb.Append ( "}" );
			AddMiscStatement ( eb , true );
			ComplexityHint ( COMPLEXITY_BRANCHES );
		}
	}
}
