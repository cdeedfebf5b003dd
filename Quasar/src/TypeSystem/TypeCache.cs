/*
 * Caches type information by name and caches instances of generic types. Named entries are linked
 * to the types they are built from, so replacing or uncaching a name also drops every cached name
 * built on it. Generic instances are keyed by the generic type plus its arguments. A second map
 * keeps a single canonical object for each equal instance. On a miss, GetInstantiatedType
 * instantiates the type, specializes the fields of its typed-object definition, and can finalize
 * it through the computation engine.
 */
using System;
using System.Collections.Generic;

namespace Quasar.TypeSystem
{
    /// <summary>
    /// Represents a cache of types.
    /// </summary>
    public class TypeCache
    {
        /// <summary>
        /// Type string to cached type.
        /// </summary>
        private readonly Dictionary<string, QTypeInfo> cache = new Dictionary<string, QTypeInfo>();
        private readonly Dictionary<GenericTypeInstantiation, QTypeInfo> genericTypeCache = new Dictionary<GenericTypeInstantiation, QTypeInfo>();
        /// <summary>
        /// Instance type to the canonical equal instance, so callers can swap an equal copy for the
        /// cached object.
        /// </summary>
        private readonly Dictionary<QTypeInfo, QTypeInfo> genericTypeLookup = new Dictionary<QTypeInfo, QTypeInfo>();
        /// <summary>
        /// Component type to the names of cached types that contain it. It is keyed by type
        /// equality, so equal component types share one list.
        /// </summary>
        private readonly Dictionary<QTypeInfo, List<string>> dependentTypes = new Dictionary<QTypeInfo, List<string>>();

        public TypeCache()
        {
        }

        public bool TryGetValue(string name, out QTypeInfo info)
        {
            return cache.TryGetValue(name, out info);
        }

        public QTypeInfo this[string name]
        {
            get { return cache[name]; }
        }

        /// <summary>
        /// Register the type such that it will be invalidated when the base type is changed.
        /// </summary>
        private void AddDependentType(QTypeInfo baseType, string dependentType)
        {
            List<string> dependencies;
            if (!dependentTypes.TryGetValue(baseType, out dependencies))
            {
                dependencies = new List<string>();
                dependentTypes.Add(baseType, dependencies);
            }

            dependencies.Add(dependentType);
        }

        /// <summary>
        /// Adds the specified type in the cache.
        /// </summary>
        /// <param name="typeString"></param>
        /// <param name="typeInfo"></param>
        public void Cache(string typeString, QTypeInfo typeInfo)
        {
            // if the flag NoCaching is set, we don't cache typeInfo because it was especially pre-cached or generated
            if (typeInfo.flags.HasFlag(QTypeInfo.Flags.NoCaching) || typeInfo.constantValue != null)
                return;

            // Replacing an entry drops the names that were built on the old one. Example: after
            // caching "A" as TA and then "B" containing TA, caching "A" again removes "B".
            if (cache.TryGetValue(typeString, out QTypeInfo existingEntry) && dependentTypes.TryGetValue(existingEntry, out List<string> existingDependencies))
            {
                foreach (var dep in existingDependencies)
                    cache.Remove(dep);
                existingDependencies.Clear();
            }

            cache[typeString] = typeInfo;

            // Links every type TraverseType reports, except typeInfo itself, to this name for
            // later invalidation.
            QTypeInfo.TraverseType(typeInfo, (QTypeInfo t) =>
                {
                    if (!ReferenceEquals(t, typeInfo))
                        AddDependentType(t, typeString);
                });

            if (typeInfo.typeSpec == Quasar.Computations.QValue.Types.QVT_TYPEDOBJECT && !typeInfo.IsPointer)
            {
                // Example: caching a non-pointer typed object "Foo" removes any cached "^Foo"
                // entry.
                var pointerKey = "^" + typeString;
                if (cache.ContainsKey(pointerKey))
                    cache.Remove(pointerKey);
            }
        }

        /// <summary>
        /// Does nothing for an unknown name. Only the names recorded directly against the removed
        /// type go; names built on those are kept.
        /// </summary>
        public void Uncache(string typeName)
        {
            if (cache.TryGetValue(typeName, out QTypeInfo existingType))
            {
                cache.Remove(typeName);

                if (dependentTypes.TryGetValue(existingType, out List<string> existingDependencies))
                {
                    foreach (var dep in existingDependencies)
                        cache.Remove(dep);
                    existingDependencies.Clear();
                }
            }
        }

        /// <summary>
        /// A cache hit returns the stored instance without the field specialization or finalization
        /// below. An entry is stored only if Instantiate calls the callback with a type lacking
        /// NoCaching; otherwise each call instantiates again.
        /// </summary>
        public QTypeInfo GetInstantiatedType(QTypeInfo genericType, bool finalize, params QTypeInfo[] typeParameters)
        {
            GenericTypeInstantiation key = new GenericTypeInstantiation(genericType, typeParameters);
            if (!genericTypeCache.TryGetValue(key, out QTypeInfo result))
            {
                result = genericType.Instantiate(t =>
                {
                    if (!t.flags.HasFlag(QTypeInfo.Flags.NoCaching))
                    {
                        genericTypeCache[key] = t;
                        genericTypeLookup[t] = t;
                    }
                }, this, key.typeParameters);
                if (result.typedObjectDef != null)
                {
                    // the instantiated fields must store their specialized types
                    result.typedObjectDef = result.typedObjectDef.Copy();
                    // Binds by position in the generic definition's own parameter list to the
                    // arguments passed in.
                    QTypeInfo.ParametericTypeResolver typeResolver = (TypeParameter typeParam, out QTypeInfo typeInfo) => {
                        int index = Array.IndexOf(genericType.typedObjectDef.genericTypeParams, typeParam);
                        if (index >= 0)
                        {
                            typeInfo = typeParameters[index];
                            return true;
                        }
                        else
                        {
                            typeInfo = QTypeInfo.Unspecified;
                            return false;
                        }
                    };

                    foreach (var tfi in result.typedObjectDef.fields.Values)
                    {
                        if (tfi.type.typedObjectDef != null && tfi.type.typedObjectDef.Equals(genericType.typedObjectDef))
                        {
                            // recursive type instantiation found
                            tfi.type = (tfi.type.IsPointer && !result.IsPointer) ? result.GetPointerReferenceType() : result;
                        }
                        else if (tfi.type.IsDynamic)
                        {
                            tfi.type = tfi.type.SpecializeType(typeResolver, this);
                        }
                        // Every field's adapter is reset once its type may have changed.
                        tfi.adapter = null;
                    }
                }

                // Finalization needs a computation engine, finalize set to true and a typed-object
                // definition.
                if (Computations.CoreLibrary.ComputationEngine != null && finalize)
                {
                    if (result.typedObjectDef != null)
                        Computations.CoreLibrary.ComputationEngine.FinalizeType(result, null);
                }
            }

            return result;
        }

        /// <summary>
        /// On a miss, type is left unchanged and false is returned.
        /// </summary>
        public bool Lookup(ref QTypeInfo type)
        {
            if (genericTypeLookup.TryGetValue(type, out QTypeInfo found))
            {
                type = found;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Empties all four maps.
        /// </summary>
        public void Clear()
        {
            cache.Clear();
            dependentTypes.Clear();
            genericTypeCache.Clear();
            genericTypeLookup.Clear();
        }
    }

    /// <summary>
    /// Represents an instance of a generic type with provided generic type parameters.
    /// This is used to cache such generic type instances.
    /// </summary>
    public class GenericTypeInstantiation
    {
        public readonly QTypeInfo genericType;
        public readonly QTypeInfo[] typeParameters;

        /// <summary>
        /// The parameters array is kept as given, not copied, so it must not change while the key
        /// is in use.
        /// </summary>
        public GenericTypeInstantiation(QTypeInfo type, params QTypeInfo[] parameters)
        {
            this.genericType = type;
            this.typeParameters = parameters;
        }

        /// <summary>
        /// XOR ignores order, so arguments (A,B) and (B,A) hash alike; Equals still tells them
        /// apart by position.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = genericType.GetHashCode();

            for (int i = 0; i < typeParameters.Length; i++)
                hashCode ^= typeParameters[i].GetHashCode();

            return hashCode;
        } 

        public override bool Equals(object obj)
        {
            // obj must be a GenericTypeInstantiation; any other type throws InvalidCastException.
            GenericTypeInstantiation other = (GenericTypeInstantiation)obj;
            if (!other.genericType.Equals(genericType) 
                || other.typeParameters.Length != typeParameters.Length)
            {
                return false;
            }

            for(int i = 0; i < typeParameters.Length; i++)
            {
                if (!other.typeParameters[i].Equals(typeParameters[i]))
                    return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Represents an instance of a generic function with provided generic type parameters.
    /// This is used to cache calls to generic functions.
    /// </summary>
    public class GenericFunctionInstantiation
    {
        public readonly Computations.QLambdaExpression function;
        public readonly QTypeInfo[] typeParameters;

        public GenericFunctionInstantiation(Computations.QLambdaExpression function, params QTypeInfo[] parameters)
        {
            this.function = function;
            this.typeParameters = parameters;
        }

        public override int GetHashCode()
        {
            int hashCode = function.GetHashCode();

            for (int i = 0; i < typeParameters.Length; i++)
                hashCode ^= typeParameters[i].GetHashCode();

            return hashCode;
        }

        public override bool Equals(object obj)
        {
            GenericFunctionInstantiation other = (GenericFunctionInstantiation)obj;
            // Functions are matched by reference identity, while type arguments are compared by
            // Equals in order.
            if (!object.ReferenceEquals(other.function, function)
                || other.typeParameters.Length != typeParameters.Length)
            {
                return false;
            }

            for (int i = 0; i < typeParameters.Length; i++)
            {
                if (!other.typeParameters[i].Equals(typeParameters[i]))
                    return false;
            }

            return true;
        }
    }
}
