/*
 * Holds a type's name, its mutability, alias, enum and dynamic flags, generic parameters and
 * parent class name, and can make a shallow copy of itself.
 */
using System;

namespace Quasar.Computations
{
	[System.Diagnostics.DebuggerDisplay("{name} isMutable:{isMutable} isAlias:{isAlias} aliasName:{aliasName} parentClass:{parentClassName}")]
	public class TypeDescriptor : ICloneable
	{
		public readonly string name;
		public bool isMutable;
		public bool isAlias;
		public bool isEnum;
		public bool isDynamic;
		public Quasar.TypeSystem.TypeParameter[] genericTypeParams;
		public string aliasName;
		public string parentClassName;

		public TypeDescriptor (string typeName)
			{ name = typeName; }
		
		/// <summary>
		/// MemberwiseClone copies fields shallowly, so a clone shares the same genericTypeParams
		/// array with the original.
		/// </summary>
		public object Clone()
			{ return this.MemberwiseClone(); }
	}
}
