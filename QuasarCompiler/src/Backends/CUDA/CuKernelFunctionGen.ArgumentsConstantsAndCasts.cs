/*
 * Emits CUDA kernel code for function arguments, literal constants, casts and vector element
 * access. Each routine creates a fresh generator variable with CreateVariable and gives it a
 * defining expression with AddAssignmentStatement. Input arguments are declared on the writer, can
 * add texture/surface declarations to the output file and constant-memory placement statements,
 * and are collected in inArgs; output arguments go to outArgs. EmitCast picks one conversion by
 * comparing source and target kinds, reports it through castType, and recurses for the
 * scalar-to-vector and vector-to-dynamic cases. GetVectorIndexer either emits a runtime accessor
 * call or, for a constant index, folds through known definitions before falling back to direct
 * member access, while flags such as useDynamicMem, useTensorCore and useExceptionHandling are set
 * along the way.
 */
using System;
using System.Linq;
using System.Text;
using Quasar.TypeSystem;
using Quasar.Computations;
using Quasar.Computations.Math;

namespace Quasar.Compiler.Backends.CUDA
{
  public partial class CuKernelFunctionGen : IKernelFunctionGenerator, IDisposable
  {
    /// <summary>
    /// Creates the variable for an input argument, decides whether its name is decorated, marks
    /// memory references and declares it on the writer. It then handles the hardware texture,
    /// constant memory and tensor-core cases, and only after that adds the variable to inArgs, so
    /// inArgs keeps arguments in emission order. It returns the new variable's id.
    /// </summary>
    public KRefId EmitInputArgument(string arg_name, KRef type)
    {
      var var = CreateVariable(type, null, true);
      var.name = arg_name;
      var.originalName = arg_name;
      var.flags |= VariableFlags.IsInputArg;

      // Special arguments of a kernel function keep their plain name unless they are
      // cooperative-threading parameters. Every other argument, and every argument of a non-kernel
      // function, is decorated.
      if (this.functionType == FunctionTypes.KernelFunction && KernelFunctionDefs.IsSpecialArg(arg_name))
      {
        var.flags |= VariableFlags.IsSpecialInputArg;

        if (KernelFunctionDefs.IsCooperativeThreadingParam(arg_name)) // otherwise do not decorate
          DecorateArgumentName(var);
      }
      else
        DecorateArgumentName(var);

      // the value in DecorateArgumentName does not change the 'var.data'
      if (var.data.length > 0 && !var.data.is_scalar() && (var.data.modifiers & AccessModifiers.@const) == 0)
        var.flags |= VariableFlags.IsMemoryReference;

      // The argument is declared with its possibly decorated name, while the type translation
      // receives the original name.
      this.writer.AddArgument(var.name, TranslateTypeName(type, TypeConverter, true, false, true, var.originalName));

      // register also texture/surf arguments
      if ((type.modifiers & AccessModifiers.hwtex_any) > 0)
      {
        // For texture-backed arguments the precision is taken from the environment scalar type:
        // Single and Double both give single precision, Half gives half, and other scalar types
        // leave it as is. KRef is a value type (it is used as KRef? with .Value), so this changes
        // only the local copy used for the element types below, not var.data.
        switch (this.typeEnvironment.ScalarType)
        {
          case ScalarTypes.Single:
          case ScalarTypes.Double: type.precision = QTypeInfo.Flags.Float_Single; break;
          case ScalarTypes.Half: type.precision = QTypeInfo.Flags.Float_Half; break;
        }

        var texName = MakeTextureName(var);
        var surfName = MakeSurfaceName(var);

        // The component count comes from the hwtex flags: 2c gives 2, otherwise 4c gives 4,
        // otherwise 1. Multi-component textures hold their components in one dimension, so one
        // dimension is dropped. For example, a 3-dimensional type with hwtex_4c becomes a 2D
        // texture of 4-element vectors.
        var components = (type.modifiers & AccessModifiers.hwtex_2c) > 0 ? 2 : (type.modifiers & AccessModifiers.hwtex_4c) > 0 ? 4 : 1;
        var textureDims = type.num_dims - ((components <= 1) ? 0 : 1);

        var elementType = TranslateTypeName(components == 1 ? type.get_elem_type() : type.get_elem_vec_type(components), TypeConverter, true, false, false, null);
        // Builds a declaration of the form texture<elem, cudaTextureTypeND,
        // cudaReadModeElementType> name; and a matching surface<void, N> name;, both using the
        // reduced dimension count.
        var textureVar = string.Format("texture<{0}, cudaTextureType{1}D, {3}> {2};", elementType, textureDims, texName, "cudaReadModeElementType");
        var surfVar = string.Format("surface<void, {0}> {1};", textureDims, surfName);

        // The declarations go to the file inside TARGET_CUDA guards. The surface, which is the
        // writable view, is declared only when the argument type is not const.
        fileWriter.WriteLine("#ifdef TARGET_CUDA");
        fileWriter.WriteLine(textureVar);
        if (!type.modifiers.HasFlag(AccessModifiers.@const))
          fileWriter.WriteLine(surfVar);
        fileWriter.WriteLine("#endif");
      }

      // Vector or matrix arguments marked hwconst on a CUDA target are packed into const_mem. A
      // single integer offset variable is created at the first such argument and set to 0. Each
      // argument's data pointer is then set to the current offset, and the offset grows by the
      // element size times the element count, so these arguments sit back to back in emission
      // order.
      if (this.platformTarget.HasFlag(PlatformTargets.NVidia_CUDA) &&
          type.is_vector_or_matrix() &&
          type.modifiers.HasFlag(AccessModifiers.hwconst))
      {
        // initialize constant memory position if not already initialized
        if (this.constMemOffset == null)
        {
          this.constMemOffset = CreateVariable(new KRef(KTypeId.iscalar), CONST_MEM, true);
          this.AddAssignmentStatement(this.constMemOffset, 0);
        }

        var elemType = TranslateTypeName(type.get_elem_type(), TypeConverter, true, true, false, null);

        // set the position of the constand array
        this.AddMiscStatement("{0}.data = ({1}*)&const_mem[{2}]", var, elemType, constMemOffset);
        this.AddMiscStatement("{0} += sizeof({1}) * {2}.get_numel()", constMemOffset, elemType, var);
      }

      // A typed object named tensor_core only raises the useTensorCore flag here; the argument
      // itself is handled like any other.
      if (this.platformTarget.HasFlag(PlatformTargets.NVidia_CUDA) &&
          type.typed_object_def != null && type.typed_object_def.name == "tensor_core")
      {
        this.useTensorCore = true;
      }

      this.inArgs.Add(var);

      return var.ref_id;
    }

    /// <summary>
    /// Creates and registers an output argument. Unlike inputs, it is added to outArgs before its
    /// name is decorated, and it is not declared on the writer here. Fixed-size matrix types add a
    /// complexity hint, and every vector or matrix type shows a dynamic-memory performance hint.
    /// </summary>
    public KRefId EmitOutputArgument(string name, KRef type)
    {
      var var = CreateVariable(type, null, true);
      var.name = name;
      var.originalName = name;
      var.flags |= VariableFlags.IsOutputArg;

      outArgs.Add(var);

      //if matrix, complexity hint
      if (type.type_info != null && type.type_info.fixedMatrixSize != null)
      {
        ComplexityHint(COMPLEXITY_FIXED_SIZED_MATRICES);
      }

      DecorateArgumentName(var);

      // do not care about whether constant or not - kernels must have constant references even for out
      if (type.is_vector_or_matrix())
        ShowDynamicMemoryPerformanceHint("output parameter `" + name + "`");

      return var.ref_id;
    }

    /// <summary>
    /// A closure variable is not added to inArgs or outArgs. It is read through the closure
    /// pointer, so a name x becomes CLOSUREVAR_NAME-&gt;(decorated field name of x), while
    /// originalName keeps x for the closure structure.
    /// </summary>
    public KRefId EmitClosureVariable(string name, KRef type)
    {
      var var = CreateVariable(type, null, true);
      var.originalName = name; // do not decorate the name since it will be written to a structure

      // however, dereference the parameter it using a closure pointer: clptr->varname
      var.name = CLOSUREVAR_NAME + "->" + DecorateFieldName(name);
      var.flags |= VariableFlags.IsClosureArg;

      return var.ref_id;
    }

    /// <summary>
    /// Renders a double as source text and assigns it to a new scalar whose constant field keeps
    /// the value. The extreme values, infinities and NaN map to named macros. A fractional value
    /// gets a decimal form plus the environment suffix, and so does a whole number in -128..127
    /// under Half or in -32768..32767 under Single. Any other whole number gets a (scalar) prefix
    /// and no suffix. Example in Single: 2.5 gives 2.5f, 100000 gives (scalar)100000.0.
    /// </summary>
    public KRef EmitConstant(double value)
    {
      string valueString;

      if (value == double.MaxValue)
        valueString = "DBL_MAX";
      else if (value == float.MaxValue)
        valueString = "FLT_MAX";
      else if (value == double.MinValue)
        valueString = "DBL_MIN";
      else if (value == float.MinValue)
        valueString = "FLT_MIN";
      else if (double.IsPositiveInfinity(value))
        valueString = "INFINITY";
      else if (double.IsNegativeInfinity(value))
        valueString = "NEG_INFINITY";
      else if (double.IsNaN(value))
        valueString = "NAN";
      else if (Math.IEEERemainder(value, 1) != 0 || this.typeEnvironment.ScalarType == ScalarTypes.Half && value >= -128 && value <= 127)
        valueString = value.ToString("0.0###########", System.Globalization.CultureInfo.InvariantCulture) + GetFloatNumberPostfix();
      else if (this.typeEnvironment.ScalarType == ScalarTypes.Single && value >= -32768 && value <= 32767)
        valueString = value.ToString("0.0###########", System.Globalization.CultureInfo.InvariantCulture) + GetFloatNumberPostfix();
      else
        valueString = "(scalar)" + "" + value.ToString("0.0###########", System.Globalization.CultureInfo.InvariantCulture);

      // Text longer than FLOATN_MAXSIZE characters is replaced by the E format, which has no
      // suffix or cast prefix.
      if (valueString.Length > FLOATN_MAXSIZE)
        valueString = value.ToString("E", System.Globalization.CultureInfo.InvariantCulture);

      var con = CreateVariable(new KRef(KTypeId.scalar), null, true);
      con.constant = value;

      AddAssignmentStatement(con, ExpressionFlags.HasNoSideEffects, valueString);

      return con.data;
    }

    /// <summary>
    /// Only a Single environment gets the f suffix; Double and Half literals stay unsuffixed.
    /// </summary>
    private string GetFloatNumberPostfix()
    {
      return this.typeEnvironment.ScalarType == ScalarTypes.Single ? "f" : string.Empty;
    }

    /// <summary>
    /// int.MinValue and int.MaxValue are written as named macros; every other value goes through
    /// the numeric assignment overload.
    /// </summary>
    public KRef EmitConstant(int value)
    {
      var con = CreateVariable(new KRef(KTypeId.iscalar), null, true);
      con.constant = value;

      if (value == int.MinValue)
        AddAssignmentStatement(con, ExpressionFlags.HasNoSideEffects, "MINVAL_int");
      else if (value == int.MaxValue)
        AddAssignmentStatement(con, ExpressionFlags.HasNoSideEffects, "MAXVAL_int");
      else
        AddAssignmentStatement(con, value);

      return con.data;
    }

    /// <summary>
    /// Creates and initializes a constant.
    /// </summary>
    /// <returns>
    /// The <see cref="KRef"/>.
    /// </returns>
    public KRef EmitConstant(HalfFloat value)
    {
      // A half constant is a scalar carrying half type info and half precision, so its type
      // differs from the plain double scalar case.
      var type = new KRef(KTypeId.scalar);
      type.type_info = QTypeInfo.Half;
      type.precision = QTypeInfo.Flags.Float_Half;

      var con = CreateVariable(type, null, true);
      con.constant = value;

      string valueString;

      // The value is compared with two boxed doubles that map to the named half limit macros. Any
      // other value is printed through its double form with up to seven decimals plus the
      // environment suffix.
      if (value.Equals((object)5.96046448e-08))
        valueString = "MINVAL___half";
      else if (value.Equals((object)65504d))
        valueString = "MAXVAL___half";
      else
        valueString = value.ToDouble(null).ToString("0.0######", System.Globalization.CultureInfo.InvariantCulture) + GetFloatNumberPostfix();

      AddAssignmentStatement(con, ExpressionFlags.HasNoSideEffects, valueString);

      return con.data;
    }

    /// <summary>
    /// The constant field stays null for complex values. Both parts always get an f suffix,
    /// whatever the environment, e.g. re 1 and im -0.5 give cscalar(1.0f, -0.5f).
    /// </summary>
    public KRef EmitConstant(Complex value)
    {
      var con = CreateVariable(new KRef(KTypeId.cscalar), null, true);
      con.constant = null;

      var valueString = string.Format("cscalar({0}f, {1}f)", value.re.ToString("0.0###########", System.Globalization.CultureInfo.InvariantCulture), value.im.ToString("0.0###########", System.Globalization.CultureInfo.InvariantCulture));

      AddAssignmentStatement(con, ExpressionFlags.HasNoSideEffects, valueString);

      return con.data;
    }

    /// <summary>
    /// Dispatches by precision. Half goes to the HalfFloat overload. Plain Integer or int8 goes to
    /// the int overload after truncation toward zero. Any precision without the Integer bit goes to
    /// the double overload. Any other integer precision falls through to an iscalar typed with that
    /// precision and a C-style cast to its native integer type.
    /// </summary>
    private KRef EmitConstant(double value, QTypeInfo.Flags precision)
    {
      if (precision == QTypeInfo.Flags.Float_Half)
        return EmitConstant((HalfFloat)value);
      else if (precision == QTypeInfo.Flags.Integer_int8 || precision == QTypeInfo.Flags.Integer)
        return EmitConstant((int)value);
      else if ((precision & QTypeInfo.Flags.Integer) == 0)
        return EmitConstant(value);

      var type = new KRef(KTypeId.iscalar);
      type.precision = precision | QTypeInfo.Flags.Integer;

      var con = CreateVariable(type, null, true);
      con.constant = value;

      var valueString = string.Format("({0}){1}", GetNativeIntegerType(precision), con.constant);

      AddAssignmentStatement(con, ExpressionFlags.HasNoSideEffects, valueString);

      return con.data;
    }

    /// <summary>
    /// Only double quotes are escaped, by prefixing a backslash, before the text is wrapped in
    /// quotes.
    /// </summary>
    public KRef EmitConstant(string value)
    {
      var con = CreateVariable(new KRef(KTypeId.@string), null, true);
      con.constant = value;
      AddAssignmentStatement(con, ExpressionFlags.HasNoSideEffects, "\"{0}\"", value.Replace("\"", "\\\""));

      return con.data;
    }

    /// <summary>
    /// Defines a new named variable with the same type as an existing one and assigns it from that
    /// variable. When releaseOldValue is set, a release of the new variable is emitted before the
    /// assignment.
    /// </summary>
    public KRef EmitVariableDef(string name, KRefId varId, bool releaseOldValue)
    {

      Variable varToDef = variables[varId];

      Variable defVar = CreateVariable(varToDef.data, name, true);

      if (releaseOldValue)
        EmitRelease(defVar.data);

      AddAssignmentStatement(defVar, ExpressionFlags.HasNoSideEffects, "{0}", varToDef);

      return defVar.data;
    }

    /// <summary>
    /// Only the original, undecorated name is exposed, never the decorated name used in generated
    /// code.
    /// </summary>
    public KRefInfo GetRefInfo(KRef arg)
    {
      Variable var = variables[arg.ref_id];

      return new KRefInfo { originalVarName = var.originalName };
    }

    /// <summary>
    /// Converts a variable to tgtType by creating a target variable and choosing one path, reported
    /// through castType. The paths are object boxing or unboxing, scalar-to-vector replication,
    /// dynamic vector construction, dimension conversion, or an element-wise conversion assigned to
    /// the target.
    /// </summary>
    public KRef EmitCast(KRefId varId, KRef tgtType, out CastTypes castType)
    {
      var argVar = GetVariable(varId);
      var leftVar = CreateVariable(tgtType, null, true);
      var sourceType = argVar.data;

      // Boxing applies when only the target is a pointer reference. Under the cooperative memory
      // model, the allocation call also receives the source type name as a string literal.
      if (tgtType.type == KTypeId.@object && sourceType.type == KTypeId.@object)
      {
        if (tgtType.is_pointerref() && !sourceType.is_pointerref()) // generic boxing
        {
          if(this.currentMemoryModel == KernelMemoryModels.Cooperative)
            AddAssignmentStatement(leftVar, "qnew_coop(\"{1}\",{0})", argVar, sourceType.type_info.ToString());
          else
            AddAssignmentStatement(leftVar, "qnew({0})", argVar);
          this.useDynamicMem = true;

          ShowDynamicMemoryPerformanceHint("`cast`");
          castType = CastTypes.DynamicMemory;
          return leftVar.data;
        }
        else if (!tgtType.is_pointerref() && sourceType.is_pointerref()) // generic unboxing
        {
          // Unboxing applies when only the source is a pointer reference; the target gets the
          // value it points to.
          AddAssignmentStatement(leftVar, "*({0})", argVar);
          castType = CastTypes.PointerIndirection;
          return leftVar.data;
        }
      }

      // A scalar cast to a vecX type is first cast to the element type, then repeated length times
      // into a matrix constructor. For example, a scalar cast to a length-3 vector becomes a
      // constructor of three copies of the converted value. The castType from the recursive call
      // is overwritten.
      if (argVar.data.is_scalar() && tgtType.is_vecX()) // automatic scalar to matrix promotion
      {
        // use recursion - cast to vector type and then replicate
        var scalarTypedVector = EmitCast(varId, tgtType.get_elem_type(), out castType);

        castType = CastTypes.ScalarToVecXConversion;
        return EmitMatrixConstructor(Enumerable.Repeat(scalarTypedVector, tgtType.length).ToArray());
      }
      else if (argVar.data.is_vecX() && tgtType.type == KTypeId.vec) // automatic construction of dynamic objects from matrices
      {
        // Dynamic vector construction starts from a plain mat. Any other vecX type, or a mat with
        // a precision set, is first cast to a mat of the same length, and conversion continues
        // from that result.
        if (argVar.data.type != KTypeId.mat || ((argVar.data.precision & QTypeInfo.Flags.PrecisionMask) > 0))
        {
          var castResult = EmitCast(varId, new KRef(KTypeId.mat, argVar.data.length), out castType);
          varId = castResult.ref_id;
          argVar = GetVariable(varId);
        }

        this.useDynamicMem = true;
        ShowDynamicMemoryPerformanceHint("`cast`");

        castType = CastTypes.DynamicMemory;
        return EmitCastToDynamicVector(argVar.data);
      }
      else if (argVar.data.is_vector_or_matrix() && tgtType.is_vector_or_matrix() &&
        argVar.data.num_dims != tgtType.num_dims) // matrix to (non-)vector or vice-versa
      {
        // When the target type allows a static cast, the conversion has a fixed size. Otherwise
        // dynamic memory is flagged, and since the flag is OR-ed, an earlier true value is kept.
        var has_fixed_size = IsStaticCastEnabled(tgtType.GetTypeInfo());

        this.useDynamicMem |= !has_fixed_size;
        castType = !has_fixed_size ? CastTypes.DynamicMemory : CastTypes.DimensionConversion;
        return EmitDimensionConversion(argVar, tgtType.GetTypeInfo(), has_fixed_size);
      }
      else
      {
        // The element-wise path sorts the cast with flags. precisionConversion ignores the Integer
        // bit, so it holds for equal type ids whose other precision bits differ. intTypeConversion
        // holds when both sides are integral, the source has a precision and the target has none.
        var srcTypeIsIntegral = sourceType.is_integer();
        var tgtTypeIsIntegral = tgtType.is_integer();

        var intToRealConversion = srcTypeIsIntegral && tgtType.is_real() && !tgtTypeIsIntegral;
        var complexConversion = !sourceType.is_complex() && tgtType.is_complex();
        var integralTypeConversion = !srcTypeIsIntegral && tgtTypeIsIntegral;
        var precisionConversion = (sourceType.type == tgtType.type && ((sourceType.precision ^ tgtType.precision) & ~QTypeInfo.Flags.Integer) != 0);
        var intTypeConversion = srcTypeIsIntegral && tgtTypeIsIntegral &&
                                (sourceType.precision & QTypeInfo.Flags.PrecisionMask) > 0 && (tgtType.precision & QTypeInfo.Flags.PrecisionMask) == 0;

        // some conversions, like int -> share or integral types require special implicit type conversions
        ExpressionBuilder expressionBuilder = new ExpressionBuilder();

        // The checks run in order: complex first, then int-to-real, then real-to-integer, then the
        // integer precision drop, then same-type precision changes. The first match decides the
        // expression and castType.
        if (complexConversion)
        {
          expressionBuilder.Append("cscalar({0})", argVar);
          castType = CastTypes.ScalarToComplexConversion;
        }
        else if (intToRealConversion)
        {
          // A literal int constant becomes a real literal, e.g. 3 gives 3.0f in Single and 3.0
          // otherwise. The target records the double value as its constant, and the expression is
          // marked free of side effects.
          if (argVar.constant is int)
          {
            expressionBuilder.Append(String.Format("{0}.0{1}", argVar.constant, GetFloatNumberPostfix()));
            leftVar.constant = Convert.ToDouble(argVar.constant);
            expressionBuilder.flags = ExpressionFlags.HasNoSideEffects;
            castType = CastTypes.None;
          }
          else
          {
            expressionBuilder.Append("autocast<{0}>({1})", TranslateTypeName(tgtType.GetTypeInfo(), TypeConverter, true, false, false), argVar);
            castType = CastTypes.IntToScalarConversion;
          }
        }
        else if (integralTypeConversion)
        {
          // EmitIntegerCast produces its own variable, and the new target is assigned from that
          // variable.
          expressionBuilder.Append(GetVariable(EmitIntegerCast(argVar.data, tgtType.GetTypeInfo())));
          castType = CastTypes.ScalarToIntConversion;
        }
        else if (intTypeConversion) // integral to integral of lower precision, we need to emit the values
        {
          expressionBuilder.Append("autocast<{1}>({0})", argVar, TranslateTypeName(tgtType.GetTypeInfo(), TypeConverter, true, false, false));
          castType = CastTypes.IntToIntConversion;
        }
        else if (precisionConversion || intTypeConversion)
        {
          if (tgtType.is_integer())
            expressionBuilder.Append(GetVariable(EmitIntegerCast(argVar.data, tgtType.GetTypeInfo())));
          else
            expressionBuilder.Append("autocast<{1}>({0})", argVar, TranslateTypeName(tgtType.GetTypeInfo(), TypeConverter, true, false, false));

          castType = CastTypes.PrecisionConversion;
        }
        else
        {
          expressionBuilder.Append(argVar);
          castType = CastTypes.None;
        }

        // The no-side-effects flag is also taken over from the source variable, on top of any flag
        // set above.
        if (argVar.HasNoSideEffects)
          expressionBuilder.flags |= ExpressionFlags.HasNoSideEffects;

        AddAssignmentStatement(leftVar, expressionBuilder);
        return leftVar.data;
      }
    }

    /// <summary>
    /// Each EmitExpression overload creates a new temporary of the given type and assigns the
    /// formatted expression to it. Overloads without flags use ExpressionFlags.Default.
    /// </summary>
    protected KRef EmitExpression(string expression, KTypeId type, int length, params Expression[] args)
    {
      return EmitExpression(expression, ExpressionFlags.Default, new KRef(type, length), args);
    }

    protected KRef EmitExpression(string expression, ExpressionFlags flags, KTypeId type, int length, params Expression[] args)
    {
      var exp = CreateVariable(new KRef(type, length), null, true);
      AddAssignmentStatement(exp, flags, expression, args);

      return exp.data;
    }

    protected KRef EmitExpression(string expression, ExpressionFlags flags, KRef type, params Expression[] args)
    {
      var exp = CreateVariable(type, null, true);
      AddAssignmentStatement(exp, flags, expression, args);
      return exp.data;
    }

    /// <summary>
    /// This assumes that the result data type needs to be of a KRef type, not input types
    /// </summary>
    protected KRef EmitExpression(string expression, KRef type, params Expression[] args)
    {
      return EmitExpression(expression, ExpressionFlags.Default, type, args);
    }

    /// <summary>
    /// Integer scalar expressions are always marked free of side effects.
    /// </summary>
    protected KRef EmitIntScalarExpression(string expression, params Expression[] args)
    {
      var exp = CreateVariable(new KRef(KTypeId.iscalar), null, true);
      AddAssignmentStatement(exp, ExpressionFlags.HasNoSideEffects, expression, args);
      return exp.data;
    }

    /// <summary>
    /// Changes the modifiers of the variable behind matrix in place and returns the previous ones,
    /// which lets a caller restore them.
    /// </summary>
    public Quasar.TypeSystem.AccessModifiers ChangeAccessModifier(KRef matrix, AccessModifiers newModifiers)
    {
      var varInfo = GetVariable(matrix);
      var oldModifier = varInfo.data.modifiers;

      varInfo.data.modifiers = newModifiers;

      return oldModifier;
    }

    /// <summary>
    /// Translates index access into C++ indexing operation and optionally performs the bound checking.
    /// If type == Set, the caller should append ({index}) = value afterwards
    /// </summary>
    protected Expression GetVectorIndexer(Variable mat, Variable index, IndexerTypes type = IndexerTypes.Get, Variable value = null)
    {
      // A non-constant index becomes a call to a vecX accessor template built from the element
      // type, length, bounds suffix and, for Set, the value. A constant index is checked against
      // the length at compile time and, where possible, resolved to the component expression
      // itself.
      ExpressionFlags exprFlags;

      if (index.constant == null)
      {
        // The vector's defining expression is kept from being substituted, because a runtime index
        // may read any of its components.
        if (mat.definition != null)
          // prevent optimizing because this is an indexer out of some unknown component
          mat.definition.expr.SetDisableSubstitution();

        // Only Get accessors are free of side effects; Ref and Set use Default. When value is
        // null, 0 fills argument {5}, which only the set template uses.
        exprFlags = type == IndexerTypes.Get ? ExpressionFlags.HasNoSideEffects : ExpressionFlags.Default;

        return new ParametricExpression(type == IndexerTypes.Ref ? "(vecX_get_ref_at<{0},{1},{4}>({2},{3}))" :
                                        type == IndexerTypes.Get ? "(vecX_get_at<{0},{1},{4}>({2},{3}))" : "(vecX_set_at<{0},{1},{4}>({2},{3},{5}))",
                                        exprFlags,
                                        TranslateTypeName(mat.data.get_elem_type(), TypeConverter, true, false, false),
                                        mat.data.length,
                                        mat,
                                        index,
                                        GetModifierSuffix(mat.data.modifiers), value == null ? (Expression)0 : value);
      }
      else
      {
        int indConst = Convert.ToInt32(index.constant);

        // can do only runtime checked matrices!
        if (indConst < 0 || indConst >= mat.data.length)
        {
          // The const bit and access flags decide what happens to an out-of-range constant index.
          // A vector with no flags or with checked access (and not const) is a compile error. Any
          // const, safe or unchecked vector gives 0 instead, e.g. index 5 into a length-4 safe
          // vector becomes 0.
          var checkMode = mat.data.modifiers & (AccessModifiers.@const | AccessModifiers.access_flags);

          if (checkMode == AccessModifiers.none || checkMode == AccessModifiers.@checked)
            throw new KernelFunctionGeneratorException(string.Format("Vector index out of bounds ({0}), allowed values are from 0 to {1}!", indConst, mat.data.length - 1));
          else
            return new ConstantExpr<int>(0);
        }

        // For a known constant integer vector, the element value itself is returned.
        if (mat.mtx_constant != null && mat.data.is_integer())
          return new ConstantExpr<int>((int)mat.mtx_constant[indConst]);

        // Three strategies run in order. First, take the component straight from a
        // single-assignment vector constructor. Next, for a single-assignment binary operation,
        // index both operands and rebuild the operation, e.g. (a+b)[1] becomes a[1]+b[1]. Last,
        // access the member directly.
        Expression result = null;

        // go with extended optimizing path first
        if (GetVectorConstrExpression(mat, out var vectorConstrExpr))
        {
          // could further fold in the setter
          result = vectorConstrExpr.Children[indConst];
        }
        else if (!mat.is_assigned_twiceormore && mat.definition != null && mat.definition.expr is BinaryOpExpression binOp &&
                 GetVectorIndexerHelper(binOp.Children[0], indConst, out var left) && GetVectorIndexerHelper(binOp.Children[1], indConst, out var right))
        {
          // Scalar operands come back unchanged from the helper, so (v*s)[2] becomes v[2]*s.
          result = new BinaryOpExpression(binOp.opType, binOp.Flags, left, right); // replace this here
        }
        else // naive method
        {
          // Half vectors of length 2 use a per-component accessor from __half2_vector_indexer.
          // Other half vectors and any vector longer than 4 use the el array. Other vectors of
          // length up to 4 use named members from vector_indexer. A byRef vector is dereferenced
          // in each form.
          if ((mat.data.precision & QTypeInfo.Flags.Float_Half) > 0)
          {
            if (mat.data.length == 2) // special access for half2
              result = new ParametricExpression(mat.byRef ? "{1}(*{0})" : "{1}({0})", mat, __half2_vector_indexer[indConst]);
            else
              result = new ParametricExpression(mat.byRef ? "{0}->el[{1}]" : "{0}.el[{1}]", ExpressionFlags.HasNoSideEffects | ExpressionFlags.SuppressCppWorkaround, mat, indConst);
          }
          else if (mat.data.length <= 4)
            result = new ParametricExpression(mat.byRef ? "{0}->{1}" : "{0}.{1}", ExpressionFlags.HasNoSideEffects | ExpressionFlags.SuppressCppWorkaround, mat, vector_indexer[indConst]);
          else
            result = new ParametricExpression(mat.byRef ? "{0}->el[{1}]" : "{0}.el[{1}]", ExpressionFlags.HasNoSideEffects | ExpressionFlags.SuppressCppWorkaround, mat, indConst);
        }

        // For Set on the constant path, the chosen element becomes the left side of an assignment
        // of value. The runtime path already puts value inside vecX_set_at.
        if (type == IndexerTypes.Set)
          result = new ParametricExpression("{0}={1}", ExpressionFlags.Default, result, value);

        return result;
      }
    }

    /// <summary>
    /// Wraps a literal index in a temporary Variable that holds only the constant, so it always
    /// takes the constant-index path.
    /// </summary>
    protected Expression GetVectorIndexer(Variable mat, int index, IndexerTypes type = IndexerTypes.Get)
    {
      return GetVectorIndexer(mat, new Variable { constant = index }, type);
    }

    /// <summary>
    /// Succeeds only for a vector assigned once whose definition is a vector constructor, and
    /// returns that constructor.
    /// </summary>
    private static bool GetVectorConstrExpression(Variable mat, out VectorConstrExpression vectorConstrExpr)
    {
      vectorConstrExpr = null;

      return !mat.is_assigned_twiceormore &&
             mat.definition != null &&
             (vectorConstrExpr = mat.definition.expr as VectorConstrExpression) != null;
    }

    /// <summary>
    /// Helper function for resolving chained vector indexers.
    /// </summary>
    private bool GetVectorIndexerHelper(Expression expr, int index, out Expression componentExpr)
    {
      // Only variable references can be resolved. A scalar is returned as is, since the same
      // scalar serves every component. A single-assignment vector constructor gives its component,
      // and anything else goes to GetVectorIndexer with the constant index. So the helper fails
      // only for non-reference expressions.
      if (!(expr is VariableRefExpression))
      {
        componentExpr = null;
        return false;
      }

      var mat = ((VariableRefExpression)expr).variable;

      if (mat.data.is_scalar())
      {
        componentExpr = expr;
        return true;
      }

      if (!mat.is_assigned_twiceormore && mat.definition != null)
      {
        if (mat.definition.expr is VectorConstrExpression vectorConstrExpr) // could further fold in the setter
        {
          componentExpr = vectorConstrExpr.Children[index];
          return true;
        }
      }

      componentExpr = GetVectorIndexer(mat, index, IndexerTypes.Get);

      return true;
    }

    /// <summary>
    /// Maps the const bit and access flags to the suffix used in accessor template names. Safe
    /// behaves like no flag (Zero), checked gives Default and unchecked gives Unchecked, each
    /// prefixed with Const when const is set. Any other combination throws NotSupportedException.
    /// </summary>
    protected string GetModifierSuffix(AccessModifiers modifier)
    {
      switch (modifier & (AccessModifiers.@const | AccessModifiers.access_flags))
      {
        case AccessModifiers.none: case AccessModifiers.safe: return "Zero";
        case AccessModifiers.@const: case AccessModifiers.safe | AccessModifiers.@const: return "ConstZero";
        case AccessModifiers.@checked: return "Default";
        case AccessModifiers.@checked | AccessModifiers.@const: return "ConstDefault";
        case AccessModifiers.@unchecked:
          return "Unchecked";
        case AccessModifiers.@unchecked | AccessModifiers.@const:
          return "ConstUnchecked";
        default: throw new NotSupportedException();
      }
    }
    /// <summary>
    /// Any dimension count other than 1, 2 or 3, including 0 or negative values, gives ncube.
    /// </summary>
    protected string GetDimensionsPrefix(int dims)
    {
      switch (dims)
      {
        case 1: return "vector";
        case 2: return "matrix";
        case 3: return "cube";
        default: return "ncube";
      }
    }

    /// <summary>
    /// Builds names such as matrix_get_at&lt;Zero&gt; (dims 2, scalar element, modifier none) or
    /// ncube_get_at&lt;Zero,T,4&gt; (dims 4), with T standing for the translated element type. The
    /// parts are the dimension prefix, the accessor kind and the modifier suffix. Extra template
    /// arguments are added when the element is not a plain scalar, a vector read is requested, or
    /// dims exceed 3.
    /// </summary>
    protected string GetGetterName(Quasar.TypeSystem.AccessModifiers modifier, int dims, Quasar.Compiler.KRef elemType, KRef? vecType, bool byRef, bool aligned = true)
    {
      // Only a modifier of exactly none sets useExceptionHandling; any other value, even safe
      // alone, leaves it unchanged.
      if (modifier == AccessModifiers.none)
        this.useExceptionHandling = true;

      string elemTypeStr;
      StringBuilder nameBuilder = new StringBuilder();

      nameBuilder.Append(GetDimensionsPrefix(dims));

      if (vecType == null)
        nameBuilder.Append(byRef ? "_get_ref_at" : "_get_at");
      else
        nameBuilder.Append("_get_vec_at");

      nameBuilder.Append("<");

      nameBuilder.Append(GetModifierSuffix(modifier));

      if (elemType.type != KTypeId.scalar || vecType != null || dims > 3)
      {
        nameBuilder.Append(",");
        elemTypeStr = TranslateTypeName(elemType, TypeConverter, true, true, false, null);
        nameBuilder.Append(elemTypeStr);

        if (vecType != null)
        {
          // A vector read adds its length and an alignment flag, e.g.
          // vector_get_vec_at<Default,T,4,true> for a checked 1D read of four aligned elements.
          nameBuilder.Append(",");
          nameBuilder.Append(vecType.Value.length);
          nameBuilder.Append(",");
          nameBuilder.Append(aligned ? "true" : "false");
        }
        else if (dims > 3)
        {
          // Clearing elemTypeStr in the ncube case skips the trailing-space check below, because
          // the name then ends with the dimension count.
          elemTypeStr = string.Empty;
          nameBuilder.Append(",");
          nameBuilder.Append(dims);
        }

        // A space is added when the element type ends with >, so the generated name never has >>
        // closing two template lists.
        if (elemTypeStr.EndsWith(">"))
          nameBuilder.Append(" ");
      }

      nameBuilder.Append(">");

      return nameBuilder.ToString();
    }

    /// <summary>
    /// Getter for plain element reads with no vector type; the alignment default only matters for
    /// vector reads.
    /// </summary>
    protected string GetGetterName(Quasar.TypeSystem.AccessModifiers modifier, int dims, Quasar.Compiler.KRef elemType, bool byRef)
    {
      return GetGetterName(modifier, dims, elemType, null, byRef);
    }
  }
}
