namespace Quasar.Redshift.Reflection
{
	/// <summary>
	/// Predicates on the kind of an <see cref="ICodeStructure"/>, for Where and tree searches.
	/// </summary>
	public static class CodeStructurePredicates
	{
		public static bool IsFunction(ICodeStructure cs)
		{
			return cs.Type == CodeStructureTypes.Function;
		}

		public static bool IsClass(ICodeStructure cs)
		{
			return cs.Type == CodeStructureTypes.DataStructure;
		}

		public static bool IsReduction(ICodeStructure cs)
		{
			return cs.Type == CodeStructureTypes.Reduction;
		}

		/// <summary>
		/// Imported modules and programs (<see cref="ModuleImport"/> nodes); a <see cref="ModuleImportRef"/>
		/// only points at one listed elsewhere and is left out.
		/// </summary>
		public static bool IsImport(ICodeStructure cs)
		{
			return cs.Type == CodeStructureTypes.ModuleImport || cs.Type == CodeStructureTypes.Program;
		}
	}
}
