using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler;
using Quasar.TypeSystem;

namespace Quasar.Redshift.Reflection
{
    /// <summary>
    /// This class is used to create a <see cref="ProgramStructure"/> as well as to query
    /// information from it.
    /// </summary>
    public class ReflectionServiceManager
    {
        /// <summary>
        /// Builds a <see cref="ProgramStructure"/> from the <see cref="ICompiledProgram"/> <paramref name="program"/>. 
        /// </summary>
        public ProgramStructure GetProgramStructure(ICompiledProgram program, ProgramStructure.CreateFlags createFlags = ProgramStructure.CreateFlags.None)
        {
            if(program == null || program.instructions == null)
                return null;
            return new ProgramStructure(program, createFlags);
        }

        private static TypeResolverDelegate tds;
        public ReflectionServiceManager()
        {
        }

        /// <summary>
        /// Finds the first occurence of the <see cref="ICodeStructure"/> that matches the <paramref name="predicate"/>.
        /// </summary>
        /// <param name="structure">The <see cref="ProgramStructure"/> or <see cref="ICodeStructure"/> that should be searched.</param>
        /// <param name="searchMode">Specifies how in depth the property tree should be traversed.</param>
        /// <param name="predicate">A predicate that matches the desired structure.</param>
        /// <param name="expandPredicate">A predicate that defines the nodes for which the tree is expanded if <paramref name="searchMode"/> is not <see cref="SearchModes.NonRecursive"/>.</param>
        public ICodeStructure FindFirst(ICodeStructure structure, SearchModes searchMode, Predicate<ICodeStructure> predicate, Predicate<ICodeStructure> expandPredicate = null)
        {
            // Nodes that are not their first appearance are skipped along with their subtrees,
            // which stops shared nodes from being visited twice.
            if(structure == null || !structure.IsFirstAppearance) return null;
            // ChildrenLast tests the parent before its children (pre-order). ChildrenFirst tests
            // it after them (post-order).
            if (searchMode == SearchModes.ChildrenLast)
                if (predicate(structure))
                    return structure;
            
            foreach (ICodeStructure child in structure.Children) {
                // An expanded child is only searched through the recursive call, so the predicate
                // is never tested on it twice. A child that is not expanded is tested but not
                // entered.
                if (searchMode != SearchModes.NonRecursive && (expandPredicate == null || expandPredicate(child))) {
                    ICodeStructure found = FindFirst(structure: child, searchMode: searchMode, predicate: predicate, expandPredicate: expandPredicate);
                    if (found != null)
                        return found;
                    // A subtree with no match moves on to the next sibling and does not test the
                    // child itself here, because the recursive call already did.
                    continue;
                }
                if (predicate(child)) return child;
            }

            if (searchMode == SearchModes.ChildrenFirst)
                if (predicate(structure))
                    return structure;
            return null;
        }

        /// <summary>
        /// Finds all occurences of the <see cref="ICodeStructure"/> that matches the <paramref name="predicate"/>.
        /// </summary>
        /// <param name="structure">The <see cref="ProgramStructure"/> or <see cref="ICodeStructure"/> that should be searched.</param>
        /// <param name="searchMode">Specifies how in depth the property tree should be traversed.</param>
        /// <param name="predicate">A predicate that matches the desired structure.</param>
        /// <param name="expandPredicate">A predicate that defines the nodes for which the tree is expanded if <paramref name="searchMode"/> is not <see cref="SearchModes.NonRecursive"/>.</param>
        public IEnumerable<ICodeStructure> FindAll(ICodeStructure structure, SearchModes searchMode, Predicate<ICodeStructure> predicate, Predicate<ICodeStructure> expandPredicate = null)
        {
            // This is lazy, so the predicates run only as the caller enumerates the results.
            if(structure == null || !structure.IsFirstAppearance) yield break;
            if (searchMode == SearchModes.ChildrenLast)
                if (predicate(structure))
                    yield return structure;

            foreach (ICodeStructure child in structure.Children) {
                // The expansion rules match FindFirst, so the two methods yield results in the
                // same order. FindFirst returns the first of them.
                if (searchMode != SearchModes.NonRecursive && (expandPredicate == null || expandPredicate(child))) {
                    foreach (ICodeStructure found in FindAll(structure: child, searchMode: searchMode, predicate: predicate, expandPredicate: expandPredicate))
                        yield return found;
                    continue;
                }
                if (predicate(child)) yield return child;
            }

            if (searchMode == SearchModes.ChildrenFirst)
                if (predicate(structure))
                    yield return structure;
        }

        /// <summary>
        /// Returns an IEnumerable of all <see cref="ICodeStructure"/>s.
        /// </summary>
        /// <param name="structure">The <see cref="ProgramStructure"/> or <see cref="ICodeStructure"/> to be listed.</param>
        /// <param name="searchMode">Specifies how in depth the property tree should be traversed.</param>
        /// <param name="expandPredicate">A predicate that defines the nodes for which the tree is expanded if <paramref name="searchMode"/> is not <see cref="SearchModes.NonRecursive"/>.</param>
        public IEnumerable<ICodeStructure> ListAll(ICodeStructure structure, SearchModes searchMode, Predicate<ICodeStructure> expandPredicate = null)
        {
            // Lists every visited node in the same order FindAll would with a predicate that
            // always returns true.
            if(structure == null || !structure.IsFirstAppearance) yield break;

            if (searchMode == SearchModes.ChildrenLast)
                yield return structure;

            foreach (ICodeStructure child in structure.Children) {
                if (searchMode != SearchModes.NonRecursive && (expandPredicate == null || expandPredicate(child))) {
                    foreach (ICodeStructure found in ListAll(structure: child, searchMode: searchMode, expandPredicate: expandPredicate))
                        yield return found;
                    continue;
                }
                yield return child;
            }

            if (searchMode == SearchModes.ChildrenFirst)
                yield return structure;
        }

        /// <summary>
        /// Returns a <see cref="TypeResolverDelegate"/> for the context <paramref name="context"/>. The returned resolver doesn't resolve any type.
        /// </summary>
        public TypeResolverDelegate GetTypeResolverForContext(ICodeStructure context)
        {
            // One resolver is shared by every context and created on first use. It always reports
            // the type as not found and not local.
            if (tds == null)
                tds = delegate (string typeName, TypeResolverFlags flags, out bool isLocal)
                {
                    isLocal = false;
                    return null;
                };
            return tds;
        }

        /// <summary>
        /// Returns an <see cref="IEnumerable{T}"/> of all variables defined in the context of <paramref name="codeStructure"/>.
        /// </summary>
        public IEnumerable<KeyValuePair<string, QTypeInfo>> GetVariablesForContext(ICodeStructure codeStructure)
        {
            // Walks from the given scope outward to the root. The HashSet lets an inner variable
            // hide an outer one with the same name, so only the nearest one is yielded.
            var varNames = new HashSet<string>();
            ICodeStructure tempStructure = codeStructure;
            while (tempStructure != null) {
                foreach (Variable varNode in tempStructure.Children.OfType<Variable>()) {
                    if(varNames.Contains(varNode.Name)) continue;
                    varNames.Add(varNode.Name);
                    yield return new KeyValuePair<string, QTypeInfo>(varNode.Name, varNode.TypeInfo);
                }
                tempStructure = tempStructure.Parent;
            }
        }

        /// <summary>
        /// Returns an <see cref="IEnumerable{T}"/> of all functions and variables visible in the context of <paramref name="codeStructure"/>.
        /// </summary>
        public IEnumerable<ICodeStructure> InspectContext(ICodeStructure codeStructure)
        {
            var tempStructure = codeStructure;
            // Unlike GetVariablesForContext, duplicate names are not filtered here. Shadowed
            // functions, variables and data structures are all returned, innermost scope first.
            while (tempStructure != null) {
                foreach (ICodeStructure node in tempStructure.Children) {
                    if (node.Type == CodeStructureTypes.Function || node.Type == CodeStructureTypes.Variable || node.Type == CodeStructureTypes.DataStructure)
                        yield return node;
                }

                ProgramStructure program = tempStructure as ProgramStructure;
                if(program != null) {
                    // Imports are only checked at the program level, after its own members, so
                    // imported names come after local ones.
                    foreach (ModuleImport import in program.Imports) {
                        foreach (ICodeStructure node in import.Children) {
                            if (node.Type == CodeStructureTypes.Function || node.Type == CodeStructureTypes.Variable || node.Type == CodeStructureTypes.DataStructure)
                                yield return node;
                        }
                    }
                }

                tempStructure = tempStructure.Parent;
            }
        }
    };
}
