/*
 * Describes a function signature: input and output argument types, a function kind, function flags
 * and generic type parameters. Equals compares all of these position by position.
 * SpecificationMatches checks arity, kind and each argument, and treats void arguments as matching
 * anything. Instantiate binds the type parameters to explicit arguments by position, while
 * SpecializeType applies an outside resolver and keeps the parameters it cannot bind. Both
 * specialize each argument type through the argument's own SpecializeType.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Quasar.Computations;
using Debug = System.Diagnostics.Debug;
using CoreUtils = Quasar.Computations.CoreUtils;

namespace Quasar.TypeSystem
{
    /// <summary>
    /// Represents a normal function type.
    /// </summary>
    [Serializable]
    public class FunctionTypeInfo : QTypeInfo
    {
        public QTypeInfo[] outArgTypes;
        public QTypeInfo[] inArgTypes;
        public FunctionTypes functionType;
        public FunctionTypeFlags functionFlags;

        public FunctionTypeInfo()
            : base(QValue.Types.QVT_LAMBDAEXPRESSION)
        {
        }

        /// <summary>
        /// Only array lengths, kind and flags enter the hash, so types that are equal under Equals
        /// always hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode() ^ outArgTypes.Length ^ inArgTypes.Length 
                ^ functionType.GetHashCode()
                ^ functionFlags.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (!base.Equals(obj))
                return false;

            if (!(obj is FunctionTypeInfo))
                return false;

            var info = (FunctionTypeInfo)obj;

            if (functionType != info.functionType
                || functionFlags != info.functionFlags)
            {
                return false;
            }

            if (outArgTypes.Length != info.outArgTypes.Length
                || inArgTypes.Length != info.inArgTypes.Length
                || typeParameters.Length != info.typeParameters.Length)
            {
                return false;
            }

            for (int i = 0; i < outArgTypes.Length; i++)
            {
                if (!outArgTypes[i].Equals(info.outArgTypes[i]))
                    return false;
            }

            for (int i = 0; i < inArgTypes.Length; i++)
            {
                if (!inArgTypes[i].Equals(info.inArgTypes[i]))
                    return false;
            }

            for (int i = 0; i < typeParameters.Length; i++)
            {
                if (!typeParameters[i].Equals(info.typeParameters[i]))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Argument types are copied one by one, while typeParameters keeps the same array object;
        /// typeSpec comes from the constructor.
        /// </summary>
        public override QTypeInfo Copy()
        {
            return new FunctionTypeInfo
                        {
                            functionType = functionType,
                            typeLength = typeLength,
                            fixedMatrixSize = fixedMatrixSize,
                            access_modifier = access_modifier,
                            max_dims = max_dims,
                            constantValue = constantValue,
                            flags = flags,
                            functionFlags = functionFlags,
                            inArgTypes = CoreUtils.Map(inArgTypes, (CoreUtils.MappingFunction<QTypeInfo, QTypeInfo>)(t => t.Copy())),
                            outArgTypes = CoreUtils.Map(outArgTypes, (CoreUtils.MappingFunction<QTypeInfo, QTypeInfo>)(t => t.Copy())),
                            typeParameters = typeParameters,
                       };
        }

        public override TypeComparisonResult SpecificationMatches(QTypeInfo _b)
        {
            // Only Comply or ConstantMismatch from the base goes on to the function checks. If
            // those pass, the result is Comply even when the base reported ConstantMismatch.
            var result = base.SpecificationMatches(_b);
            if (result != TypeComparisonResult.Comply && result != TypeComparisonResult.ConstantMismatch)
                return result;

            var b = _b as FunctionTypeInfo;
            // When b is not a FunctionTypeInfo, no function checks are made and the base outcome
            // (Comply or ConstantMismatch) yields Comply.
            if (b != null)
            {
                if (inArgTypes.Length != b.inArgTypes.Length || outArgTypes.Length != b.outArgTypes.Length)
                    return TypeComparisonResult.FunctionDefMismatch;

                // Every bit set in this function's kind must also be set in b's kind.
                if ((functionType & b.functionType) != functionType)
                    return TypeComparisonResult.FunctionDefMismatch;

                for (int j = 0; j < inArgTypes.Length; j++)
                {
                    // An input matches if either side is void; otherwise the argument must comply
                    // fully.
                    if (inArgTypes[j].typeSpec != QValue.Types.QVT_VOID && b.inArgTypes[j].typeSpec != QValue.Types.QVT_VOID && inArgTypes[j].SpecificationMatches(b.inArgTypes[j]) != TypeComparisonResult.Comply)
                        return TypeComparisonResult.FunctionDefMismatch;
                }

                for (int j = 0; j < outArgTypes.Length; j++)
                {
                    // For outputs only a void on b's side skips the check.
                    if (b.outArgTypes[j].typeSpec != QValue.Types.QVT_VOID && outArgTypes[j].SpecificationMatches(b.outArgTypes[j]) != TypeComparisonResult.Comply)
                        return TypeComparisonResult.FunctionDefMismatch;
                }
            }

            return TypeComparisonResult.Comply;
        }

        /// <summary>
        /// Example: inputs A and B with output C print as "[(A,B)-&gt;C]"; a device function gets
        /// "__device__ " after the bracket.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('[');

            if (functionType == FunctionTypes.DeviceFunction)
                sb.Append("__device__ ");
            else if (functionType == FunctionTypes.KernelFunction)
                sb.Append("__kernel__ ");

            ArgsToString(sb, inArgTypes);
            sb.Append("->");
            ArgsToString(sb, outArgTypes);
            sb.Append("]");

            return sb.ToString();
        }

        void ArgsToString(StringBuilder sb, QTypeInfo[] argTypes)
        {
            // Variadic marking applies only when the array passed is this object's own inArgTypes,
            // checked by reference.
            bool variadic = functionFlags.HasFlag(FunctionTypeFlags.VariadicArguments) && argTypes == inArgTypes;

            // A single non-variadic argument is printed bare; zero arguments print as "()". A
            // variadic list with one input A prints as "(...A)".
            if (argTypes.Length != 1 || variadic)
                sb.Append('(');

            for (int i = 0; i < argTypes.Length; i++)
            {
                if (i > 0) 
                    sb.Append(',');
                if (variadic && i == argTypes.Length - 1)
                    sb.Append("...");
                sb.Append(argTypes[i] != null ? argTypes[i].ToString() : "??");
            }

            if (argTypes.Length != 1 || variadic)
                sb.Append(')');
        }

        public override bool IsDynamic
        {
            get 
            {
                return base.IsDynamic
                    || inArgTypes.Any(arg => arg.IsDynamic)
                    || outArgTypes.Any(arg => arg.IsDynamic);
            }
        }

        public override void Validate()
        {
            foreach (var arg in inArgTypes)
            {
            }

            foreach (var arg in outArgTypes)
            {
            }
        }

        public override QTypeInfo Instantiate(Action<QTypeInfo> registerType, TypeCache typeCache, params QTypeInfo[] args)
        {
            // Binds typeParameters[i] to args[i]. args needs at least as many entries as there are
            // type parameters, and each type parameter must be a TypeParameter for the cast.
            Dictionary<TypeParameter, QTypeInfo> dict = new Dictionary<TypeParameter, QTypeInfo>();

            for (int i = 0; i < typeParameters.Length; i++)
            {
                dict[(TypeParameter)typeParameters[i]] = args[i];
            }

            // Parameters missing from the map report false, leaving their uses for SpecializeType
            // to handle.
            QTypeInfo.ParametericTypeResolver typeResolver = new ParametericTypeResolver((TypeParameter typeParam, out QTypeInfo typeInfo) => dict.TryGetValue(typeParam, out typeInfo));
            Converter<QTypeInfo, QTypeInfo> converter = type => type.SpecializeType(typeResolver, typeCache);

            // The instance has no type parameters left; typeSpec comes from the constructor.
            FunctionTypeInfo result = new FunctionTypeInfo
            {
                inArgTypes = Array.ConvertAll(inArgTypes, converter),
                outArgTypes = Array.ConvertAll(outArgTypes, converter),
                functionType = functionType,
                typeParameters = new QTypeInfo[0],
                functionFlags = functionFlags,
            };

            // The callback may be null; TypeCache passes one that stores the result in its generic
            // cache.
            registerType?.Invoke(result);

            return result;
        }

        public override QTypeInfo SpecializeType(QTypeInfo.ParametericTypeResolver typeResolver, TypeCache typeCache)
        {
            FunctionTypeInfo instantiatedType = (FunctionTypeInfo)Copy();

            instantiatedType.inArgTypes = inArgTypes.Select(o => o.SpecializeType(typeResolver, typeCache)).ToArray();
            instantiatedType.outArgTypes = outArgTypes.Select(o => o.SpecializeType(typeResolver, typeCache)).ToArray();
            // Keeps only the parameters the resolver cannot bind, so a partly resolved function
            // stays generic in the rest.
            instantiatedType.typeParameters = typeParameters.Where(o => !typeResolver((TypeParameter)o, out QTypeInfo foo)).ToArray();

            return instantiatedType.Normalize();
        }

        public override QTypeInfo GetWidenedType(WideningModes wideningMode)
        {
            FunctionTypeInfo result = (FunctionTypeInfo)Copy();
            // Widening drops all type parameters before widening each argument.
            result.typeParameters = new QTypeInfo[0];
            result.inArgTypes = CoreUtils.Map(result.inArgTypes, (CoreUtils.MappingFunction<QTypeInfo, QTypeInfo>)(t => t.GetWidenedType(wideningMode)));
            result.outArgTypes = CoreUtils.Map(result.outArgTypes, (CoreUtils.MappingFunction<QTypeInfo, QTypeInfo>)(t => t.GetWidenedType(wideningMode)));
            return result.Normalize();
        }
    }
}
