/*
 * Tags a modular transform class with a name, kept in name.
 */
using System;

namespace Quasar.Compiler.ModularTransforms
{
	public class ModularTransformAttribute : Attribute
	{
		public readonly string name;

		public ModularTransformAttribute(string name)
		{
			this.name = name;
		}
	}
}
