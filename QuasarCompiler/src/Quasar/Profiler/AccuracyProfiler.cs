/*
 * Records statistics of matrix arguments for each parallel_do kernel launch, grouped by
 * interpreted source line, and compares two such recordings. The constructor registers ParallelDo
 * under parallel_do; it measures min, max and norms of arguments before and after delegating to
 * the engine, buffering one KernelAccuracyData per launch. ProfilingStart reserves a ProfilerEntry
 * slot, and ProfilingEnd moves the buffered launches into it with the program and line. Save and
 * Load store the profiler as header, coder properties, length and compressed serialized data;
 * MakeComparisonReport aligns two loaded profiles and reports differing arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using System.Diagnostics;

using Quasar.Compiler;
using Quasar.Utils.Compress;
using Quasar.Utils.Compress.LZMA;

using Quasar.Interpreter;

using Quasar.TypeSystem;

using Quasar.Computations;
using Quasar.Computations.Math;

namespace Quasar.Profiler
{
	public class AccuracyProfiler : ProfilerBase
	{
		#region Data Structures

		/* the parameter types */
		public enum ParamTypes : byte
		{
			InputParameter,
			OutputParameter,
		};

		/* accuracy data from an invocation */
		public struct AccuracyData
		{
			public ParamTypes type;
			public string argName;

			/* statistics */
			public double minValStat, maxValStat;
			/// <summary>
			/// l2norm stores the sum of squared magnitudes; no square root is taken.
			/// </summary>
			public double l1norm, l2norm;

			public int[] dims;
		};

		public struct KernelAccuracyData
		{
			public string moduleName;
			public string kernelName;
			public AccuracyData[] data;
		}

		public struct ProfilerEntry
		{
			/// <summary>
			/// A sequence number from idCount, which advances on every ProfilingStart, so ids stay
			/// distinct even when a slot in entries is reused.
			/// </summary>
			public int id;
			public CompiledProgram program;
			public short lineNumber;

			/// <summary>
			/// Set by ProfilingEnd to the launches made since the previous end, in call order. It
			/// is null in a slot that ProfilingStart has only reserved.
			/// </summary>
			public KernelAccuracyData[] kernelCalls;
		};

		#endregion


		#region Analysis entry

		/* the collection of accuracy readings */
		protected List<ProfilerEntry> entries = new List<ProfilerEntry>();

		/* internal data members known only to the interpreter host process */
		[NonSerialized]
		protected Quasar.Interpreter.DirectInterpreter interpreter;
		[NonSerialized]
		protected IComputationEngine engine;
		[NonSerialized]
		protected IEvaluationStack  stack;

		/* in-profiling flag */
		[NonSerialized]
		protected bool measuringAccuracy = false;

		/* collected kernel calls */
		[NonSerialized]
		protected List<KernelAccuracyData> kernelCalls;

		/* name of the engine for serialization */
		protected string engineName;

		/* id count */
		protected int idCount = 0;		

		/* private constructor only for deserialization */
		private AccuracyProfiler() { }

		#endregion




        #region Construction and Setup
        /// <summary>
        /// Captures the interpreter, engine and evaluation stack so the hooks can push values and
        /// call engine functions. ParallelDo is then registered under the built-in name
        /// parallel_do.
        /// </summary>
        public AccuracyProfiler(DirectInterpreter interpreter)
		{
			this.interpreter = interpreter;
			this.engine = interpreter.Engine;
			this.stack = this.engine.EvaluationStack;
			this.kernelCalls = new List<KernelAccuracyData>();
			this.engineName = this.engine.Name;

			/* load all sources */
			foreach (ICompiledProgram module in interpreter.Program.RecursiveDependencies.Values)
			{
				// The returned line is discarded; the call is made only for its effect on each
				// dependency module.
				module.GetCodeLine(new LineNumberRange(1,1));
			}
			
			/* register built-in function ourselves */
			interpreter.Engine.RegisterBuiltinFunction("parallel_do", new function_varargs(ParallelDo), BuiltInFunctionFlags.Default);
		}

		private QValue ParallelDo(params QValue[] args)
		{
			/* we should only intercept user-method calls, not our own calls to ParallelDo (from MeasureAccuracy) */
			if (measuringAccuracy)
			{
				return engine.ParallelDo(args);
			}

			// The last argument is the kernel lambda, and argument 1 + k pairs with the kernel's
			// k-th declared input. Both passes below append to one list: inputs first, then
			// non-const arguments again after the launch, told apart by ParamTypes.
			FunctionDescriptor fdesc = (args[args.Length - 1].value as QLambdaExpression).functionDescriptor;


			/* measure accuracy of input arguments (vectors only) */
			List<AccuracyData> inputAccData = new List<AccuracyData>();

			for (int arg = 0; arg < fdesc.inArgs.Length; arg++)
			{
				ArgumentDecl declArg = fdesc.inArgs[arg];
				QValue i = args[1 + arg];
                switch (i.type)
                {
                    case QValue.Types.QVT_MATRIX:
					    // A real matrix is skipped when its declared type reports an integer
					    // matrix type whose first type parameter lacks the Integer flag. Complex
					    // matrices are always measured; every other value kind is skipped.
					    if (declArg.type.IsIntegerMatrixType && (declArg.type.typeParameters[0].flags & QTypeInfo.Flags.Integer) != QTypeInfo.Flags.Integer)
					        continue;
					    break;
                    case QValue.Types.QVT_COMPLEXMATRIX:
					    break;
                    default:
					    continue;
                }

				AccuracyData acc = MeasureAccuray(i);

				acc.argName = declArg.name;
				acc.type = ParamTypes.InputParameter;

				inputAccData.Add(acc);
			}

			// The kernel runs between the two passes, so output readings are taken from the same
			// argument values after the launch.
			QValue result = engine.ParallelDo(args);


            

			/* measure accuracy of output arguments (vectors only) */
			for (int arg = 0; arg < fdesc.inArgs.Length; arg++)
			{
				ArgumentDecl declArg = fdesc.inArgs[arg];
				QValue i = args[1 + arg];
				// Only arguments not declared const get an output reading.
				if (declArg.type.IsConst) continue;

                switch (i.type)
                {
                    case QValue.Types.QVT_MATRIX:
                        if (declArg.type.IsIntegerMatrixType && (declArg.type.typeParameters[0].flags & QTypeInfo.Flags.Integer) != QTypeInfo.Flags.Integer)
                            continue;
                        break;
                    case QValue.Types.QVT_COMPLEXMATRIX:
                        break;
                    default:
                        continue;
                }

				AccuracyData acc = MeasureAccuray(i);

				acc.argName = declArg.name;
				acc.type = ParamTypes.OutputParameter;

				inputAccData.Add(acc);
			}


			KernelAccuracyData accD = new KernelAccuracyData();

			accD.kernelName = fdesc.name;
			accD.moduleName = fdesc.declaring_module;
			accD.data = inputAccData.ToArray();

			// One record per launch; ProfilingEnd later moves the whole buffer into the current
			// line's entry.
			kernelCalls.Add(accD);
			
			return result;
		}



		private AccuracyData MeasureAccuray(QValue m)
		{
			AccuracyData acc = new AccuracyData();

			switch (m.type)
			{
				case QValue.Types.QVT_MATRIX:
					// The dims array is cloned, so the recorded shape stays fixed even if the
					// matrix's own array changes later.
					acc.dims = (int[])((Matrix)m.value).dims.Clone();
					break;
				case QValue.Types.QVT_COMPLEXMATRIX:
					acc.dims = (int[])((ComplexMatrix)m.value).dims.Clone();
					break;
			}

			/* run accuracy test routines */
			try
			{
				measuringAccuracy = true;		// flag as set

				/* lowest value */
				this.stack.PushRef(m);
				// For complex matrices, min and max are taken over magnitudes. Real matrices keep
				// their sign, so a real [3, -4] gives min -4 and max 3.
				if(m.type == QValue.Types.QVT_COMPLEXMATRIX) engine.FunctionCall("abs", 1);
				engine.FunctionCall("min", 1);		// standard min function overloaded parallel_do is called
				acc.minValStat = this.stack.Pop<double>();

				/* highest value */
				this.stack.PushRef(m);
				if (m.type == QValue.Types.QVT_COMPLEXMATRIX) engine.FunctionCall("abs", 1);
				engine.FunctionCall("max", 1);
				acc.maxValStat = this.stack.Pop<double>();

				/* l1 norm */
				this.stack.PushRef(m);
				// Summing magnitudes gives the L1 norm: 7 for [3, -4].
				engine.FunctionCall("abs", 1);
				engine.FunctionCall("sum", 1);
				acc.l1norm = this.stack.Pop<double>();

				/* l2 norm */
				this.stack.PushRef(m);
				engine.FunctionCall("abs", 1);
				this.stack.PushValue((QValue)2);
				// Squares the magnitudes elementwise before summing, so the stored l2norm for [3,
				// -4] is 25 rather than 5.
				engine.Process(OperatorTypes.OP_PW_POW);
				engine.FunctionCall("sum", 1);
				acc.l2norm = this.stack.Pop<double>();
			}
			finally
			{
				// Clearing the flag in finally means a failing engine call does not leave later
				// user launches bypassing measurement.
				measuringAccuracy = false;		// clear flag
			}

			return acc;
		}
		#endregion

		#region Profiling Hooks

		public override void ProfilingStart(out int id)
		{
			// The last slot is reused when its line produced no kernel calls. So every entry
			// except the last always holds launches, and the last is the line being profiled. The
			// returned id must be passed to the matching ProfilingEnd.
			if (entries.Count > 0)
			{
				ProfilerEntry pe = entries[entries.Count - 1];

				if (!Quasar.Compiler.Utils.IsNullOrEmpty(pe.kernelCalls))
				{
					/* existing entry exists - the previous line had a kernel call, so its finished: create new entry */
					id = entries.Count;
					entries.Add(new ProfilerEntry() { id = idCount });
				}
				/* no kernel call at previous line - keep
				 * existing entry allocated anyway for speed
				 */
				else
				{
					id = entries.Count - 1;
					// Overwriting resets the reused slot, including its kernelCalls, to a fresh
					// entry with the new id.
					entries[id] = new ProfilerEntry() { id = idCount };
				}
			}
			/* no entry exists - should not happen, though */
			else
			{
				id = entries.Count;
				entries.Add(new ProfilerEntry() { id = idCount });
			}

			idCount++;
		}

		public override void ProfilingEnd(int id, CompiledProgram program, short lineNumber, int ip)
		{
			/* create an archive entry */
			ProfilerEntry pe = new ProfilerEntry();

            // Keeps the id assigned by ProfilingStart while replacing the rest of the slot.
            pe.id = entries[id].id;
			pe.program = program;
			pe.lineNumber = lineNumber;

			// Snapshot then clear, so each buffered launch is attributed to exactly one line.
			pe.kernelCalls = kernelCalls.ToArray();
			kernelCalls.Clear();

			/* assign to the archive */
			entries[id] = pe;
		}

		#endregion
		#region Profiler capabilities

		public override bool QueryCaps(ProfilerCapabilities caps)
		{
			// Only AccuracyProfiling is claimed; any other capability query yields false.
			return (caps == ProfilerCapabilities.AccuracyProfiling);
		}

		#endregion
		#region Event timing

		public override QEventTimer EventTimer
		{
			get
			{
				// No timer is supplied; this profiler records argument values, not durations.
				return null;
			}
		}

#endregion
		#region I/O

		/// <summary>
		/// Written as ASCII, one byte per character, so Load can read exactly
		/// DATA_HEADER_STRING.Length bytes and compare them as a file signature.
		/// </summary>
		private const string DATA_HEADER_STRING = "QA10 - Quasar Accuracy Profiler Data / Alex Verhoef 2012-2014";

		/// <summary>
		/// Progress reporting callback
		/// </summary>
		public delegate ICodeProgress GetCodeProgressDelegate(Int64 fileSize);

		/// <summary>
		/// Saves the profiling results to a file.
		/// </summary>
		public void Save(Stream streamOut, GetCodeProgressDelegate progress = null)
		{
			// The profiler is serialized into memory first so its length is known before
			// compression. The stream then holds the header, the coder property bytes, that length
			// as an 8-byte Int64 and the compressed data, the order Load reads back.
			MemoryStream ms = new MemoryStream();
			AltSerialize.AltSerializer altSerializer = new AltSerialize.AltSerializer(ms);

			altSerializer.Serialize(this);

			ms.Position = 0;

			Encoder encoder = new Encoder();
			encoder.SetDefaultCoderProperties();

			// Write the encoder based properties
			byte[] headerAsBytes = System.Text.Encoding.ASCII.GetBytes(DATA_HEADER_STRING);
			streamOut.Write(headerAsBytes, 0, headerAsBytes.Length);
			encoder.WriteCoderProperties(streamOut);

			// Write the length of the input sream as an Int64
			Int64 fileSize = ms.Length;
			// BitConverter uses the machine's byte order, and Load decodes it the same way.
			streamOut.Write(BitConverter.GetBytes(fileSize), 0, 8);

			// Perform coding
			encoder.Code(ms, streamOut, -1, -1, progress != null ? progress(fileSize) : null );
		}

		/// <summary>
		/// Saves the profiling results to a file.
		/// </summary>
		public void Save(string fileName, GetCodeProgressDelegate progress = null)
		{
			// FileMode.Create replaces any existing file of that name.
			using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
			{
				Save(fs, progress);
				fs.Close();
			}
		}

		/// <summary>
		/// Loads profiling results from a file
		/// </summary>
		public static AccuracyProfiler Load(string fileName, ICodeProgress codeProgress = null)
		{
			Decoder decoder = new Decoder();

			Stream ms = new MemoryStream();

			using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
			{
				byte[] header = new byte[DATA_HEADER_STRING.Length];
				fs.Read(header, 0, header.Length);
				string headerAsString = System.Text.Encoding.ASCII.GetString(header);

				// A header mismatch throws ApplicationException before any decoding starts.
				if (headerAsString != DATA_HEADER_STRING)
					throw new ApplicationException("(load) Invalid/unrecognized file format. Only Quasar Accuracy Profiler files are accepted!");

				// Five property bytes are read here, so they must match what Save's
				// WriteCoderProperties produced.
				byte[] properties = new byte[5];
				fs.Read(properties, 0, 5);

				byte[] fileLengthBytes = new byte[8];
				fs.Read(fileLengthBytes, 0, 8);
				Int64 fileLength = BitConverter.ToInt64(fileLengthBytes, 0);

				decoder.SetDecoderProperties(properties);
				// fileLength, the uncompressed size stored by Save, tells the decoder how much
				// output to produce.
				decoder.Code(fs, ms, fs.Length, fileLength, codeProgress);
			}

			// Rewound so deserialization starts at the first decompressed byte.
			ms.Seek(0, SeekOrigin.Begin);

			AltSerialize.AltSerializer altSerializer = new AltSerialize.AltSerializer(ms);
			AccuracyProfiler ret = altSerializer.Deserialize(typeof(AccuracyProfiler)) as AccuracyProfiler;

			// A null result means the data did not deserialize to an AccuracyProfiler.
			if (ret == null)
				throw new NotSupportedException("Unknown file format - or file written using an older version of Redshift.");

			return ret;
		}

		#endregion




		#region Report Generation

		public string DeviceName
		{
			get
			{
				return this.engineName;
			}
		}

		public class ComparisonReport
		{
			public List<ComparisonEntry> entries = new List<ComparisonEntry>();
		}

		public struct ParameterStats
		{
			public double minValStat, maxValStat;
			public double l1norm, l2norm;
		}

		public class ComparisonEntry
		{
			public string kernelName;
			public string moduleName;
			public short lineNumber;
			public ParamTypes paramType;
			public string argName;

			public int numLaunches;

			public ParameterStats[] paramStats;
		}

		public static ComparisonReport MakeComparisonReport(AccuracyProfiler[] p, TextWriter output)
		{
			// More than two profiles return null, and both p[0] and p[1] are read, so exactly two
			// are expected. Entries are aligned by WindowedLevenshtein with EntryComparer deciding
			// matches, and the matched pairs are compared one by one with a shared call counter.
			if (p.Length > 2)
			{
				output.WriteLine("Cannot compare more than 2 profiling reports.");
				return null;
			}

			output.WriteLine("Comparing:");
			for (int i = 0; i < p.Length ; i++)
			{
				output.WriteLine("Profile #{0}: {1}", i+1, p[i].engineName);
			}


			ProfilerEntry[] a = p[0].entries.ToArray();
			ProfilerEntry[] b = p[1].entries.ToArray();
			int d;

			List<int> bt = Tools.Algorithms.Levenshtein.WindowedLevenshtein(a.ToArray(), b.ToArray(), 4, new EntryComparer(), out d);

            var report = new ComparisonReport();

			// A failed alignment returns an empty report, not null, which keeps it apart from the
			// too-many-profiles case.
			if(bt == null) 
			{
				output.WriteLine("Could not match the profiling signatures. This usually means that the analyzed input programs were different.");
				return report;
			}

			output.WriteLine("Edit distance: {0}", d);

			int[] g, h;

			// g and h are parallel index arrays: a[g[i]] and b[h[i]] form the i-th matched pair of
			// entries.
			Tools.Algorithms.Levenshtein.ExtractPairs(a, b, bt, out g, out h);

			// Counts launches per "kernel@module" across all pairs, so the printed call number is
			// cumulative: the third matched launch of kernel k in module m is reported as call #3.
			var callCount = new Dictionary<string, int>();
			
			for (int i = 0; i < g.Length; i++)
			{
				CompareProfilerEntry(new ProfilerEntry[] { a[g[i]], b[h[i]] }, callCount, report, output);
			}

			// The alignment succeeded but paired nothing, so the failure message is printed and
			// the empty report is returned.
			if(g.Length == 0)
			{
				output.WriteLine("Could not match the profiling signatures. This usually means that the analyzed input programs were different.");
			}

            return report;
		}

		private sealed class EntryComparer : IComparer<ProfilerEntry>
		{
			/// <summary>
			/// Returns 0 for entries on the same line of the same module and 1 otherwise. It only
			/// tells a match from a mismatch and is not an ordering.
			/// </summary>
			public int Compare(ProfilerEntry x, ProfilerEntry y)
			{
				int diff;
				if (x.lineNumber == y.lineNumber && x.program.module_name == y.program.module_name)
					diff = 0;
				else
					diff = 1;
				return diff;
			}
		}

		/* Compares all acccuracy data for an individual profiler entry (line number) */
		private static void CompareProfilerEntry(AccuracyProfiler.ProfilerEntry[] acData, Dictionary<string, int> callCount,
            ComparisonReport report, TextWriter output)
		{
			/* error check */
			if(acData.Any(q => q.kernelCalls.Length != acData[0].kernelCalls.Length))
			{
				// Profiles that launched different numbers of kernels on this line cannot be
				// paired call by call, so the whole line is skipped.
				output.WriteLine("Warning - failed to compare entry {0}.q line {1}", acData[0].program.module_name, acData[0].lineNumber);
				return;
			}

			for(int kc = 0; kc < acData[0].kernelCalls.Length; kc++)
			{
				string kstr = string.Format("{0}@{1}", acData[0].kernelCalls[kc].kernelName, acData[0].kernelCalls[kc].moduleName);

				int counter;
				// TryGetValue leaves counter at 0 for an unseen key, so the first call gets number
				// 1. Counting happens before the parameter check, so skipped calls still advance
				// it.
				callCount.TryGetValue(kstr, out counter);
				callCount[kstr] = counter + 1;

				/* error check */
				if(acData.Any(q => q.kernelCalls[kc].data.Length != acData[0].kernelCalls[kc].data.Length))
				{
					output.WriteLine("Warning - failed to compare entry {0}.q line {1} - the number of parameters for kernel function '{2}' differs", acData[0].program.module_name, acData[0].lineNumber, acData[0].kernelCalls[kc].kernelName);
					continue;
				}

				for(int i = 0; i < acData[0].kernelCalls[kc].data.Length; i++)
				{
					// Collects argument i of launch kc from every profile into one array, with
					// index 0 holding the first profile.
					AccuracyData[] a = acData.Map( (q, index) => { return q.kernelCalls[kc].data[i]; } );

					bool stat = CompareAccuracyData(a);

					if(!stat)
					{
						output.WriteLine("Function {0} ({1}.q line {2}) {3} argument '{4}' is different (call #{5}):", acData[0].kernelCalls[kc].kernelName, acData[0].program.module_name, acData[0].lineNumber, (a[0].type == ParamTypes.InputParameter) ? "input" : "output", a[0].argName, callCount[kstr]);

						for (int aidx = 0; aidx < a.Length; aidx++)
						{
						    output.WriteLine("{4}MIN: {0} MAX: {1} L1: {2} L2: {3}",
							    a[aidx].minValStat, a[aidx].maxValStat, a[aidx].l1norm, a[aidx].l2norm,
							    aidx > 0 ? "vs " : "   ");
						}

                        // Each differing argument also becomes a ComparisonEntry, whose paramStats
                        // follow the profile order in a.
                        var entry = new ComparisonEntry();
                        entry.kernelName = acData[0].kernelCalls[kc].kernelName;
                        entry.moduleName = acData[0].program.module_name;
                        entry.lineNumber = acData[0].lineNumber;
                        entry.paramType = a[0].type;
                        entry.argName = a[0].argName;
                        entry.numLaunches = callCount[kstr];
                        entry.paramStats = new ParameterStats[a.Length];
                        for (int m = 0; m < a.Length; m++)
                        {
                            entry.paramStats[m].minValStat = a[m].minValStat;
                            entry.paramStats[m].maxValStat = a[m].maxValStat;
                            entry.paramStats[m].l1norm = a[m].l1norm;
                            entry.paramStats[m].l2norm = a[m].l2norm;
                        }
                        report.entries.Add(entry);
					}
				}
			}
		}


		private static bool CompareAccuracyData(AccuracyData[] d)
		{
			bool checkNotOk = false;

			// Every pair of profiles is compared, and the result is true only if all pairs agree.
			// Only the upper triangle is visited and mirrored into ok, so two profiles need a
			// single comparison.
			bool[,] ok = new bool[d.Length, d.Length];

			for(int i = 0; i < d.Length; i++)
			{
				for(int j = i; j < d.Length; j++)
				{
					if(i != j)
						ok[i,j] = ok[j,i] = CompareAccuracyData(d[i], d[j]);
					else
						ok[i,j] = true;

					checkNotOk |= !ok[i, j];
				}
			}

			return !checkNotOk;
		}

		private static bool CompareAccuracyData(AccuracyData a, AccuracyData b)
		{
			/* check dimensions first */
			if (!Enumerable.SequenceEqual(a.dims, b.dims))
			{
				return false;
			}

			/* check statistics - use relative difference rather than absolute */
			// Absolute stats
			if(ComparisonMetric(a.minValStat, b.minValStat) > 0.0001) return false;
			if(ComparisonMetric(a.maxValStat, b.maxValStat) > 0.0001) return false;
			if(ComparisonMetric(a.l1norm, b.l1norm) > 0.0001) return false;
			if(ComparisonMetric(a.l2norm, b.l2norm) > 0.0001) return false;


			/* success */
			return true;
		}

		private static double ComparisonMetric(double a, double b)
		{
			// Exact equality returns 0 first, which also keeps 0 against 0 from dividing by zero.
			// Magnitudes are compared, so -3 against 3 gives 0.
			if(a == b) return 0;
			return Math.Abs(Math.Abs(a) - Math.Abs(b)) / (Math.Abs(a) + Math.Abs(b));
		}
		#endregion
	};
}
