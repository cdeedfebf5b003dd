/*
 * Declares the Phases enum, numbered 0, 1 and 2 in declaration order.
 */
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Logic;

namespace Quasar.Compiler.FunctionTransforms
{
	public enum Phases
	{
		Prephase,
		Middlephase,
		Postphase,
	}
}
