/*
 * Represents an imported module as a node in the code-structure tree, and its children list holds
 * the functions, data structures, type aliases and variables that the Find methods search by name.
 * The constructor resolves the module path through the compiler. For a managed library, it then
 * passes this instance to the runtime's external interface as the receiver of the import
 * callbacks. The On* callbacks fill the children list. OnMethodImport and OnFieldImport only
 * attach a member if a DataStructure with the owning object's name was already added through
 * OnVariableImport, so a type must be reported before its members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler;
using Quasar.Computations;
using System.Runtime.Remoting;

namespace Quasar.Redshift.Reflection
{
	/// <summary>
	/// Deriving from MarshalByRefObject lets remoting hand out a proxy to this instance across an
	/// application domain boundary instead of a copy.
	/// </summary>
	public class ModuleImport : MarshalByRefObject, ICodeStructure, Quasar.Computations.Runtime.IModuleImportInterface
	{
		/// <summary>
		/// This is the single list that every lookup scans in insertion order. Children exposes
		/// this same list, so outside additions are seen by all lookups.
		/// </summary>
		protected List<ICodeStructure> children = new List<ICodeStructure>();

		public ModuleImport(ICodeStructure parent, string fullPath, bool importCode = true)
		{
			Parent = parent;
			FullPath = fullPath;
			Name = System.IO.Path.GetFileName(fullPath);
			Type = CodeStructureTypes.ModuleImport;
			IsFirstAppearance = false;

			// When importCode is false or the path is null, FullPath keeps the value passed in and
			// no children are loaded.
			if (importCode && fullPath != null)
			{
				// Only need the compiled instructions so just pass NoParse
				ModuleImportInfo info = ExpressionCompiler.GetModuleImportInfo(fullPath, parent?.Program?.CompiledProgram, ExpressionCompiler.ModuleImportParseFlags.ResolveModuleIfLibrary);

				// FullPath is replaced by the compiler's resolved file name, which may be null. In
				// that case the library import below is skipped.
				FullPath = info.moduleFileName;

				// Only managed libraries are imported here. Other module types leave the children
				// list empty.
				if (FullPath != null && info.type == ModuleTypes.ManagedLibrary)
					Quasar.Computations.Runtime.ExternalInterface.ImportDllModule(FullPath, this);
			}
		}

		public string FullPath { get; private set; }

		public string Name { get; protected set; }

		public ICodeStructure Parent { get; protected set; }

		public Range LineNumberRange { get; protected set; }

		/// <summary>
		/// The base class has no compiled program, so Instructions yields an empty sequence unless
		/// a subclass overrides Program.
		/// </summary>
		public virtual ProgramStructure Program => null;

		public CodeStructureTypes Type { get; protected set; }

		public bool IsFirstAppearance { get; set; }

		public string DocumentationCategory { get; set; }
		public string UserComment { get; set; }

		public IEnumerable<Instruction> Instructions =>
			Program == null ? Enumerable.Empty<Instruction>() : Program.CompiledProgram.instructions;

		/// <summary>
		/// Does a linear scan where the first matching Function child wins. A child matches
		/// whenever its key name equals functionKey.name, whatever matchingNumArguments is. When
		/// searchedModules is given, this module is added to it as visited.
		/// </summary>
		public virtual bool FindFunctionByName(QFunctionKey functionKey, out FunctionStructure func,
											   HashSet<ModuleImport> searchedModules = null, 
											   bool matchingNumArguments = false, bool checkImports = true)
		{
			if (searchedModules != null)
				searchedModules.Add(this);

			foreach (var child in children)
			{
				if (child.Type == CodeStructureTypes.Function)
					if ((((FunctionStructure)child).Key.WeakEquals(functionKey) && matchingNumArguments) ||
						(((FunctionStructure)child).Key.name == functionKey.name))
					{
						func = (FunctionStructure)child;
						return true;
					}
			}

			func = null;
			return false;
		}

		public virtual bool FindFunctionOverloadsByName(QFunctionKey functionKey, HashSet<ICodeStructure> functions,
													   HashSet<ModuleImport> searchedModules = null, bool matchingNumArguments = false)
		{
			FunctionStructure f;
			// Adds at most one FunctionStructure from the name lookup, then every Reduction child
			// that matches the key. Because functions is a HashSet, repeated adds collapse, and
			// the result is true if anything matched.
			bool fnb = FindFunctionByName(functionKey, out f, searchedModules);
			if (fnb) functions.Add(f);

			// find in the code if user has redefined any
			foreach (var child in this.children)
			{
				if (child.Type == CodeStructureTypes.Reduction && ((Reduction)child).IsFunctionSearchExpr(functionKey, matchingNumArguments))
				{
					functions.Add(child);
					fnb = true;
				}
			}

			return fnb;
		}

		/// <summary>
		/// Returns the first DataStructure child whose Name equals name by ordinal string
		/// comparison, or null and false if none does.
		/// </summary>
		public virtual bool FindDataStructureByName(string name, out DataStructure dataStructure,
													HashSet<ModuleImport> searchedModules = null)
		{
			if (searchedModules != null)
				searchedModules.Add(this);

			foreach (var child in children)
			{
				if (child.Type == CodeStructureTypes.DataStructure)
					if (child.Name == name)
					{
						dataStructure = (DataStructure)child;
						return true;
					}
			}

			dataStructure = null;
			return false;
		}

		public virtual bool FindTypeAliasByName(string name, out TypeAlias typeAlias,
												HashSet<ModuleImport> searchedModules = null)
		{
			if (searchedModules != null)
				searchedModules.Add(this);

			foreach (var child in children)
			{
				if (child.Type == CodeStructureTypes.TypeAlias)
					if (child.Name == name)
					{
						typeAlias = (TypeAlias)child;
						return true;
					}
			}

			typeAlias = null;
			return false;
		}

		public List<ICodeStructure> Children => children;

		IEnumerable<ICodeStructure> ICodeStructure.Children => children;

		/// <summary>
		/// Wraps a library function as a FunctionStructure child with an empty line range.
		/// Description and Category attributes on the bound method become its comment and category.
		/// ModuleName is set only when a Description is present.
		/// </summary>
		public void OnFunctionImport(string name, TypeSystem.TypedMethodInfo efd, string moduleFileName, bool isOverloaded)
		{
			var f = new FunctionStructure(this, null, efd.FunctionDescriptor, Range.Empty);

			var descAttr = Attribute.GetCustomAttribute(efd.boundMethod, typeof(System.ComponentModel.DescriptionAttribute), true)
						   as System.ComponentModel.DescriptionAttribute;
			if (descAttr != null)
			{
				f.UserComment = descAttr.Description;
				f.ModuleName = Name;
			}

			var catAttr = Attribute.GetCustomAttribute(efd.boundMethod, typeof(System.ComponentModel.CategoryAttribute), true)
						  as System.ComponentModel.CategoryAttribute;
			if (catAttr != null)
				f.DocumentationCategory = catAttr.Category;

			// Uses the same ip of -1 that OnMethodImport assigns to imported methods.
			f.Descriptor.ip = -1;
			children.Add(f);
		}

		public void OnVariableImport(string name, QValue value, TypeSystem.QTypeInfo type)
		{
			// A type-info value that carries an object definition becomes a DataStructure. Any
			// other value, including type info without a definition, falls through and becomes a
			// Variable.
			if (value.type == QValue.Types.QVT_TYPEINFO)
			{
				var tInfo = (TypeSystem.QTypeInfo)value.value;
				var tobjInfo = tInfo?.typedObjectDef;
				if (tobjInfo != null)
				{
					// For data types that only exist to support a module don't add the type as a child
					if (!tobjInfo.flags.HasFlag(TypeSystem.TypedObjectInfo.TypedObjectFlags.Hidden))
					{
						var ds = new DataStructure(null, this, name, (TypeSystem.QTypeInfo)value.value, Range.Empty);
						children.Add(ds);

						if (tobjInfo.containerType != null)
						{
							var descAttr = Attribute.GetCustomAttribute(tobjInfo.containerType, typeof(System.ComponentModel.DescriptionAttribute), true)
										   as System.ComponentModel.DescriptionAttribute;
							if (descAttr != null)
								ds.UserComment = descAttr.Description;

							var catAttr = Attribute.GetCustomAttribute(tobjInfo.containerType, typeof(System.ComponentModel.CategoryAttribute), true)
										  as System.ComponentModel.CategoryAttribute;
							if (catAttr != null)
								ds.DocumentationCategory = catAttr.Category;
						}
					}
					// Returning here keeps a typed object, hidden or not, from also being recorded
					// as a Variable.
					return;
				}
			}

			var na = new Variable(null, this, name, value.Type);
			children.Add(na);
		}

		/// <summary>
		/// The method is attached to the DataStructure named objectInfo.name. If no such child
		/// exists yet, the method is silently dropped. The comment defaults to an empty string.
		/// </summary>
		public void OnMethodImport(TypeSystem.TypedObjectInfo objectInfo, TypeSystem.TypedMethodInfo methodInfo, System.Reflection.MethodInfo dotNetMethod)
		{
			var descAttr = Attribute.GetCustomAttribute(dotNetMethod, typeof(System.ComponentModel.DescriptionAttribute), true)
						   as System.ComponentModel.DescriptionAttribute;
			string comment = string.Empty;
			if (descAttr != null)
				comment = descAttr.Description;

			DataStructure dataStructure;
			if (FindDataStructureByName(objectInfo.name, out dataStructure))
			{
				methodInfo.FunctionDescriptor.ip = -1;
				dataStructure.Children.Add(new FunctionStructure(dataStructure, null, methodInfo.FunctionDescriptor, Range.Empty) { UserComment = comment });
			}
		}

		/// <summary>
		/// Works like OnMethodImport, but for fields, which become Variable children of the
		/// matching DataStructure.
		/// </summary>
		public void OnFieldImport(TypeSystem.TypedObjectInfo objectInfo, TypeSystem.TypedFieldInfo fieldInfo, System.Reflection.MemberInfo dotNetField)
		{
			var descAttr = Attribute.GetCustomAttribute(dotNetField, typeof(System.ComponentModel.DescriptionAttribute), true) as System.ComponentModel.DescriptionAttribute;
			string comment = string.Empty;
			if (descAttr != null)
				comment = descAttr.Description;

			DataStructure dataStructure;
			if (FindDataStructureByName(objectInfo.name, out dataStructure))
				dataStructure.Children.Add(new Variable(null, dataStructure, fieldInfo.name, fieldInfo.type) { UserComment = comment });
		}

		/// <summary>
		/// Does nothing; data structures are created only in OnVariableImport.
		/// </summary>
		public void OnClassImport(TypeSystem.TypedObjectInfo objectInfo)
		{
		}

		public bool IsAutoGenerated => false;

		/// <summary>
		/// Only DataStructure children are consulted, so type aliases never satisfy this lookup.
		/// </summary>
		public bool FindType(string typeName, out TypeSystem.QTypeInfo typeInfo)
		{
			DataStructure dataStructure;
			if (FindDataStructureByName(typeName, out dataStructure))
			{
				typeInfo = dataStructure.TypeInfo;
				return true;
			}

			typeInfo = null;
			return false;
		}

		/// <summary>
		/// Returns default(T) for every T, which is null for reference types.
		/// </summary>
		T Quasar.Computations.Runtime.IModuleImportInterface.QueryObject<T>()
		{
			return default(T);
		}

		/// <summary>
		/// Copies the Description and Category attributes of the module's .NET type onto this
		/// import, and leaves each value unchanged when its attribute is absent.
		/// </summary>
		void Quasar.Computations.Runtime.IModuleImportInterface.OnBeginModule(System.Type type)
		{
			var descAttr = Attribute.GetCustomAttribute(type, typeof(System.ComponentModel.DescriptionAttribute), true) as System.ComponentModel.DescriptionAttribute;
			if (descAttr != null)
				this.UserComment = descAttr.Description;

			var catAttr = Attribute.GetCustomAttribute(type, typeof(System.ComponentModel.CategoryAttribute), true) as System.ComponentModel.CategoryAttribute;
			if (catAttr != null)
				this.DocumentationCategory = catAttr.Category;
		}

		/// <summary>
		/// Needs no closing work, because each callback has already added its children.
		/// </summary>
		void Quasar.Computations.Runtime.IModuleImportInterface.OnEndModule()
		{
		}
	}
}
