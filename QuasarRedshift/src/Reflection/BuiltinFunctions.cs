/*
 * Builds the code-structure node for the runtime library import, holding predefined scalar
 * constants and one entry per builtin function. The constructor adds the constants, then, while
 * holding the reduction engine's lock, has the engine call EnumFunctions for each registered
 * function, passing itself back as userData. EnumFunctions looks up each descriptor and forwards
 * builtin functions to OnBuiltinFunction, which copies description and category text from
 * attributes found on the CPU implementation.
 */
using System;
using System.Linq;
using Quasar.Compiler;
using Quasar.Computations;
using Quasar.Computations.CPU;
using Quasar.TypeSystem;
using System.ComponentModel;
using System.Reflection;

namespace Quasar.Redshift.Reflection
{
  public class BuiltinFunctions : ModuleImport
  {
    public BuiltinFunctions(ICodeStructure parent, IRuntimeReductionEngine rre)
      : base(parent, "Quasar.Runtime.dll", true)
    {
      this.IsFirstAppearance = true;
        
      // Constants are declared as scalars with no source location.
      this.Add(new Variable(null, null, "pi", QTypeInfo.Scalar, 0));
      this.Add(new Variable(null, null, "eps", QTypeInfo.Scalar, 0));
      this.Add(new Variable(null, null, "nan", QTypeInfo.Scalar, 0));
      this.Add(new Variable(null, null, "posinfty", QTypeInfo.Scalar, 0));
      this.Add(new Variable(null, null, "neginfty", QTypeInfo.Scalar, 0));
      this.Add(new Variable(null, null, "true", QTypeInfo.Scalar, 0));
      this.Add(new Variable(null, null, "false", QTypeInfo.Scalar, 0));

      // Without an engine only the constants are listed.
      if (rre != null)
      {
        lock (rre)
        {
          rre.EnumFunctions(new EnumFunctionsDelegate(EnumFunctions), rre);
        }
      }
    }

    public void Add(ICodeStructure arg)
    {
      this.children.Add(arg);
    }

    public bool EnumFunctions(string functionName, QTypeInfo[] inArgTypes, QTypeInfo[] outArgTypes, FunctionFlags flags, QValue funcVal, int token, object userData)
    {
      IRuntimeReductionEngine rre = (IRuntimeReductionEngine)userData;

      var functionKey = new QFunctionKey(functionName, inArgTypes.Length);
      // The first lambda registered under this name and arity supplies the descriptor.
      QLambdaExpression lambda = rre.LookupFunction(functionKey).First();
      FunctionDescriptor descriptor = lambda.functionDescriptor;
      // Example: a two-argument operator overload is skipped, while an arity-0 one continues to
      // the builtin check.
      if(functionKey.args > 0 && 0 != (descriptor.flags & FunctionFlags.OperatorOverload))
      {
        // if it's a builtin operator we just have a scalar/scalar or scalar/matrix version 
        // of the procedure. Typed versions of this function will only be listed if the arity
        // is 0.
        return true;
      }

      // Functions without the BuiltinFunction flag are not listed.
      if ((descriptor.flags & FunctionFlags.BuiltinFunction) > 0)
        OnBuiltinFunction(functionKey, descriptor);

      // Returns true for every function, including skipped ones.
      return true;
    }

    private void OnBuiltinFunction(QFunctionKey functionKey, FunctionDescriptor functionDescriptor)
    {
      var function = new FunctionStructure(this, null, functionDescriptor, Compiler.Range.Empty, null);

      CpuEngine cpu = CpuMgr.Engine;
      // Without a CPU engine the function is left out entirely, although its structure was already
      // created.
      if (cpu == null)
        return;

      BuiltinFunctionDescriptor builtinDescriptor = cpu.LookupBuiltinFunction(functionKey.name, functionKey.args);
      // A failed lookup still adds the function, just without description or category.
      if (builtinDescriptor != null)
      {
        var desc = GetAttribute<DescriptionAttribute>(builtinDescriptor);
        if (desc != null)
          function.UserComment = desc.Description;

        var category = GetAttribute<CategoryAttribute>(builtinDescriptor);
        if (category != null)
          function.DocumentationCategory = category.Category;
      }

      function.Descriptor.ip = -1;
      this.Add(function);
    }

    /// <summary>
    /// Looks on the functor's method, then realOp, then complexOp, returning the first attribute of
    /// type T found; complexOp is only checked when realOp is present, inherited attributes are
    /// ignored, and null means none carries T.
    /// </summary>
    private T GetAttribute<T>(BuiltinFunctionDescriptor qfDescriptor) where T : Attribute
    {
      T result = (T)Attribute.GetCustomAttribute(qfDescriptor.functor.Method, typeof(T), false);
      if (result != null)
        return result;

      if (qfDescriptor.realOp != null)
      {
        result = (T)Attribute.GetCustomAttribute(qfDescriptor.realOp, typeof(T), false);
        if (result != null)
          return result;
      
        if (qfDescriptor.complexOp != null)
        {
          result = (T)Attribute.GetCustomAttribute(qfDescriptor.complexOp, typeof(T), false);
          if (result != null)
            return result;
        }
      }
            
      return null;
    }
  }
}
