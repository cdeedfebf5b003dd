/// @file EvaluationStack.cs Implements the interpreter's stack and things that
/// are placed on it.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Remoting;
using Quasar.TypeSystem;

namespace Quasar.Interpreter
{
	/// <summary>
	/// Implements the interpreter's evaluation stack.
	/// </summary>
	public class EvaluationStack: MarshalByRefObject, IEvaluationStack
	{
		// --> properties
		/// <summary>
        /// the underlying value stack
		/// </summary>
		protected Stack<QValue> stack = new Stack<QValue> (2048);
		
        /// <summary>
        /// the context stack used for variable lookup
        /// </summary>
        public DirectInterpreter.ContextStack contexts;
        
        /// <summary>
        /// current expression that is being evaluated (debuggin purposes)
        /// </summary>
        public PostFixExpression currentExpression;
        
        /// <summary>
        /// the stacl of stack frames (element 0: bottom)
        /// </summary>
		protected Stack<StackSave> topStack = new Stack<StackSave> ();

        /// <summary>
        /// Represents the state of some stack frame
        /// </summary>
		protected struct StackSave
		{
            /// <summary>
            /// the index of the first element that belongs to this stack frame
            /// </summary>
			public int topElement;
            
            /// <summary>
            /// the number of variadic args of the frame
            /// </summary>
			public int variadicCount;
            
			/// <summary>
			/// Captures one frame: where its slots begin on the value stack and the caller's
			/// variadic count to restore when the frame is popped.
			/// </summary>
			public StackSave (int topElement, int variadicCount)
			{
				this.topElement = topElement;
				this.variadicCount = variadicCount;
			}
		}

        public IComputationEngine computationEngine{ get; internal set; }

        protected InterpreterAux aux;
        public bool GenerateExceptionWhenVariableNotExists{ get; set; }
        
        protected int topStack_element;
        protected int variadic_count;
        protected bool enableRemoting;
        
        public bool EnableRemoting{
			get{return enableRemoting;}
			set{enableRemoting = value;}
		}
        
        public InterpreterAux Aux{ get { return aux; } }

        public EvaluationStack(IComputationEngine engine)
        {
            // A bottom frame at index 0 is pushed so that Count and PopContext can always Peek a
            // frame, even before any PushContext.
            topStack.Push(new StackSave());
            topStack_element = 0;
            this.computationEngine = engine;
            aux = new InterpreterAux(engine,this);
            GenerateExceptionWhenVariableNotExists = true;
            this.enableRemoting = engine.RuntimeSettings.EnableRemoting;
        }


        public T Pop<T>()
        {
            QValue val = stack.Pop();
            // A 1x1 matrix requested as double is unwrapped to its single element and the matrix
            // is released, so callers can pop scalars directly.
            if (val.type == QValue.Types.QVT_MATRIX && typeof(T) == typeof(double))
            {
                if (((Matrix)val.value).numel == 1){
                    T tval = (T)(object)((Matrix)val.value)[0];
                    val.Dispose();
                    return tval;
                }
            }
    
            // A multi-variable reference requested as a matrix is turned into a cell matrix: its
            // refs are pushed with a retain, the engine builds the cell from that many stack
            // values, and the result is popped in its place.
            if (val.type == QValue.Types.QVT_MULTIVAR_REF && typeof(T)==typeof(Matrix)){
				QMultiVarRef mvr = (QMultiVarRef)val.value;
				PushRef(mvr.refs);
				computationEngine.ConstructCellMatrix(mvr.refs.Length);
				val.Dispose();
				val = stack.Pop();
			}
			else if (val.type == QValue.Types.QVT_SEQUENCE)
			{
				// A sequence is materialized before the cast so callers never receive the lazy
				// sequence object.
				val = Evaluate(val);
			}			
            
            return (T)val.value;
        }
        
        public QValue PopValue()
        {
			// topStack_element marks the first slot of the current frame, so popping at that count
			// would steal a value from the caller's frame; this is reported as an empty stack or,
			// while an expression is running, as a malformed expression.
			if (stack.Count == topStack_element){
				if (currentExpression == null)
					throw new DirectInterpreter.RuntimeError("Evaluation stack empty!");
				else
					throw new DirectInterpreter.RuntimeError(string.Format("Internal error - syntax error in expression '{0}'!",currentExpression.ToString()));
			}
            // Without a context stack no variable can be resolved, so the raw value is returned
            // unevaluated.
            if (contexts != null)
                return Evaluate(Pop());
            else
                return Pop();
        }

        /// <summary>
        /// Fully evaluates a value
        /// </summary>
        /// <returns>The evaluated result value. The caller owns the result value.</returns>
        /// <param name="value">Value to be evaluated with transfer of ownership (this function does not add a retain to the value)</param>
        public QValue Evaluate(QValue value)
        {
            switch (value.type)
            {
                // reference to a variable obtained by "PushRef (varname)" -> look up
                // the value in the context stack
                case QValue.Types.QVT_VARIABLE_REF:
                    string varname = (string)value.value;
                    return GetVariableValue(varname);

                // a reference obtained by "PushCheckedRef (type,varname)" -> similar to above,
                // but also checks, whether the value is inherited from type (usually used for
                // user-defined function parameters)
                case QValue.Types.QVT_CHECKED_VARIABLE_REF:
                    QCheckedVarRef cvr = ((QCheckedVarRef)value.value);
                    varname = cvr.varName;
                    value = GetVariableValue(varname);

                    // The checked reference is replaced by the looked-up value before the type
                    // test, so the error message reports the actual value's type.
                    if (!value.CompliesWithTypeSpec( cvr.type ))
					{
                        throw new DirectInterpreter.RuntimeError(
                                String.Format("Type mismatch (expected: '{0}', got: '{1}')!",
                                                cvr.type.ToString(), value.TypeName));
                    }
                    // GetVariableValue has already retained the value once; the extra retain
                    // balances the stack slot that still refers to it.
                    value.Retain (); // the value is still on the stack
                    break;

                // reference to an element of a matrix or string -> build a new matrix/string 
                case QValue.Types.QVT_MATRIXEL_REF:
                    QMatrixElemRef refx = (QMatrixElemRef)value.value;
                    switch (refx.matrix.type)
					{
                        case QValue.Types.QVT_MATRIX:
                        case QValue.Types.QVT_COMPLEXMATRIX:
                        case QValue.Types.QVT_CELLMATRIX:
                        case QValue.Types.QVT_UNTYPEDOBJECT:
                        case QValue.Types.QVT_TYPEDOBJECT:
							value = computationEngine.ArrayGetAt(refx.matrix,refx.indices,BoundaryAccessMode.Default);
                            break;

                        case QValue.Types.QVT_STRING:
							value = aux.StringGetAt(refx.matrix,BoundaryAccessMode.Default,refx.indices);
                            break;

                        default: throw new DirectInterpreter.RuntimeError ("Array/matrix indexing for unsupported type!");
                    }
                    // The element reference held its matrix; once the new value is built that hold
                    // is released.
                    refx.matrix.Dispose ();
                    break;
					
                // reference to a slice of a matrix or string -> build a new matrix/string
				case QValue.Types.QVT_MATRIXSLICE_REF:
                    QMatrixSliceRef slrefx = (QMatrixSliceRef)value.value;
                    switch (slrefx.matrix.type)
                    {
                        case QValue.Types.QVT_MATRIX:
                        case QValue.Types.QVT_COMPLEXMATRIX:
                        case QValue.Types.QVT_CELLMATRIX:
                        case QValue.Types.QVT_UNTYPEDOBJECT:
                        case QValue.Types.QVT_TYPEDOBJECT:
							// A single one-dimensional index vector with between 2 and NumDims
							// entries is read as one subscript per dimension, e.g. [2 3] on a 2-D
							// matrix selects element (2,3) rather than a slice of two linear
							// elements.
							if ((slrefx.indices.Length == 1) && 
								(slrefx.indices[0].type == QValue.Types.QVT_MATRIX) && 
								(((Matrix)slrefx.indices[0]).numdims == 1) &&
								((((Matrix)slrefx.indices[0]).numel > 1) && (((Matrix)slrefx.indices[0]).numel <= NumDims(slrefx.matrix)))){
								int[] indices = (int[])(object)GenericTypes.Cast(((Matrix)slrefx.indices[0]).raw, typeof(int));
								value = computationEngine.ArrayGetAt(slrefx.matrix,indices,BoundaryAccessMode.Default);
								// The index vector was consumed by converting it to int[], so its
								// values are released here instead of by the engine.
								foreach(QValue val in slrefx.indices)
									val.Dispose();
							} else
								value = computationEngine.ArrayGetSliceAt(slrefx.matrix,slrefx.indices,BoundaryAccessMode.Default);
                            break;

                        case QValue.Types.QVT_STRING:
							value = aux.StringGetSliceAt(slrefx.matrix,BoundaryAccessMode.Default,CoreUtils.Map(slrefx.indices,Evaluate));
                            break;

                        case QValue.Types.QVT_TYPEINFO:
							// Slicing a type info or lambda means supplying generic arguments,
							// which are evaluated first so references become concrete values.
							value = aux.InstantiateGenericType((QTypeInfo)slrefx.matrix.value,CoreUtils.Map(slrefx.indices,Evaluate));
                            break;

                        case QValue.Types.QVT_LAMBDAEXPRESSION:
							value = aux.InstantiateGenericFunction((QLambdaExpression)slrefx.matrix.value,CoreUtils.Map(slrefx.indices,Evaluate));
							break;
							 
                        default: throw new DirectInterpreter.RuntimeError ("Array/matrix slice indexing for unsupported type!");
                    }
                    slrefx.matrix.Dispose ();
                    break;
					
                // reference to a member of a structure -> build a new matrix/string
				case QValue.Types.QVT_MEMBER_REF:
                    QMemberRef membref = ((QMemberRef)value.value);
                    switch (membref.obj.type)
                    {
                        case QValue.Types.QVT_UNTYPEDOBJECT:
                            value = ((QObject)membref.obj.value) [membref.memberName];
                            // The member is read straight from the object's storage, so a retain
                            // is added to give the caller its own ownership.
                            value.Retain ();
                            break;

                        case QValue.Types.QVT_TYPEDOBJECT:
                            value = ((QTypedObject)membref.obj.value).GetValue (computationEngine, membref.memberName);
                            break;
					
						case QValue.Types.QVT_TYPEINFO:
							EnumTypeInfo et = membref.obj.value as EnumTypeInfo;
							if (et != null){
								value = et.GetValue(membref.memberName);
								break;
							}
							// Only enum type infos expose members; every other type info is
							// rejected like a non-object.
							throw new DirectInterpreter.RuntimeError("Member access is only allowed for objects!");
							
                        default:
                            throw new DirectInterpreter.RuntimeError("Member access is only allowed for objects!");
					}
                    membref.obj.Dispose();
                    break;

                // reference to a member of a matrix element -> build a new matrix/string
				case QValue.Types.QVT_MATRIXELMEMBER_REF:		
                    QMatrixElemMemberRef memeref = ((QMatrixElemMemberRef)value.value);
					// Done in two steps: the element is fetched first, then its member is read
					// from the resulting value.
					value = Evaluate(new QMemberRef(Evaluate(new QMatrixElemRef(memeref.matrix,memeref.indices,false)),new QValue[]{},memeref.memberName));
					break;
					
                // a lazy expression that needs to be evaluated immediately
                case QValue.Types.QVT_LAZYEXPRESSION:
                    QLazyExpression lexp = (QLazyExpression)value.value;
                    value = lexp.Evaluate();
                    break;

                // a remote object that needs to be evaluated immediately
                case QValue.Types.QVT_REMOTEOBJ:
                    value = ((QRemoteObjProxy)value.value).Evaluate();
                    break;
			
                // if the object is a sequence, convert it to a matrix
				case QValue.Types.QVT_SEQUENCE:
				{
					QSequenceObject qso = (QSequenceObject)value.value;
					int cnt = qso.count;
					// The last point is start + (count-1)*step, so Linspace returns exactly count
					// values; e.g. start 1, step 2, count 4 gives 1 3 5 7.
					value = computationEngine.MatrixFactory.Linspace(qso.allocationFlags,qso.elemType,qso.start, qso.start + ((double)(cnt-1))*qso.step, cnt);
					break;
				}
			}
			// Types that are not references come back unchanged, with ownership passed straight
			// through.
			return value;
        }

        /// <summary>
        /// Searches all active contexts for a variable and returns its value. 
        /// </summary>
        /// <returns>The variable value</returns>
        /// <param name="varname">Variable name</param>
        private QValue GetVariableValue(string varname)
        {
            QValue value = QValue.Empty;
            DirectInterpreter.Context[] ctx;
            // The hash is computed once and reused for every context probed.
            int hash = FastLookup.CalcHash(varname);
            bool undef = false;
            if (contexts.ElevateContextAccess)
			{
                // In elevated mode the elevated context is tried first, then every context on the
                // stack, locals included.
                if ((contexts.elevatedContext == null) || (!contexts.elevatedContext.TryGetValueByHash(hash,varname,out value)))
				{
                    undef = true;
                    ctx = contexts.ToArray();
                    for(int i=0;i<ctx.Length;i++)
                        if (ctx[i].TryGetValueByHash(hash,varname,out value))
						{
                            undef = false;
                            break;
                        }
                }
            }
            else  
			{
                // Normally only the innermost context and the global contexts are visible;
                // intermediate callers' locals are skipped by the isGlobalContext test.
                if (!contexts.Peek().TryGetValueByHash(hash,varname,out value))
				{
                    ctx = contexts.ToArray();
                    undef = true;
                    // Starting at 1 skips the top context, which has already been searched.
                    for (int i=1;i<ctx.Length;i++)
                        if (ctx[i].isGlobalContext && ctx[i].TryGetValueByHash(hash,varname,out value))
						{
                            undef = false;
                            break;
                        }
                }
            }
            if (undef){
                string msg = String.Format("Undefined variable: {0}!", varname);
                if (GenerateExceptionWhenVariableNotExists)
                    throw new DirectInterpreter.RuntimeError(msg);
                else
                    return msg;
            }
            // The stored value stays owned by its context; the retain gives the caller a separate
            // reference.
            value.Retain();
            return value;
        }
		
		/// <summary>
		/// Returns the number of dimensions of value if it is an array (else, 1)
		/// </summary>
		private static int NumDims(QValue value)
		{
			switch (value.type)
			{
				case QValue.Types.QVT_MATRIX:
				case QValue.Types.QVT_CELLMATRIX:
					return ((Matrix)value.value).numdims;
					
				case QValue.Types.QVT_COMPLEXMATRIX:
					return ((ComplexMatrix)value.value).numdims;
			}
			return 1;
		}
        
        public void PushValue(QValue value)
        {
            Push(value);
        }

		/// <summary>
		/// Pushes a value onto the evaluation stack
		/// </summary>
        public void Push(double value)
        {
            stack.Push(new QValue(value));
        }
		
        public void Push(string value)
        {
            stack.Push(new QValue(value));
        }
		
        public void Push(object[] value)
        {
            foreach (object o in value)
                stack.Push((QValue)o);
        }

		public void Push(QValue[] value)
		{
            foreach (QValue val in value)
                stack.Push (val);
		}
		
		/// <summary>
		/// Pushes a value reference onto the evaluation stack
		/// </summary>
		public void PushRef (QValue value)
		{
			// The caller keeps its own ownership, so the stack takes an extra retain.
			value.Retain ();
			stack.Push (value);
		}
		
		public void PushRef (QValue[] value)
		{
            foreach (QValue val in value)
                PushRef (val);
		}

        object[] IEvaluationStack.Pop (int count)
        {
            object[] val = new object[count];
            // Popping fills from the back, so the array ends up in push order with the first
            // argument at index 0.
            for (int i = count - 1; i >= 0; --i)
                val [i] = PopValue ();
            return val;
        }

        /// <summary>
        /// Pops the specified number of values from the end of the stack.
        /// </summary>
        /// <returns>The popped values starting with the first value.</returns>
        public QValue[] PopValue (int count)
        {
            QValue [] val = new QValue [count];
            for (int i = count - 1; i >= 0; --i)
                val [i] = PopValue ();
            return val;
        }

        public void PushContext()
        {
            // The caller's variadic count is saved so the nested frame starts fresh and the
            // caller's count is restored on exit.
            topStack.Push(new StackSave(stack.Count,variadic_count));
            topStack_element = stack.Count;
        }
        
        public void PopContextIgnoreReturn()
        {
            // Every value of the frame is discarded, including any return value.
            Clear();
            variadic_count = topStack.Pop().variadicCount;
            topStack_element = topStack.Count==0 ? 0 : topStack.Peek().topElement;
        }

        public void PopContext()
        {
            int stackTop = topStack_element;
            if (stack.Count > stackTop)
			{
                // The topmost value is kept as the return value; the rest of the frame is disposed
                // and the return value is pushed back onto the caller's frame.
                QValue retval = PopValue();
                while (stack.Count > stackTop)
                    Pop().Dispose();
                Push(retval);
            }
            variadic_count = topStack.Pop().variadicCount;
            // The frame boundary falls back to the caller's frame start, or 0 once no frame is
            // left.
            topStack_element = topStack.Count==0 ? 0 : topStack.Peek().topElement;
        }
        
        public void Clear()
        {
			int stackTop = topStack_element;
            while (stack.Count > stackTop)
                Pop().Dispose();
            // Variadic args counted within the frame refer to values that were just dropped.
            variadic_count = 0;
        }
        
        public int Count
        {
            get
            {
				// Counts only the values in the current frame.
				return stack.Count - topStack.Peek().topElement;
            }
        }

        public int ReadVariadicArgs(){
            // Reading consumes the count, so each variadic call sees it exactly once.
            int c = variadic_count;
            variadic_count = 0;
            return c;
        }
        
        public void AddVariadicArgs(int count)
        {
            variadic_count += count;
        }
		
		
		public void Process(OperatorTypes op)
		{
			if (enableRemoting){
				// With remoting enabled, the operands are popped and pushed back so that
				// references and remote proxies are evaluated to concrete values before the engine
				// sees them.
				QValue[] operands = PopValue(PostFixExpression.GetNumOperands(op));
				Push(operands);
			}
			computationEngine.Process(op);
		}

		public void FunctionCall(string function_name, int num_args)
		{
			if (enableRemoting){
				QValue[] args = PopValue(num_args);
				Push(args);
			}
			computationEngine.FunctionCall(function_name, num_args);
		}

		public void ArrayGetAt(QValue x, int num_indices, BoundaryAccessMode boundsMode)
		{
			if (enableRemoting){
				// The indexed value and its indices are resolved locally for the same reason.
				x = Evaluate(x);
				QValue[] indices = PopValue(num_indices);
				Push(indices);
			}
			computationEngine.ArrayGetAt(x, num_indices, boundsMode);
		}

		public void ArraySetAt(QValue x, int num_indices, BoundaryAccessMode boundsMode)
		{
            computationEngine.ArraySetAt(x, num_indices, boundsMode);
		}
        
		public QValue Pop()
		{
            return stack.Pop ();
		}
		public void Push(QValue value){
			stack.Push (value);
		}
		public void Push(QRemoteObj remoteObj){
			stack.Push(new QRemoteObjProxy(remoteObj));
		}
    }
}
