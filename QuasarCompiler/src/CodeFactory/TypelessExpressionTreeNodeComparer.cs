/*
 * Two equality comparers for expression tree nodes: one matches trees structurally by comparing
 * symbols and recursing over children, ignoring type information, and the other matches only the
 * same object instance. The structural hash uses just the root symbol, so equal trees hash alike.
 */
using Quasar.Compiler.Expressions;
using System;
using System.Collections.Generic;

namespace Quasar.Compiler.CodeFactory
{
    /// <summary>
    /// Tree node value equality comparer that compares symbols and children
    /// without taking type information into account. For instance, x:r32 equals x.
    /// </summary>
    public struct TypelessExpressionTreeNodeEqualityComparer : IEqualityComparer<ExpressionTreeNode>
    {
        public bool Equals(ExpressionTreeNode a, ExpressionTreeNode b)
        {
            if (a == null)
                return b == null;
            if (b == null)
                return false;
            if (!ExpressionOptimizer.symbolEqualityComparer.Equals(a.symbol, b.symbol))
                return false;
            if (a.children == null && b.children == null)
                return true;
            if (a.children == null || b.children == null ||
                a.children.Length != b.children.Length)
                return false;
            // Children are compared pairwise in order, so operand order matters.
            for (int j = 0; j < a.children.Length; ++j)
                if (!this.Equals(a.children[j], b.children[j]))
                    return false;
            return true;
        }


        public int GetHashCode(ExpressionTreeNode obj)
        {
            // Only the root symbol is hashed, which stays consistent with Equals because equal
            // trees always have equal root symbols.
            return ExpressionOptimizer.symbolEqualityComparer.GetHashCode(obj.symbol);
        }
    }


    public class ReferenceExpressionTreeNodeEqualityComparer : ReferenceComparer<ExpressionTreeNode>
    {
    }


    public class ReferenceComparer<T> : IEqualityComparer<T>
        where T : class
    {
        public bool Equals(T a, T b)
        {
            return object.ReferenceEquals(a, b);
        }


        public int GetHashCode(T obj)
        {
            // Identity hash, ignoring any overridden GetHashCode, to match ReferenceEquals.
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }
}
