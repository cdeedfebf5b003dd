/*
 * Infers the result types of a call to a user-defined function and pushes them onto the compiler's
 * value stack. Before inferring, it checks the argument count, types and constness against the
 * function descriptor. Type constraints are built from the actual argument types, the defaults of
 * omitted arguments and the merged type of the variadic tail. These are combined with AND and
 * handed to the core meta-functions' type reconstruction to get the output types. When there are
 * no constraints or reconstruction fails, the declared output types are pushed instead; a second
 * argument-checking overload works on a function type and returns a boolean instead of raising
 * errors.
 */
namespace Quasar.Compiler {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Text;

  using Quasar.Computations;
  using Quasar.Computations.Runtime;
  using Quasar.TypeSystem;
  using Quasar.Utils;

  using Expressions;
  using Logic;

  public sealed partial class Compiler : IDisposable, IModuleImportInterface, IValidityChecker, ITypeInferenceCallback {
    #region Compiler type reconstruction
    /// <summary>
    /// Runs the argument checks first, then the call-context rules for kernel and host functions,
    /// and finally pushes either one value or a multi-variable reference holding one value per
    /// output argument.
    /// </summary>
    private void TypeInferenceForUserFunctionCall(FunctionDescriptor ufd, QValue[] args, Symbol functionCallSymbol) {
      CheckFunctionArguments(ufd, args, functionCallSymbol);
      FunctionOverloadInformation foi;

      // A kernel function may not call another kernel function. A host function called from a
      // context without the host flag is only checked further here.
      if (ufd.functionType == FunctionTypes.KernelFunction && LocalContext.fd.functionType == FunctionTypes.KernelFunction) {
        LocalContext.RaiseError(functionCallSymbol, "Function `{0}`: cannot call another __kernel__ function (`{1}`)!", LocalContext.fd.name, ufd.name);
      } else if (ufd.functionType == FunctionTypes.HostFunction && (LocalContext.fd.functionType & FunctionTypes.HostFunction) == 0) {
        // this needs to be also checked - it is possible for a kernel to call host function if it's in stackless (inline) mode
        if (LookupBuiltinFunction(ufd.name, args.Length) != null) {
          // When a built-in of the same name and arity exists, inference is delegated to the
          // built-in path and the constraint-based inference below is skipped entirely.
          TypeInferenceForBuiltInFunction(ufd.name, args);
          return;
        }
        // foi stays null when the function has no recorded overload data, which by itself makes
        // the error below fire.
        overloadData.TryGetValue(ufd, out foi);
        // The error is skipped only when inlining is allowed and the function carries the
        // NoInlining flag. Otherwise it fires unless an overload reduction matches the arguments.
        if (settings.LambdaExpressionInlining == LambdaExpressionInlining.Never || !ufd.flags.HasFlag(FunctionFlags.NoInlining)) {
          if (foi == null || FindOverloadReductionForArgs(args, foi, true) == null) {
            LocalContext.RaiseError(functionCallSymbol, "Function `{0}`: cannot call host function (`{1}`) within this context! Did you forget to add `__device__`", LocalContext.fd.name, ufd.name);
          }
        }
      }

      // we need to propagate type information about the function call to continue compilation
      var funRef = ExpressionTreeNodeUtils.MakeVariableRef(ufd.name);
      // Attaches the descriptor to the reference that is passed to type reconstruction below.
      funRef.SetMetaData("fd", ufd);
      List<BooleanExpr> typeConstraints = new List<BooleanExpr>();
      bool variadicFunc = (ufd.flags & FunctionFlags.VariadicArguments) > 0;
      // For a variadic function the last in-argument collects the tail, so only the ones before it
      // are matched by position. With 3 declared in-arguments and 5 actual arguments,
      // requiredInArgCount is 2 and matchUntil is 2.
      int requiredInArgCount = variadicFunc ? ufd.inArgs.Length - 1 : ufd.inArgs.Length;
      int matchUntil = Math.Min(requiredInArgCount, args.Length);
      for (int i = 0; i < matchUntil; i++) {
        var ti = TypeInfoFromValue(args[i]);
        // A named parameter is unwrapped so that the type of the value it carries is the one
        // constrained.
        if (ti.typeSpec == QValue.Types.QVT_NAMED_PARAM) ti = TypeInfoFromValue(((QNamedParam)args[i].value).value);
        // Unknown (void) argument types and types equal to the declared type, ignoring access
        // modifiers, add no constraint. A call that fully matches the declaration therefore falls
        // through to the declared output types.
        if (ti.typeSpec != QValue.Types.QVT_VOID && !EqualTypesIgnoreModifiers(ti, ufd.inArgs[i].type, AccessModifiers.access_flags))
          typeConstraints.Add(TypeConstraint(ufd.inArgs[i].name, ti));
      }
      // Positional arguments the caller omitted are constrained to equal their default expression.
      // Those without a default add nothing.
      for (int i = matchUntil; i < requiredInArgCount; i++) {
        if (ufd.inArgs[i].defaultValue != null) typeConstraints.Add(EqualityConstraint(ufd.inArgs[i].name, (ExpressionTreeNode)ufd.inArgs[i].defaultValue));
      }
      if (variadicFunc && args.Length > requiredInArgCount) {
        var varargs = Utils.Subarray(args, requiredInArgCount, Math.Max(0, args.Length - requiredInArgCount));
        // The tail types are merged into one. In the 5-argument example, elements 2 to 4 are
        // merged, and the variadic parameter is constrained to a vector of the result unless the
        // merge is unspecified.
        var vatype = Quasar.TypeSystem.TypeClass.Merge(varargs.Select(TypeInfoFromValue));
        if (!vatype.Equals(QTypeInfo.Unspecified)) typeConstraints.Add(TypeConstraint(ufd.inArgs.Last().name, QTypeInfo.VectorOf(vatype)));
      }

      if (typeConstraints.Count > 0) {
        var instConstraint = BooleanExpr.CreateAnd(typeConstraints);
        // Recorded for the performance hint message built after reconstruction.
        var functionCallLocation = linenumber;
        // we push a new context here because QUERIES modify stack state!
        // after raising a compilation error, the state needs to be restored
        stack.PushContext();
        bool succ, calcVal;
        FunctionTypeInfo reconstructed;
        // The finally block guarantees the pushed context is popped even if reconstruction throws,
        // keeping the stack balanced.
        try {
          // Without meta-functions or their compiler, reconstruction counts as failed and the
          // declared output types are used.
          if (coreMetaFunctions != null && coreMetaFunctions.Compiler != null) {
            succ = coreMetaFunctions.TypeReconstruction(funRef, instConstraint, out reconstructed, out calcVal);
          } else {
            succ = false;
            calcVal = false;
            reconstructed = null;
          }
        } finally {
          stack.PopContext();
        }
        if (succ) {
          // calcVal false means reconstruction succeeded but left some types open. A hint is shown
          // only when an output type is still void and the caller is not a kernel exec block or
          // grid function.
          if (!calcVal) {
            // some types couldn't be determined
            QTypeInfo[] outtypes = reconstructed.outArgTypes;
            if (outtypes.Any(t => t.typeSpec == QValue.Types.QVT_VOID) &&
              (LocalContext.fd.flags & (FunctionFlags.KernelExecBlock | FunctionFlags.KernelExecGrid)) == 0) {
              StringBuilder sb = new StringBuilder();
              sb.AppendFormat("Function `{0}`: Could not determine the type of at least one of the output arguments. ", ufd.name);
              sb.AppendFormat("The inferred type is `{0}`. ", reconstructed.ToString());
              sb.AppendFormat("The instantiation constraint is `{0}`. ", instConstraint.ToString());
              sb.AppendFormat("(see {0}.q line {1})", program.module_name, functionCallLocation);
              ShowPerformanceHint(functionCallLocation, functionCallSymbol, PerformanceHints.ReturnValueTypeUnknown, sb.ToString());
            }
          }
          // This relies on the reconstructed type having as many output types as the descriptor
          // has output arguments.
          if (ufd.outArgs.Length == 1) stack.PushValue(ValueFromTypeInfo(reconstructed.outArgTypes[0]));
          else {
            var core_values = new QValue[ufd.outArgs.Length];
            for (int i = 0; i < core_values.Length; i++) core_values[i] = ValueFromTypeInfo(reconstructed.outArgTypes[i]);
            stack.PushValue(new QMultiVarRef(core_values));
          }
          return;
        }
      }

      // Reached when there were no constraints or reconstruction failed; declared types are pushed
      // with their access modifier removed.
      if (ufd.outArgs.Length == 1) stack.PushValue(ValueFromTypeInfo(ufd.outArgs[0].type.RemoveAccessModifier()));
      else {
        var core_values = new QValue[ufd.outArgs.Length];
        for (int i = 0; i < core_values.Length; i++) core_values[i] = ValueFromTypeInfo(ufd.outArgs[i].type.RemoveAccessModifier());
        stack.PushValue(new QMultiVarRef(core_values));
      }
    }
    #endregion
    #region Argument checking
    /// <summary>
    /// Validates a call against a descriptor and reports each problem through RaiseError instead of
    /// returning a result.
    /// </summary>
    private void CheckFunctionArguments(FunctionDescriptor ufd, QValue[] args, Symbol functionCallSymbol) {
      // Only in-arguments without a default value count as required.
      int requiredArgCount = ufd.inArgs.Count(arg => arg.defaultValue == null);
      int fullArgCount = ufd.inArgs.Length;
      bool variadicFunc = ufd.flags.HasFlag(FunctionFlags.VariadicArguments);
      // For variadic functions matchUntil ignores the actual count, so the loop below is also
      // bounded by args.Length.
      int matchUntil = variadicFunc
        ? fullArgCount - 1
        : Math.Min(args.Length, fullArgCount);

      if (args.Length > fullArgCount && !variadicFunc) {
        LocalContext.RaiseError(functionCallSymbol, "Too many input arguments for function `{2}`: got {0}, expected {1}!", args.Length, ufd.inArgs.Length, ufd.name);
      }
      if (args.Length < requiredArgCount) {
        // A variadic call may supply one argument fewer than the required count, since the
        // variadic parameter itself counts as required when it has no default. For f(a, b,
        // rest...) two arguments pass and one fails.
        if (!variadicFunc) LocalContext.RaiseError(functionCallSymbol, "Not enough input arguments for function `{2}`: got {0}, expected {1}!", args.Length, ufd.inArgs.Length, ufd.name);
        else if (args.Length < requiredArgCount - 1) LocalContext.RaiseError(functionCallSymbol, "Not enough input arguments for variadic function `{2}`: got {0}, expected at least {1}!", args.Length, ufd.inArgs.Count(a => a.defaultValue == null) - 1, ufd.name);
      }
      for (int i = 0; i < matchUntil && i < args.Length; i++) {
        var ti = ufd.inArgs[i];
        var ftype = TypeInfoFromValue(args[i]);
        if (ftype.typeSpec != QValue.Types.QVT_VOID && ftype.typeSpec != QValue.Types.QVT_NAMED_PARAM && !CheckType(ftype, ti.type, true)) {
          // A type mismatch is tolerated when the parameter type is dynamic and the function is a
          // lambda.
          if (!ti.type.IsDynamic || !ufd.flags.HasFlag(FunctionFlags.Lambda)) {
            LocalContext.RaiseError(
                functionCallSymbol, "Function `{3}`: argument {4} (`{0}`) has type `{1}`, while expecting `{2}`!",
                ti.name, ftype.ToString(), ti.type.ToString(), ufd.name, i + 1
              );
          }
        }
        // A const argument of a by-reference type may not be bound to a non-const parameter.
        if (ftype.typeSpec != QValue.Types.QVT_VOID && ftype.typeSpec != QValue.Types.QVT_NAMED_PARAM && IsPassedByRef(ftype.typeSpec) && ftype.access_modifier.HasFlag(AccessModifiers.@const) && !ti.type.access_modifier.HasFlag(AccessModifiers.@const)) {
          LocalContext.RaiseError(
              functionCallSymbol, "Function `{3}`: argument {4} (`{0}`) is declared constant `{1}`, while expecting a non-constant value `{2}`!",
              ti.name, ftype.ToString(), ti.type.ToString(), ufd.name, i + 1
            );
        }
      }
      if (variadicFunc) {
        var varg = ufd.inArgs.Last();
        // Each trailing argument is checked against the element type of the variadic parameter.
        // Void on either side skips the check.
        var vargTypeInfo = varg.type.GetElementType();
        for (int i = matchUntil; i < args.Length; i++) {
          var argTypeInfo = TypeInfoFromValue(args[i]);
          if (vargTypeInfo.typeSpec != QValue.Types.QVT_VOID && argTypeInfo.typeSpec != QValue.Types.QVT_VOID && !CheckType(argTypeInfo, vargTypeInfo, false))
            LocalContext.RaiseError(functionCallSymbol,
              "Function `{3}`: variadic argument `{0}` has type `{1}`, while expecting `{2}`!",
              i + 1, argTypeInfo.ToString(), vargTypeInfo.ToString(), ufd.name
            );
        }
      }
    }
    /// <summary>
    /// Mirrors the descriptor-based check but returns false at the first problem, and also accepts
    /// mismatches when either type is dynamic.
    /// </summary>
    private bool CheckFunctionArguments(FunctionTypeInfo fti, QValue[] args) {
      int fullArgCount = fti.inArgTypes.Length;
      bool variadicFunc = fti.functionFlags.HasFlag(FunctionTypeFlags.VariadicArguments);
      int matchUntil = variadicFunc
        ? fullArgCount - 1
        : Math.Min(args.Length, fullArgCount);

      if (args.Length > fullArgCount && !variadicFunc) return false;
      if (args.Length < 0) {
        if (!variadicFunc || args.Length < -1) return false;
      }
      for (int i = 0; i < matchUntil && i < args.Length; i++) {
        var ti = fti.inArgTypes[i];
        var ftype = TypeInfoFromValue(args[i]);
        if (ftype.typeSpec != QValue.Types.QVT_VOID && ftype.typeSpec != QValue.Types.QVT_NAMED_PARAM && !CheckType(ftype, ti, false) && !ftype.IsDynamic && !ti.IsDynamic) return false;
        if (ftype.typeSpec != QValue.Types.QVT_VOID && ftype.typeSpec != QValue.Types.QVT_NAMED_PARAM && IsPassedByRef(ftype.typeSpec) && ftype.access_modifier.HasFlag(AccessModifiers.@const) && !ti.access_modifier.HasFlag(AccessModifiers.@const)) return false;
      }
      if (variadicFunc) {
        var varg = fti.inArgTypes.Last();
        var vargTypeInfo = varg.GetElementType();
        for (int i = matchUntil; i < args.Length; i++) {
          var argTypeInfo = TypeInfoFromValue(args[i]);
          if (vargTypeInfo.typeSpec != QValue.Types.QVT_VOID && argTypeInfo.typeSpec != QValue.Types.QVT_VOID && !CheckType(argTypeInfo, vargTypeInfo, false)) return false;
        }
      }
      return true;
    }
    #endregion
  }
}
