/*
 * Carries out the CUDA engine's stack operations for array indexing, multi-assignment and module
 * loading. Indexed reads and writes pop their indices through ExtractIndices. If the operand is a
 * void placeholder, they pop the real array from beneath. They then pick an element, slice, string
 * or runtime-extension handler by the operand's type and push the result. Multi-assignment unpacks
 * a matrix or multi-variable reference into separate stack entries. Loading picks a PTX file by
 * pointer width and scalar precision, or loads from an assembly, and hands the module to the CPU
 * engine as well; unloading clears the function tables before releasing the CUDA module.
 */
using System;
using System.Linq;
using Quasar.Interpreter;
using Quasar.TypeSystem;
using GASS.CUDA;
using GASS.CUDA.Types;
using Quasar.Runtime;
using System.Collections.Generic;
using System.Reflection;
using Quasar.Computations.Math;
using System.Linq.Expressions;

namespace Quasar.Computations.CUDA
{
    public sealed partial class CuEngine : IComputationEngine, IBasicLoadBalancer, IDisposable
    {
        /// <summary>
        /// Returns true when an out-of-range index should give a substitute result instead of an
        /// error, and false when every index is within its dimension. With Default mode and more
        /// than one index, an out-of-range index throws instead, naming its one-based position.
        /// </summary>
        private static bool ProcessIndices(int[] ind, int[] dims, BoundaryAccessMode boundsMode)
        {
            int i = 0;
            int dimOffset = 0;
            // LINEAR INDEXING
            if (ind.Length == 1)
            {
                // A single index is checked against the first dimension larger than 1, so a 1x5
                // row vector checks index 3 against dims[1]=5 and passes. If dims[0] is 1, dims
                // needs at least two entries.
                dimOffset = dims[0] > 1 ? 0 : (dims[1] > 1 ? 1 : 2);
            }
            while (i < ind.Length)
            {
                // Positions past the end of dims count as size 1. With dims {4,4}, the index
                // {2,3,0} is accepted and {2,3,1} is out of range.
                int _dim = dimOffset < dims.Length ? dims[dimOffset] : 1;
                if (ind[i] < 0 || ind[i] >= _dim)
                {
                    switch (boundsMode)
                    {
                        case BoundaryAccessMode.Zero:
                            return true;
                        case BoundaryAccessMode.Default:
                            // A single linear index out of range returns true even in Default
                            // mode, so only multi-index access raises an error.
                            if (ind.Length > 1)
                                throw new IndexOutOfRangeException(String.Format(
                                    "Index {0} (with value {2}) out of range (0..{1})!", i + 1, _dim - 1, ind[i]));
                            else
                                return true;
                    }
                }

                i++;
                dimOffset++;
            }
            return false;
        }

        public void ArrayGetAt(QValue x, int num_indices, BoundaryAccessMode boundsMode)
        {
            QValue[] indices;
            int[] ppi;
            bool isFullPrecise;
            bool mAryAccess;
            bool releaseInput = false;
            // Indices are taken from the stack before the operand, so they lie above the array on
            // the stack.
            ExtractIndices(num_indices, out indices, out ppi, out isFullPrecise, out mAryAccess);

            // A void operand means the array itself is on the stack under the indices. Popping it
            // makes this method its owner, which is why it is disposed at the end.
            while (x.type == QValue.Types.QVT_VOID)
            {
                x = stack.Pop();
                releaseInput = true;
            }

            QValue res;
            switch (x.type)
            {
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_COMPLEXMATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                    {
                        // special case for linear indexing by matrix variable as first index
                        int xDims = (int)CoreLibrary.ndims(x);
                        // When the first index is a matrix with no more entries than x has
                        // dimensions, its entries form one position. For a 3x4 x, the index [2,3]
                        // picks one element rather than a slice. The converted matrix is disposed
                        // once it has been used.
                        if (mAryAccess && xDims > 1 &&
                            ((Matrix)indices[0].value).numel <= xDims)
                        {
                            res = ArrayGetAt(x,
                                (int[])GenericTypes.Cast(((Matrix)indices[0].value).raw, typeof(int)), boundsMode);
                            indices[0].Dispose();
                        }
                        else if (isFullPrecise)
                        {
                            res = ArrayGetAt(x, ppi, boundsMode);
                        }
                        else
                        {
                            res = ArrayGetSliceAt(x, indices, boundsMode);
                        }
                        break;
                    }
                case QValue.Types.QVT_STRING:
                    if (isFullPrecise)
                    {
                        res = InterpreterAux.StringGetAt(this, x, boundsMode, ppi);
                    }
                    else
                    {
                        // Slice indices for strings are each evaluated through the stack before
                        // the slice is taken.
                        res = InterpreterAux.StringGetSliceAt(this, x, boundsMode, CoreUtils.Map(indices, stack.Evaluate));
                    }
                    break;
                default:
                    try
                    {
                        // Other types go to the runtime extension, which pushes its result on
                        // success; that result is popped straight away. The finally block disposes
                        // the indices even when the access is refused and throws.
                        if (!rre.ArrayGetSliceAt(x, indices, boundsMode))
                            throw new ApplicationException(String.Format(
                                "Slice access [] is not supported for objects of type `{0}`", x.TypeName));
                        res = stack.Pop();
                    }
                    finally
                    {
                        foreach (QValue index in indices)
                            index.Dispose();
                    }
                    break;
            }

            if (releaseInput) x.Dispose();
            stack.Push(res);
        }

        public void ArraySetAt(QValue x, int num_indices, BoundaryAccessMode boundsMode)
        {
            // The value to store is on top of the stack, above the indices, so it must be popped
            // before ExtractIndices runs.
            QValue v = stack.Pop();
            QValue[] indices;
            int[] ppi;
            bool isFullPrecise;
            bool mAryAccess;
            bool releaseInput = false;
            ExtractIndices(num_indices, out indices, out ppi, out isFullPrecise, out mAryAccess);

            while (x.type == QValue.Types.QVT_VOID)
            {
                x = stack.Pop();
                releaseInput = true;
            }

            switch (x.type)
            {
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_COMPLEXMATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                    {
                        // special case for linear indexing by matrix variable as first index
                        int xDims = (int)CoreLibrary.ndims(x);
                        if (mAryAccess && xDims > 1 &&
                            ((Matrix)indices[0].value).numel <= xDims)
                        {
                            ArraySetAt(x,
                                (int[])GenericTypes.Cast(((Matrix)indices[0].value).raw, typeof(int)), v, boundsMode);
                            indices[0].Dispose();
                        }
                        else if (isFullPrecise)
                        {
                            ArraySetAt(x, ppi, v, boundsMode);
                        }
                        else
                        {
                            ArraySetSliceAt(x, indices, v, boundsMode);
                        }
                        break;
                    }
                default:
                    try
                    {
                        // On success the extension pushes the updated value, which replaces v so
                        // that this is what is pushed at the end.
                        if (!rre.ArraySetSliceAt(x, indices, v, boundsMode))
                            throw new ApplicationException(String.Format(
                                "Slice assignment is not supported for objects of type `{0}`", x.TypeName));
                        v = stack.Pop();
                    }
                    finally
                    {
                        foreach (QValue index in indices)
                            index.Dispose();
                    }
                    break;
            }

            if (releaseInput) x.Dispose();
            // The stored or updated value is left on the stack as the result of the assignment
            // expression.
            stack.Push(v);
        }

        public void MVAssign(int num_args)
        {
            // A matrix must have exactly num_args elements. They are pushed in linear order
            // 0..n-1, so the last element ends up on top.
            QValue m = stack.PopValue();
            switch (m.type)
            {
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                    {
                        CuMatrix refm = (CuMatrix)m.value;
                        if (refm.numel != num_args)
                            throw new ApplicationException("Invalid number of variables for multi-assignment!");
                        // Element reads are bracketed by BeginRead and Release on the device
                        // matrix.
                        refm.BeginRead();
                        for (int i = 0; i < num_args; i++)
                            stack.Push(refm.GetAt(i));
                        refm.Release();
                        break;
                    }
                case QValue.Types.QVT_COMPLEXMATRIX:
                    {
                        CuComplexMatrix cmref = (CuComplexMatrix)m.value;
                        if (cmref.numel != num_args)
                            throw new ApplicationException("Invalid number of variables for multi-assignment!");
                        cmref.BeginRead();
                        for (int i = 0; i < num_args; i++)
                            stack.Push(cmref[i]);
                        cmref.Release();
                        break;
                    }
                case QValue.Types.QVT_MULTIVAR_REF:
                    {
                        QMultiVarRef refm = (QMultiVarRef)m.value;
                        if (refm.refs.Length != num_args)
                            throw new ApplicationException("Invalid number of variables for multi-assignment!");
                        for (int i = 0; i < num_args; i++)
                            stack.Push(refm.refs[i]);
                        break;
                    }
                // Any other value is pushed back unchanged, leaving the caller to deal with a
                // single value.
                default:
                    stack.Push(m);
                    break;
            }
        }

        public string GetModuleExt()
        {
            // The suffix reflects pointer width and scalar precision. A 64-bit engine with Double
            // scalars gives ".64D.ptx", and a 32-bit engine with single precision gives ".32.ptx".
            string res = CUDA32 ? ".32" : ".64";
            if (typeEnvironment.ScalarType == ScalarTypes.Double)
                res += "D";
            return res + ".ptx";
        }

        public bool LoadModule(Assembly assembly, string fileName, string moduleName, RegisterModuleFlags flags, string callingModulePath)
        {
            bool res = false;

            // With neither an assembly nor a file name, only the CPU engine is asked to load the
            // module.
            if (assembly == null && fileName==null)
                return cpuEngine.LoadModule(assembly, fileName, moduleName, flags, callingModulePath);
            if (assembly == null)
            {
                string fullFileName = fileName + GetModuleExt();
                if (System.IO.File.Exists(fullFileName))
                {
                    LoadModule(fullFileName, moduleName);
                    res = true;
                }
                else
                {
                    // A missing PTX file is an error only when the flags require a CUDA module;
                    // otherwise res stays false and the CPU engine's result decides.
                    if ((flags & RegisterModuleFlags.RMF_LOAD_CUDAMODULE) > 0)
                        throw new System.IO.FileNotFoundException("Could not find module " + fullFileName, fullFileName);
                }
            }
            else
            {
                res |= LoadModuleFromAssembly(assembly, moduleName, flags);
            }

            // The results are combined with OR, so the method reports success if either the CUDA
            // side or the CPU side loaded something.
            res |= cpuEngine.LoadModule(assembly, fileName, moduleName, flags, callingModulePath);
            return res;
        }

        public void UnloadModule(string moduleName)
        {
            CUmodule module;
            if (moduleLookup.TryGetValue(moduleName, out module))
            {
                // The matching entries are copied into an array first, because removing keys from
                // moduleFunctionLookup while enumerating it would throw.
                FunctionInfo[] rem = moduleFunctionLookup
                                    .Where((KeyValuePair<ModuleFunctionEntry, FunctionInfo> p) => { return p.Key.moduleName == moduleName; })
                                    .Select((KeyValuePair<ModuleFunctionEntry, FunctionInfo> p) => { return p.Value; })
                                    .ToArray();
                foreach (FunctionInfo info in rem)
                {
                    moduleFunctionLookup.Remove(new ModuleFunctionEntry(moduleName, info.functionName));
                    functionLookup.Remove(info.functionPtr);
                }

                modules.Remove(module);
                moduleLookup.Remove(moduleName);
                // A CUDAException during unload is swallowed, since the lookup tables no longer
                // refer to the module either way.
                try
                {
                    cuda.UnloadModule(module);
                }
                catch (CUDAException)
                {
                }
            }

            // The CPU engine is asked to unload the module even when the CUDA side never had it.
            if (cpuEngine != null)
                cpuEngine.UnloadModule(moduleName);
        }
    }
}
