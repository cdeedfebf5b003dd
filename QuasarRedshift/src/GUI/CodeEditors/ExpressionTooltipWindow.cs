/*
 * Builds the hover tooltip for one node of a compiled expression tree in the code editor.
 * UpdateContent first checks the node's parent to see whether the node is an argument of a
 * function or member function call. If so, it writes that callee's signature with the argument
 * highlighted. It then switches on the node's own symbol type to append Pango markup for
 * constants, strings, variables, declarations, functions, members or whole expressions. Lookups
 * use the ProgramStructure held in the node's metadata and RedshiftCore's reflection and
 * documentation services. AddSourceLink and AddDocLink add buttons to the shared vbox through
 * CreateButton and raise the interactive flag that IsInteractive reports.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using Gtk;
using GLib;
using Mono.TextEditor;
using Mono.Unix;
using Quasar.Redshift.Core;
using Quasar.Redshift.GUI;
using Quasar.Computations;
using Quasar.TypeSystem;
using Quasar.Redshift.GUI.Widgets;
using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.Runtime;
using Quasar.Redshift.Reflection;
using Misc = Quasar.Runtime.GUI.Misc;

namespace Quasar.Redshift.GUI.CodeEditors
{
	/// <summary>
	/// Provides user information when the user hovers over a symbol in a program.
	/// </summary>
	public class ExpressionTooltipWindow : SourceTooltipWindow
	{
        /// <summary>
        /// Expression tree node being described; its parent, children, symbol and metadata drive
        /// every section of the tooltip. Cleared in Destroy.
        /// </summary>
        ExpressionTreeNode node;
        /// <summary>
        /// Becomes true once AddSourceLink or AddDocLink adds a link button, and is reported
        /// through IsInteractive. UpdateContent never resets it, so a true value carries over when
        /// Node is reassigned.
        /// </summary>
        bool interactive;

        /// <summary>
        /// Line of the hovered node. A definition starting on this same line gets no Goto source
        /// link, and the line also picks the starting scope when a variable name is resolved.
        /// </summary>
        int lineNumber;

		/// <summary>
		/// Holds the text label first and then any rows of link buttons; UpdateContent rebuilds its
		/// contents on each run.
		/// </summary>
		VBox vbox;
		Label label;
		
		/// <summary>
		/// Node and line are stored before UpdateContent runs, because it reads both straight away.
		/// </summary>
		public ExpressionTooltipWindow (ExpressionTreeNode node, int lineNumber)
		{
			this.node = node;
            this.lineNumber = lineNumber;

			// Non-homogeneous column with 5 pixels between the label and the button rows.
			vbox = new VBox (false, 5);

			this.Add (vbox);

            UpdateContent();
		}

        /// <summary>
        /// Drops the reference to the expression node before the usual widget teardown; the link
        /// button handlers call Destroy after they navigate.
        /// </summary>
        public override void Destroy()
        {
            node = null;
            base.Destroy();
        }

        /// <summary>
        /// Updates the content.
        /// </summary>
        private void UpdateContent()
        {
            // Program structure stored in the node's metadata under "program". When it is null
            // every lookup below is skipped and a hint to compile first is appended at the end.
            ProgramStructure program = (ProgramStructure)node.metadata["program"];
            StringBuilder text = new StringBuilder();
            // Set when the node sits inside a call. It changes the Argument/Variable label,
            // switches name resolution from source links to argument semantics, and enables the
            // Description line at the end.
            bool isArgument = false;
            // Set for the operand of a one-argument "new" call, so the Variable case describes a
            // class constructor instead of a variable.
            bool isClassConstructor = false;

            // Checking if this sub-expression is an argument of a function call
            string byRefArgName = string.Empty;

            // Each run discards the previous content, including earlier buttons, and packs a fresh
            // label as the first vbox child. CreateButton relies on that label not being an HBox,
            // so the first button starts a new row.
            GtkExtensions.Clear(vbox);
            label = new Label();
            vbox.PackStart(label, false, false, 0);

            // Argument detection for ordinary calls: the parent must be a Function symbol whose
            // value is a non-empty name.
            if (this.node.parent != null &&
                this.node.parent.symbol.type == SymbolTypes.Function &&
                !string.IsNullOrEmpty((string)this.node.parent.symbol.value))
            {
                string functionName = (string)this.node.parent.symbol.value;
                FunctionStructure functionStructure;
                // Looks the callee up, including imported modules. If it is not found, no
                // signature is printed, yet the node is still marked as an argument further down.
                if (program != null && program.FindFunctionByName(functionName, out functionStructure, new HashSet<ModuleImport>(), true, true))
                {
                    bool isKernelCall = false;
                    if (functionStructure.Descriptor.flags.HasFlag(FunctionFlags.BuiltinFunction))
                    {
                        // For these two builtins, the hovered value is treated as an argument of
                        // the kernel named by the last child, so the kernel's signature is shown
                        // rather than the builtin's.
                        if (functionName == "parallel_do" || functionName == "serial_do")
                        {
                            // The last argument of the function call to parallel_do and serial_do is a function identifier
                            // which is specified when calling such functions. This identifier will not be recognized by
                            // the compiler, so we handle it this way
                            if (this.node.parent.children.Length > 1 &&
                                this.node.parent.children[this.node.parent.children.Length - 1].symbol.type == SymbolTypes.Variable)
                            {
                                string kernelName = this.node.parent.children[this.node.parent.children.Length - 1].GetVariableName();
                                
                                // Position minus one, so the call's first child maps to -1 and
                                // fails the range check. Example: in parallel_do(dims, a, b, k),
                                // hovering b (position 2) gives 1, the kernel's second input that
                                // is not special.
                                int argumentIndex = Misc.ReferenceIndexOf(this.node.parent.children, this.node) - 1;
                                if (program != null && program.FindFunctionByName(kernelName, out functionStructure, new HashSet<ModuleImport>(), true, true))
                                {
                                    // Kernel inputs rejected by KernelFunctionDefs.IsNotSpecialArg
                                    // are left out of the count. The chosen argument is then
                                    // mapped back to its index in the full inArgs array before
                                    // formatting.
                                    var inArgsWithoutSpecial = functionStructure.Descriptor.inArgs.Where(arg => KernelFunctionDefs.IsNotSpecialArg(arg)).ToArray();
                                    if (argumentIndex >= 0 && argumentIndex < inArgsWithoutSpecial.Length)
                                    {
                                        // Example: if inArgs is (s, x, y) and only s is special,
                                        // argumentIndex 1 selects y and maps back to index 2.
                                        int index = Array.IndexOf(functionStructure.Descriptor.inArgs, inArgsWithoutSpecial[argumentIndex]);
                                        functionStructure.FormatFunctionSignature(text, index);
                                        text.Append("\n\n");

                                        // The argument's description is kept for the Description
                                        // line written after the switch.
                                        byRefArgName = functionStructure.GetArgumentDescription(index);
                                    }
                                }

                                // Set whenever the last child is a variable, even if the kernel
                                // was not found or the index was out of range. In those cases the
                                // builtin's own signature is not printed either.
                                isKernelCall = true;
                            }
                        }
                    }

                    if (!isKernelCall)
                    {
                        // Plain calls use the node's position directly; for f(x, y), hovering y
                        // highlights argument 1.
                        int argumentIndex2 = Misc.ReferenceIndexOf(this.node.parent.children, this.node);
                        functionStructure.FormatFunctionSignature(text, argumentIndex2);
                        text.Append("\n\n");

                        byRefArgName = functionStructure.GetArgumentDescription(argumentIndex2);
                    }
                }

                isArgument = true;
                // A one-argument "new" marks its operand as a class name.
                if (functionName == "new" && this.node.parent.symbol.num_args == 1)
                    isClassConstructor = true;
            }
            else if (this.node.parent != null && this.node.parent.symbol.type == SymbolTypes.MemberFunction)
            {
                // Checks if this node is an argument of a member function call

                string memberFunctionName = (string)this.node.parent.symbol.value;
                // Child 0 of a member function call is the receiver object; its typed object info
                // gives the class name used to find the data structure.
                TypedObjectInfo typedObjectInfo = this.node.parent.children[0].TypeInfo.GetTypedObjectInfo();
                DataStructure dataStructure;
                if (typedObjectInfo != null && program != null && program.FindDataStructureByName(typedObjectInfo.name, out dataStructure,
                    new HashSet<ModuleImport>()))
                {
                    // Searches only the direct members of the data structure for a function-type
                    // structure with the member name.
                    FunctionStructure functionStructure = (FunctionStructure)RedshiftCore.ReflectionServices.FindFirst(dataStructure,
                        SearchModes.NonRecursive, c => (c.Type == CodeStructureTypes.Function && c.Name == memberFunctionName));

                    // Position minus one because child 0 is the receiver: in obj.f(x, y) the
                    // children are obj, x and y, so hovering y gives 1.
                    int argumentIndex = Misc.ReferenceIndexOf(this.node.parent.children, this.node) - 1;

                    if (functionStructure != null)
                    {                        
                        // The signature is labelled with the qualified Class.method name.
                        functionStructure.FormatFunctionSignature(text, string.Format("{0}.{1}", dataStructure.Name, 
                            memberFunctionName), argumentIndex);
                        text.Append("\n\n");

                        byRefArgName = functionStructure.GetArgumentDescription(argumentIndex);
                        isArgument = true;
                    }
                    else
                    {
                        // When no method matches, a field holding a function value is formatted
                        // through a generated descriptor with placeholder argument names. No
                        // description text is set on that path.
                        TypedFieldInfo fieldInfo;
                        if (typedObjectInfo.fields.TryGetValue(memberFunctionName, out fieldInfo))
                        {
                            if (fieldInfo.type is FunctionTypeInfo)
                            {
                                FunctionDescriptor funcDescriptor = GenerateFunctionDescriptorForTypeInfo((FunctionTypeInfo)fieldInfo.type, memberFunctionName);
                                FunctionStructure.FormatFunctionSignature(funcDescriptor, 
                                    string.Format("{0}.{1}", dataStructure.Name, memberFunctionName),
                                    text, argumentIndex, true);
                                text.Append("\n\n");

                                isArgument = true;
                            }
                        }
                    }
                }
            }
            
            // Second stage: the node's own symbol type picks the description that follows any call
            // signature written above.
            switch (this.node.symbol.type)
            {
                case SymbolTypes.Scalar:
                    // Compares the literal with its single-precision round trip. Example: 0.5
                    // survives the float cast unchanged and gives no warning. 0.1 does not, so the
                    // single-precision value and the absolute difference are reported, but only
                    // while the debugger runs in single-precision mode.
                    double doubleValue = Convert.ToDouble(this.node.symbol.value);
                    double floatValue = (float)doubleValue;

	                text.AppendFormat("<i>Constant: </i><b>{0}</b>\n", this.node.symbol.value);
                    // FormatType turns variadic types into readable text.
                    text.AppendFormat("<i>Type: </i>{0}", FormatType(this.node.type));

                    if (doubleValue != floatValue && RedshiftCore.Debugger.ScalarType == ScalarTypes.Single)
                    {
                        text.Append("\n\n<i>[Warning: the floating point value may be rounded in single-precision mode!]</i>");
                        text.AppendFormat("\n<i>Single precision value: </i> {0}", floatValue);
                        text.AppendFormat("\n<i>Rounding error: </i> {0}", Math.Abs(floatValue - doubleValue));
                    }
				break;

                case SymbolTypes.String:
                    text.AppendFormat("<i>String: </i><b>\"{0}\"</b>", this.node.symbol.value);
                break;

                case SymbolTypes.Variable:
                    string varName = (string)this.node.symbol.value;

                    // Class constructor path: shows the class's user comment, a source link when
                    // the class is defined on another line, and a documentation link if one exists
                    // under the class name. The break here leaves the switch.
                    if (isClassConstructor)
                    {
                        text.AppendFormat("<i>Class constructor: </i><b>{0}</b>\n", varName);
                        DataStructure structure;
                        if (program != null && program.FindDataStructureByName(varName, out structure, new HashSet<ModuleImport>()))
                        {
                            if (structure.UserComment != null)
                            {
                                text.AppendLine();
                                structure.FormatUserComment(text);
                            }

                            // Adding link to the definition
                            if (structure.LineNumberRange.Start != lineNumber)
                                AddSourceLink(this, text, vbox, structure, ref interactive);
                        }

                        string docLinkName;
                        if (RedshiftCore.Documentation.IsFunctionDefined(varName, out docLinkName))
                            AddDocLink(this, text, vbox, docLinkName, ref interactive);
                        
                        break;
                    }
                    else if (varName == ":")
                    {
                        // A bare colon is shown as a slice selector rather than as a named
                        // variable.
                        text.Append("Slice selector (:)");
                    }
                    else
                    {
                        // Plain variable: name and type first, then a constant value when the
                        // node's type info carries one.
                        text.AppendFormat("<i>Variable: </i><b>{0}</b>\n", varName);
                        text.AppendFormat("<i>Type: </i>{0}\n", FormatType(this.node.type));

                        if (this.node.TypeInfo.constantValue.HasValue)
                        {
                            text.AppendFormat("<i>Value: </i><b>{0}</b> (constant)\n", this.node.TypeInfo.constantValue.Value);
                        }

                        // Uses the hovered line and program to find a starting code structure. The
                        // loop below then walks outward through Parent, looking for a direct child
                        // with the variable's name, so the nearest enclosing definition is found
                        // first.
                        var v1 = RedshiftCore.ReflectionServices.FindFirst(program, SearchModes.ChildrenFirst,
                                            p => p.LineNumberRange.Contains(lineNumber) && p.Program == program,
                                            p => p.Type == CodeStructureTypes.Function);
                        
                        Variable varDef = null;

                        if (v1 != null)
                        {
                            for (var currentCodeStructure1 = v1;
                                 currentCodeStructure1 != null;
                                 currentCodeStructure1 = currentCodeStructure1.Parent)
                            {
                                ICodeStructure child = RedshiftCore.ReflectionServices.FindFirst(
                                    currentCodeStructure1, SearchModes.NonRecursive, p => p.Name == varName);
                                // Outside a call, a match defined on the hovered line itself is
                                // passed over and the walk continues outward. The first match
                                // defined elsewhere gets a source link and ends the walk.
                                if (!isArgument)
                                {
                                    // Adding link to the definition
                                    if (child != null && child.LineNumberRange.Start != lineNumber)
                                    {
                                        AddSourceLink(this, text, vbox, child, ref interactive);
                                        break;
                                    }
                                }
                                else if (child != null)
                                {
                                    // Inside a call, the first match of any kind ends the walk. If
                                    // it is not a Variable, varDef stays null and no argument
                                    // semantics are printed.
                                    varDef = child as Variable;
                                    break;
                                }
                            }
                        }
                        // Argument semantics are printed only for a call argument that resolved to
                        // a Variable.
                        if (isArgument && varDef != null)
                        {
                            PrintArgumentSemantics(varDef, text);
                        }
                        
                        break;
                    }
                break;

                case SymbolTypes.VariableDecl:
                // A declaration carries a VariableDeclaration with the name and the declared type
                // text; the heading reads Argument or Variable depending on isArgument.
                VariableDeclaration varDecl = (VariableDeclaration)this.node.symbol.value;
                text.AppendFormat("<i>{1}: </i><b>{0}</b>\n", GLib.Markup.EscapeText(varDecl.variableName), isArgument ? "Argument" : "Variable");
                text.AppendFormat("<i>Type: </i>{0}\n", varDecl.typeString);

                if (this.node.TypeInfo.constantValue.HasValue)
                {
                    text.AppendFormat("<i>Value: </i><b>{0}</b> (constant)\n", this.node.TypeInfo.constantValue.Value);
                }

                // Same outward scope walk as the Variable case, keyed on the declared name.
                var v2 = RedshiftCore.ReflectionServices.FindFirst(program, SearchModes.ChildrenFirst,
                    p => p.LineNumberRange.Contains(lineNumber) && p.Program == program,
                    p => p.Type == CodeStructureTypes.Function);

                Variable varDef2 = null;

                if (v2 != null)
                {
                    for (var currentCodeStructure2 = v2; currentCodeStructure2 != null; currentCodeStructure2 = currentCodeStructure2.Parent)
                    {
                        ICodeStructure child = RedshiftCore.ReflectionServices.FindFirst(currentCodeStructure2, SearchModes.NonRecursive, p => p.Name == varDecl.variableName);
                        if (!isArgument)
                        {
                            // Adding link to the definition
                            if (child != null && child.LineNumberRange.Start != lineNumber)
                            {
                                AddSourceLink(this, text, vbox, child, ref interactive);
                                break;
                            }
                        }
                        else if (child != null)
                        {
                            varDef2 = (Variable)child;
                            break;
                        }
                    }
                }
                if (isArgument && varDef2 != null)
                {
                    PrintArgumentSemantics(varDef2, text);
                }
                break;

                case SymbolTypes.Function:
                // Function case: describes the callee itself with its signature, user comment,
                // source link, result type, arguments, closure variables and documentation link.
                string functionName = (string)this.node.symbol.value;

                text.Append("<i>Function</i>:\n");
                FunctionStructure functionStructure2 = null;
                // First tries an overload keyed on the call's argument count, then a key with -1
                // as the count. If both fail, only the bare name is printed.
                if (program != null &&
                    (program.FindFunctionByName(new QFunctionKey(functionName, this.node.symbol.num_args), out functionStructure2, new HashSet<ModuleImport>(), true, true)
                     ||
                     program.FindFunctionByName(new QFunctionKey(functionName, -1), out functionStructure2, new HashSet<ModuleImport>(), true, true)))
                {
                    functionStructure2.FormatFunctionSignature(text);

                    if (functionStructure2.UserComment != null)
                    {
                        text.AppendLine();
                        functionStructure2.FormatUserComment(text);
                    }                    
                    
                    // Adding link to the definition
                    if (functionStructure2.LineNumberRange.Start != lineNumber)
                        AddSourceLink(this, text, vbox, functionStructure2, ref interactive);
                }
                else
                {
                    // Shown for unresolved functions and whenever no program structure is
                    // available.
                    text.AppendFormat("<b>{0}</b>", functionName);
                }
                
                // Void and variadic results get no result type line.
                if (this.node.type.type != QValue.Types.QVT_VOID && this.node.type.type != QValue.Types.QVT_VARIADIC_VALS)
                {
	                text.AppendFormat("\n<i>Result type: </i>{0}", FormatType(this.node.type));
                }

                if (this.node.children != null && this.node.children.Length > 0)
                {
	                text.Append("\n\n<i>Arguments:</i>");

	                foreach (ExpressionTreeNode child in this.node.children)
	                {
		                // Each argument is expanded first, so a named parameter is listed by its
		                // second child and a declaration as a variable with its parsed type.
		                var n = ExpandNode(child);
		                text.AppendFormat("\n●  <i>{0}</i> : {1}", GLib.Markup.EscapeText(n.ToString()),
		                                     FormatType(n.type));
	                }
                }

                // Closure variables are listed only when the callee was found; entries that are
                // not Variable structures are listed by name without a type.
                if (functionStructure2 != null && functionStructure2.ClosureVars != null && functionStructure2.ClosureVars.Length > 0)
                {
                    text.Append("\n\n<i>Closure variables:</i>");

                    foreach (ICodeStructure cv in functionStructure2.ClosureVars)
                    {
                        Variable cvDef = cv as Variable;
	                    if (cvDef != null)
                        {
                            text.AppendFormat("\n●   <i>{0}</i> : {1}", cv.Name, FormatType(cvDef.TypeInfo));
                        }
                        else
                        {
                            text.AppendFormat("\n●   <i>{0}</i>", cv.Name);
                        }
                    }
                }

                string docLinkName2;
                // The documentation service decides whether a help entry exists and returns the
                // link name the button will open.
                if (RedshiftCore.Documentation.IsFunctionDefined(functionName, out docLinkName2))
                    AddDocLink(this, text, vbox, docLinkName2, ref interactive);
                break;

                case SymbolTypes.MemberFunction:
                    text.Append("<i>Member function</i>:\n");
                    string memberFunctionName = (string)this.node.symbol.value;
                    // With no receiver child, nothing follows the header. A receiver without typed
                    // object info also ends the case early, which skips the result type, argument
                    // list and documentation link.
                    if (this.node.children.Length >= 1)
                    {
                        TypedObjectInfo typedObjectInfo = this.node.children[0].TypeInfo.GetTypedObjectInfo();
                        if (typedObjectInfo == null)
                            break;
                        
                        DataStructure dataStructure;
                        if (program != null && program.FindDataStructureByName(typedObjectInfo.name, out dataStructure, 
                            new HashSet<ModuleImport>()))
                        {
                            TypedFieldInfo fieldInfo;
                            FunctionStructure functionStructure = (FunctionStructure)RedshiftCore.ReflectionServices.FindFirst(dataStructure,
                                SearchModes.NonRecursive, c => (c.Type == CodeStructureTypes.Function && c.Name == memberFunctionName));

                            if (functionStructure != null)
                            {
                                // Static formatter with the qualified Class.method name and no
                                // highlighted argument.
                                FunctionStructure.FormatFunctionSignature(functionStructure.Descriptor, 
                                    string.Format("{0}.{1}", dataStructure.Name, memberFunctionName), text);

                                if (functionStructure.UserComment != null)
                                {
                                    text.AppendLine();
                                    functionStructure.FormatUserComment(text);
                                }

                                // Adding link to the definition
                                if (functionStructure.LineNumberRange.Start != lineNumber)
                                    AddSourceLink(this, text, vbox, functionStructure, ref interactive);
                            }
                            else
                            {
                                // Field fallback: a function-typed field is formatted through a
                                // generated descriptor, and any other field prints its type after
                                // the header.
                                if (typedObjectInfo.fields.TryGetValue(memberFunctionName, out fieldInfo))
                                {
                                    if (fieldInfo.type is FunctionTypeInfo)
                                    {
                                        FunctionDescriptor funcDescriptor = GenerateFunctionDescriptorForTypeInfo((FunctionTypeInfo)fieldInfo.type, memberFunctionName);
                                        FunctionStructure.FormatFunctionSignature(funcDescriptor,
                                            string.Format("{0}.{1}", dataStructure.Name, memberFunctionName), text);
                                    }
                                    else
                                    {
                                        text.Append(" ");
                                        text.Append(fieldInfo.type.ToString());
                                    }
                                    // The link points at the data structure rather than the field
                                    // and is added without the same-line check used elsewhere.
                                    AddSourceLink(this, text, vbox, dataStructure, ref interactive);
                                }
                            }
                        }
                        // The result type is left out when the value type is void or the type info
                        // equals the fixed void cell type.
                        if (this.node.type.type != QValue.Types.QVT_VOID && !(this.node.TypeInfo).Equals(FixedCellTypeInfo.VoidType))
                        {
                            text.AppendFormat("\n\n<i>Result type: </i>{0}", FormatType(this.node.type));
                        }

                        if (this.node.children != null && this.node.children.Length > 1)
                        {
                            text.Append("\n\n<i>Arguments:</i>");

                            // Skip(1) drops the receiver so only the call's own arguments are
                            // listed.
                            foreach (ExpressionTreeNode child in this.node.children.Skip(1))
                            {
                                var n = ExpandNode(child);
                                text.AppendFormat("\n●  <i>{0}</i> : {1}", GLib.Markup.EscapeText(n.ToString()),
                                                     FormatType(n.type));
                            }
                        }

                        string docLinkName;
                        // Documentation is looked up by class name and member name together.
                        if (RedshiftCore.Documentation.IsMemberFunctionDefined(typedObjectInfo.name, memberFunctionName, out docLinkName))
                            AddDocLink(this, text, vbox, docLinkName, ref interactive);
                    }
                break;

                case SymbolTypes.MemberReference:
                text.Append("<i>Class member</i>: ");
                string memberName = (string)this.node.symbol.value;
                // Child 0 is the object whose member is referenced; without typed object info only
                // the member name is shown.
                if (this.node.children.Length >= 1)
                {
                    TypedObjectInfo typedObjectInfo = this.node.children[0].TypeInfo.GetTypedObjectInfo();
                    if (typedObjectInfo == null)
                    {
                        text.AppendFormat("<b>{0}</b>\n", GLib.Markup.EscapeText(memberName));
                        break;
                    }

                    // Both parts are escaped because the text is parsed as markup.
                    text.AppendFormat("<b>{0}.{1}</b>\n", GLib.Markup.EscapeText(typedObjectInfo.name), GLib.Markup.EscapeText(memberName));

                    DataStructure dataStructure;
                    if (program != null && program.FindDataStructureByName(typedObjectInfo.name, out dataStructure,
                        new HashSet<ModuleImport>()))
                    {
                        // Only a direct Variable member with that name is matched; its comment and
                        // source link are added when it is found.
                        Variable memberVariable = (Variable)RedshiftCore.ReflectionServices.FindFirst(
                            dataStructure, SearchModes.NonRecursive,
                            c => (c.Type == CodeStructureTypes.Variable && c.Name == memberName));

                        if (memberVariable != null)
                        {
                            if (memberVariable.UserComment != null)
                            {
                                text.AppendLine();
                                memberVariable.FormatUserComment(text);
                            }

                            // Adding link to the definition
                            if (memberVariable.LineNumberRange.Start != lineNumber)
                                AddSourceLink(this, text, vbox, memberVariable, ref interactive);
                        }
                    }

                    // Same void check as the member function case, but the line is labelled Type
                    // instead of Result type.
                    if (this.node.type.type != QValue.Types.QVT_VOID && !(this.node.TypeInfo).Equals(FixedCellTypeInfo.VoidType))
                    {
                        text.AppendFormat("\n\n<i>Type: </i>{0}", FormatType(this.node.type));
                    }
                    
                    string docLinkName;
                    if (RedshiftCore.Documentation.IsMemberDefined(typedObjectInfo.name, memberName, out docLinkName))
                        AddDocLink(this, text, vbox, docLinkName, ref interactive);
                }
                break;

                default:
                
                // Every other symbol, operators included, is described as a whole expression after
                // expansion.
                ExpressionTreeNode extendedRoot = ExpandNode(this.node);

                // ToString(false, true, true) is also the rendering used for operand names below,
                // so both read alike.
                text.AppendFormat("<i>Expression: </i><b>{0}</b>\n\n", GLib.Markup.EscapeText(extendedRoot.ToString(false, true, true)));
	            text.AppendFormat("<i>Result type: </i>{0}", FormatType(extendedRoot.type).ToString());

                if (this.node.symbol.IsOperator(OperatorTypes.OP_SPREAD))
                {
                    // The spread operator gets an extra note because its result type may stand for
                    // several values.
                    text.Append("\n\n<b>Note: the spread operator expands the input value into a set\n");
                    text.Append("of components in place. Therefore this may result in multiple values.</b>");
                }
                
                // Collects variables, member references and function calls in the expression. Each
                // distinct name is listed once with its type under an Operands heading.
                try {
                    HashSet<string> variableNames = new HashSet<string>();
                    ExpressionTreeNode.VisitorDelegate visitor = null;
                    visitor = child =>
                    {
                        // For a node whose first child is the member access operator, only its
                        // last child is visited directly and false is returned for the node
                        // itself.
                        if (!child.IsLeaf && child.children[0].symbol.IsOperator(OperatorTypes.OP_MEMBER_ACCESS))
                        {
                            visitor(child.children.Last());
                            return false;
                        }

                        if (child.symbol.type == SymbolTypes.Variable ||
                            child.symbol.type == SymbolTypes.MemberReference ||
                            child.symbol.type == SymbolTypes.Function)
                        {
                            string name = child.ToString(false, true, true);
                            if (!variableNames.Contains(name))
                            {
                                variableNames.Add(name);
                                // Count reaches 1 only on the first new name, so the heading is
                                // written once and not at all for an expression without operands.
                                if (variableNames.Count == 1)
                                    text.Append("\n\n<i>Operands:</i>");
                                text.AppendFormat("\n●  <i>{0}</i> : {1}", GLib.Markup.EscapeText(name), FormatType(child.type));
                            }
                        }
                        
                        return true;
                    };
                    // Parent-first order lists operands in the order they are met from the root
                    // down.
                    extendedRoot.Visit(ExpressionTreeNode.VisitingStrategy.ParentFirst, visitor);
                } catch (Exception)
                {
                    // TypeInfo property may not have been set properly for the extended node, so we just handle the exception
                    // in such case.
                }

                break;
            }

            // byRefArgName holds the callee's description of this argument. It is escaped and
            // written with its trailing line break removed.
            if (isArgument && !string.IsNullOrEmpty(byRefArgName))
            {
                // Keeps the description from running onto the last line of the section above.
                if (!text.ToString().EndsWith("\n"))
                    text.Append("\n");
                text.AppendFormat("Description: <i>{0}</i>\n", GLib.Markup.EscapeText(byRefArgName).TrimTrailingEOL());
            }

            // Without a program structure no lookups ran, so the user is told to compile.
            if (program == null)
                text.AppendFormat("\n\n<i>(Documentation cache incomplete - please compile first)</i>\n");
                        
            label.LineWrapMode = Pango.WrapMode.Word;
            label.LineWrap = true;
			// The text is parsed as Pango markup, which is why names are escaped with
			// GLib.Markup.EscapeText above.
			label.Markup = text.ToString().TrimTrailingEOL();

            // Shows the new label and any buttons packed during this run.
            ShowAll();
        }

        /// <summary>
        /// Returns a new (partial) function descriptor for the specified function type info.
        /// </summary>
        /// <param name="typeInfo">The type information.</param>
        /// <param name="name">The name of the function.</param>
        /// <returns>A new function descriptor.</returns>
        private FunctionDescriptor GenerateFunctionDescriptorForTypeInfo(FunctionTypeInfo typeInfo, string name)
        {
            // Builds a descriptor with just enough data for FormatFunctionSignature: inputs are
            // named arg1, arg2 and so on, outputs out1, out2 and so on. A function type with two
            // inputs and one output gets arg1, arg2 and out1.
            return new FunctionDescriptor()
            {
                name = name,
                functionType = typeInfo.functionType,
                inArgs = typeInfo.inArgTypes.Map((argType, index) => new ArgumentDecl("arg" + (index + 1), argType)),
                outArgs = typeInfo.outArgTypes.Map((argType, index) => new ArgumentDecl("out" + (index + 1), argType)),
                typeInfo = typeInfo
            };
        }

        /// <summary>
        /// Returns a string that represents the given type.
        /// </summary>
        /// <param name="type">The Quasar value type.</param>
        /// <returns>A string as described.</returns>
        public static string FormatType(QValue type)
        {
            // Variadic value types read as "multiple values"; every other type uses its own
            // ToString.
            switch (type.type)
            {
                case QValue.Types.QVT_VARIADIC_VALS:
                    return "multiple values";
            }
            return type.ToString();
        }

		/// <summary>
		/// Assigning a node rebuilds the whole tooltip, including its link buttons.
		/// </summary>
		public ExpressionTreeNode Node 
		{
			get
			{
				return node;
			}
			set
			{
				node = value;
                UpdateContent();
			}
		}

        /// <summary>
        /// Writes how an argument of this variable's type is passed, chosen from the type's
        /// typeSpec.
        /// </summary>
        private static void PrintArgumentSemantics(Variable varDef, StringBuilder text)
        {
            text.AppendFormat("<i>Argument semantics:</i> ");
            switch (varDef.TypeInfo.typeSpec)
            {
                case QValue.Types.QVT_SCALAR:
                case QValue.Types.QVT_FUNCTION:
                    text.AppendFormat("passed by value");
                    break;

                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_STRING:
                    // Matrices and strings with a known length are passed by value. Example: a
                    // type with typeLength 4 prints "passed by value (fixed-length vector)", while
                    // one without a length is passed by reference.
                    if (varDef.TypeInfo.typeLength.HasValue)
                    {
                        text.AppendFormat("passed by value (fixed-length vector)");
                    }
                    else
                        text.AppendFormat("passed by reference");
                    break;

                case QValue.Types.QVT_VARIABLE_REF:
                    text.AppendFormat("passed by reference");
                    break;

                case QValue.Types.QVT_TYPEDOBJECT:
                    // Typed objects are passed by reference only when their type info marks them
                    // as pointers.
                    if (varDef.TypeInfo.IsPointer)
                    {
                        text.AppendFormat("passed by reference");
                    }
                    else
                        text.AppendFormat("passed by value");
                    break;

                default:
                    // Any other typeSpec cannot be decided from the declared type alone.
                    text.AppendFormat("[depends on the actual type]");
                    break;
            }
        }

        /// <summary>
        /// Creates a new button and places it onto the vbox.
        /// </summary>
        /// <param name="vbox">The vbox.</param>
        /// <param name="label">The label of the button.</param>
        /// <param name="iconName">Name of the icon.</param>
        /// <returns>The new button.</returns>
        public static Button CreateButton(VBox vbox, string label, string iconName)
        {
            // Reuses the last vbox child as the button row if it is an HBox; otherwise a new
            // homogeneous row with spacing 2 is appended. Because the label comes first, the first
            // button starts a row and later buttons join it, so Goto source and View documentation
            // sit side by side.
            HBox lastBox = vbox.Children.Length > 0 ? vbox.Children[vbox.Children.Length - 1] as HBox : null;

            if (lastBox == null)
            {
                lastBox = new HBox(true, 2);
                vbox.Add(lastBox);
            }

            var button = GtkExtensions.CreateButton(label, iconName);
            lastBox.Add(button);
            return button;
        }

        /// <summary>
        /// Adds a link to the definition of a code structure to the passed in information.
        /// </summary>
        /// <param name="owner">The owner widget, which is usually a tooltip window.</param>
        /// <param name="text">The output string buffer.</param>
        /// <param name="vbox">The current vertical widget box.</param>
        /// <param name="codeStructure">The code structure.</param>
        /// <param name="interactive">If this is set to true it indicates that the tooltip contains links (buttons) and will not go 
        /// out of scope simply by moving the mouse to a different location. In this case the tooltip is generally dismissed
        /// by pressing the ESC key or by simply clicking once somewhere else.</param>
        public static void AddSourceLink(Widget owner, StringBuilder text, VBox vbox, ICodeStructure codeStructure,
            ref bool interactive)
        {
            if (codeStructure.LineNumberRange.IsValid)
            {
                if (codeStructure.LineNumberRange.Length == 1)
                {
                    text.AppendFormat("\n\n<i>Definition:</i> {0}.q, line {1}.", codeStructure.Program.Name,
                        codeStructure.LineNumberRange.Start);
                }
                else
                {
                    text.AppendFormat("\n\n<i>Definition:</i> {0}.q, lines {1}-{2}.", codeStructure.Program.Name,
                        codeStructure.LineNumberRange.Start, codeStructure.LineNumberRange.End);
                }

                // Raising interactive through the ref parameter is how the tooltip learns that it
                // now holds a button.
                var btn = CreateButton(vbox, Catalog.GetString("Goto source"), "Icon.GotoDefinition.png");
                interactive = true;
                // The handler opens the program at the definition's first line. For a function, it
                // also shows it in the loop optimizer listing when that listing shows Quasar
                // intermediate code, and then closes the tooltip.
                btn.Clicked += (a, b) =>
                {
                    RedshiftCore.Workspace.OpenDocument(codeStructure.Program.FullPath,
                        codeStructure.LineNumberRange.Start, true);
                    
                    FunctionStructure fs;
                    if ((fs = codeStructure as FunctionStructure) != null &&
                        RedshiftCore.LoopOptimizerPad.Widget.CodeListingView.ListingType == ListingTypes.QuasarIntermediate)
                    {
                        RedshiftCore.LoopOptimizerPad.Widget.CodeListingView.DisplayFunction(fs);
                    }

                    owner.Destroy();
                };
            }
            else
            {
                FunctionStructure fs;
                if ((fs = codeStructure as FunctionStructure) != null &&
                    codeStructure.IsAutoGenerated)
                {
                    text.AppendFormat("\n\nAutogenerated function.");
                    var btn = CreateButton(vbox, Catalog.GetString("Goto autogenerated implementation"), "Icon.GotoDefinition.png");
                    interactive = true;
                    btn.Clicked += (a, b) =>
                    {
                        if (RedshiftCore.LoopOptimizerPad.Widget.CodeListingView.ListingType == ListingTypes.QuasarIntermediate)
                        {
                            RedshiftCore.LoopOptimizerPad.Widget.CodeListingView.DisplayFunction(fs);
                        }                        
                        owner.Destroy();
                    };
                }
                else if (codeStructure.Program != null)
                    text.AppendFormat("\n\n<i>Definition:</i> {0}", codeStructure.Program.Name);
                else
                {
                    if ((fs = codeStructure as FunctionStructure) != null)
                        text.AppendFormat("\n\n<i>Definition:</i> {0}", fs.Descriptor.declaring_module);
                }
            }
        }

        /// <summary>
        /// Adds a link to the documentation to the passed in information.
        /// </summary>
        /// <param name="owner">The owner widget, which is usually a tooltip window.</param>
        /// <param name="text">The output string buffer.</param>
        /// <param name="vbox">The current vertical widget box.</param>
        /// <param name="linkName">Name of the link.</param>
        /// <param name="interactive">If this is set to true it indicates that the tooltip contains links (buttons) and will not go 
        /// out of scope simply by moving the mouse to a different location. In this case the tooltip is generally dismissed
        /// by pressing the ESC key or by simply clicking once somewhere else.</param>
        public static void AddDocLink(Widget owner, StringBuilder text, VBox vbox, string linkName, ref bool interactive)
        {
            // The button opens the documentation at linkName and then closes the tooltip.
            var btn = CreateButton(vbox, Catalog.GetString("View documentation"), "Icon.Help.png");
            interactive = true;
            btn.Clicked += (a, b) =>
            {
                RedshiftCore.Documentation.BrowseTo(linkName);
                owner.Destroy();
            };
        }

        /// <summary>
        /// Attempts to expand a node into its most useful form.
        /// </summary>
        /// <param name="child">The child to process.</param>
        /// <returns>The expanded node.</returns>
        private ExpressionTreeNode ExpandNode(ExpressionTreeNode child)
        {
            // A named parameter is replaced by its second child.
            if (child.type.type == QValue.Types.QVT_NAMED_PARAM)
            {
                child = child.children[1];
            }
            else if (child.symbol.type == SymbolTypes.VariableDecl)
            {
                // A declaration becomes a fresh Variable node whose type is parsed from the
                // declared text. The resolver treats every type name as a non-local typed object
                // and returns its instance type.
                VariableDeclaration vd = (VariableDeclaration)child.symbol.value;
                child = new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, vd.variableName));
                child.type = (QValue)QTypeInfo.Parse(vd.typeString,
                    (string typeName, TypeResolverFlags flags, out bool isLocal) =>
                    {
                        isLocal = false;
                        return new TypedObjectInfo(String.Empty, typeName).GetInstanceType();
                    }, null, true, false);
            }
            return child;
        }
		
		/// <summary>
		/// Lets the tooltip host keep the window open once any link button has been added.
		/// </summary>
		public override bool IsInteractive ()
		{
			return interactive;
		}
	}
}
