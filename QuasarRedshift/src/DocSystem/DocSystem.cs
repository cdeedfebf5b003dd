/*
 * Builds a documentation index from Quasar sources, libraries and the runtime's builtin functions.
 * ScanAll makes sure a debugger session exists, scans the builtins, then the default libraries,
 * the module directories and the samples tree, and finally hands every collected DocFileItem to
 * BuildIndex. Each file goes through ScanFile, which either loads a cached help file that is newer
 * than the source or parses the source (or imports the library) and passes the resulting structure
 * to ScanProgram. ScanProgram resets the per-file state and walks the top-level structures in
 * order, so an author or doc attribute affects only the nodes created after it in the same file.
 * BuildIndex turns all nodes into a category tree of ContentNode entries and a name-keyed table of
 * hyperlinks, both sorted by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using Quasar.Compiler;
using Quasar.Computations;
using Quasar.Redshift.Core;
using System.Diagnostics;

namespace Quasar.Redshift.DocSystem
{
    /// <summary>
    /// Represents a single documentable item in a source file.
    /// </summary>
    [DebuggerDisplay("{Path}")]
    public class DocNode
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DocNode"/> class.
        /// </summary>
        /// <param name="nodeType">Type of the node.</param>
        /// <param name="parent">The parent.</param>
        /// <param name="LineNumberRange">The line number range.</param>
        /// <param name="name">The name.</param>
        public DocNode(DocNodeTypes nodeType, DocFileItem parent, Range LineNumberRange, String name)
        {
            // Parent is left null here; only ProcessDataStructure sets it afterwards, for members
            // nested inside a documented class.
            this.NodeType = nodeType;
            this.Name = name;
            this.ContainingDocument = parent;
            this.LineNumberRange = LineNumberRange;
        }

        /// <summary>
        /// Gets the type of the node.
        /// </summary>
        /// <value>The type of the node.</value>
        public DocNodeTypes NodeType;

        /// <summary>
        /// Gets the containing document.
        /// </summary>
        /// <value>The containing document.</value>
        public DocFileItem ContainingDocument;

        /// <summary>
        /// Gets the parent.
        /// </summary>
        /// <value>The parent.</value>
        public DocNode Parent;

        /// <summary>
        /// Gets the path.
        /// </summary>
        /// <value>The path.</value>
        public String Path
        {
            get
            {
                // Joins the UniqueName of every ancestor with '/', root first; for example a
                // member "len" with Id 2 under a class "Vec" gives "Vec/len (2)". BuildIndex turns
                // the slashes into dots to build index keys for nested members.
                if (Parent == null)
                    return UniqueName;

                return String.Format("{0}/{1}", Parent.Path, UniqueName);
            }
        }

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>The name.</value>
        public String Name;

        /// <summary>
        /// Gets the unique Id.
        /// </summary>
        /// <value>The unique id.</value>
        public int? Id;

        /// <summary>
        /// Gets the unique name.
        /// </summary>
        /// <value>The unique name.</value>
        public String UniqueName
        {
            get
            {
                // Without an Id the plain Name is returned; with one, the Id is appended in
                // parentheses, so Name "f" with Id 3 gives "f (3)".
                if (!Id.HasValue)
                    return Name;
                else
                    return String.Format("{0} ({1})", Name, Id.Value);
            }
        }

        /// <summary>
        /// Gets the natural docs markup.
        /// </summary>
        /// <value>The natural docs markup.</value>
        public string NaturalDocsMarkup;

        /// <summary>
        /// Gets the code signature.
        /// </summary>
        /// <value>The code signature.</value>
        public string CodeSignature;

        /// <summary>
        /// Gets the category.
        /// </summary>
        /// <value>The category.</value>
        public string Category;

        /// <summary>
        /// Gets the author.
        /// </summary>
        /// <value>The author.</value>
        public string Author;

        /// <summary>
        /// Gets the line number range.
        /// </summary>
        /// <value>The line number range.</value>
        public Range LineNumberRange;

        /// <summary>
        /// Makes the hyperlink.
        /// </summary>
        /// <param name="hyperlinkType">Type of the hyperlink.</param>
        /// <returns></returns>
        public Hyperlink MakePointer(HyperlinkTypes hyperlinkType = HyperlinkTypes.DocLink)
        {
            // The link records the containing file name, the node's Path and the first line of its
            // range, so ContainingDocument must be set before this is called.
            return new Hyperlink(ContainingDocument.FileName, Path, LineNumberRange.Start, hyperlinkType);
        }

        /// <summary>
        /// Extracts the description.
        /// </summary>
        /// <param name="insertName">if set to <c>true</c> [insert name].</param>
        /// <returns></returns>
        public String ExtractDescription(bool insertName = false)
        {
            // Null markup yields an empty string; markup that is merely empty still goes through
            // the regex below.
            if (NaturalDocsMarkup == null)
                return String.Empty;
            // The regex skips leading whitespace and an optional "Function: name" or "Section:
            // name" header line, then lazily captures text up to the first run of two or more line
            // breaks or the end. The captured group includes that break, so "Section: Math\nAdds
            // numbers.\n\nMore" gives "Adds numbers." followed by the two newlines.
            Match descriptionMatch = descriptionRegex.Match(NaturalDocsMarkup);
            if (descriptionMatch.Success)
            {
                // With insertName the node's Name is prefixed, as in "abs: absolute value".
                if (insertName)
                    return String.Format("{0}: {1}", Name, descriptionMatch.Groups["a"].Value);
                else
                    return descriptionMatch.Groups["a"].Value;
            }
            return String.Empty;
        }

        /// <summary>
        /// The children nodes
        /// </summary>
        public List<DocNode> childNodes = new List<DocNode>();

        /// <summary>
        /// The description regex
        /// </summary>
        static Regex descriptionRegex = new Regex(@"^\s*((Function\:|Section\:)\s*[\w\.]+\s*[\r\n]+)?(?<a>(.*?)(?:(\r\n){2,}|\r{2,}|\n{2,}|$))", RegexOptions.Compiled | RegexOptions.Singleline);

    }

    /// <summary>
    /// Scans code for documentation.
    /// </summary>
    public class Scout : IEqualityComparer<DocNode>
    {
        /// <summary>
        /// Per-file scan state: ScanProgram recreates or resets all of these before walking a
        /// module, and ProcessCodeAttribute updates currentAuthor and currentCategory, which then
        /// apply to every node created later in the same file.
        /// </summary>
        private List<DocNode> nodes;
        private List<string> authors;
        private String currentCategory;
        private String currentAuthor;
        private String description;
        /// <summary>
        /// Recreated for each scanned module; every DocNode built during that scan points back to
        /// it as its ContainingDocument.
        /// </summary>
        protected DocFileItem docFileItem;

        /// <summary>
        /// Reports the file currently being scanned.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        public delegate void ProgressDelegate(string fileName);

        /// <summary>
        /// Initializes a new instance of the <see cref="Scout"/> class.
        /// </summary>
        public Scout()
        {

        }

        /// <summary>
        /// The items that are currently available
        /// </summary>
        List<DocFileItem> items = new List<DocFileItem>();

        /// <summary>
        /// The section comment regex
        /// </summary>
        Regex sectionCommentRegex = new Regex(@"^\s*(?:Section\:)\s*(?<a>[\w\.]+)\s*$", RegexOptions.Multiline | RegexOptions.Compiled);

        /// <summary>
        /// The function group regex
        /// </summary>
        Regex functionGroupRegex = new Regex(@"^(?:Functions\:)\s*(?<a>.*)$", RegexOptions.Multiline | RegexOptions.Compiled);

        /// <summary>
        /// The short function regex
        /// </summary>
        Regex shortFunctionRegex = new Regex(@"^(?<a>[\w\d]+)\s-\s(?<b>.*)$", RegexOptions.Multiline | RegexOptions.Compiled);

        /// <summary>
        /// The description regex
        /// </summary>
        Regex descriptionRegex = new Regex(@"^\s*((Function\:|Section\:)\s*[\w\.]+\s*[\r\n]+)?(?<a>(.*?)(?:(\r\n){2,}|\r{2,}|\n{2,}|$))", RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Scans all.
        /// </summary>
        /// <param name="progress">The progress.</param>
        /// <returns></returns>
        public DocIndex ScanAll(ProgressDelegate progress = null)
        {
            // Clear current doc file items
            items.Clear();

            // The builtin function list is reflected over a live session's reduction engine, so a
            // legacy session is started when none exists.
            if (RedshiftCore.Debugger.GetCurrentSession() == null)
            {
                RedshiftCore.Debugger.SessionType = QuasarLink.DebuggerManager.SessionTypes.Legacy;
                RedshiftCore.Debugger.BeginSession();
            }

            // Checked again so the builtin scan is skipped when no session could be obtained.
            if (RedshiftCore.Debugger.GetCurrentSession() != null)
            {
                try
                {
                    // The builtin module is recorded under the bare file name of its FullPath.
                    Quasar.Redshift.Reflection.BuiltinFunctions mod = new Reflection.BuiltinFunctions(null, RedshiftCore.Debugger.GetCurrentSession().RuntimeReductionEngine);
                    var item = ScanProgram(mod, Path.GetFileName(mod.FullPath));
                    if (item != null)
                    {
                        item.Save();
                        items.Add(item);
                    }
                    // Builtin nodes with no category are placed under "General"; BuildContentTable
                    // adds a node with an empty category only below a category node, never
                    // directly under the root.
                    Array.ForEach(item.Nodes, node =>
                    {
                        if (String.IsNullOrEmpty(node.Category))
                            node.Category = "General";
                    });

                }
                catch (Exception)
                {

                }
            }
            // Scan libraries first
            foreach (var library in typeof(RuntimeSystem).Assembly.Location.ToEnumerable().Concat(RedshiftCore.Settings["DEFAULT_IMPORTED_LIBRARIES"].ToString().Split(';')))
                ScanLibrary(library, progress);

            // Scan modules

            var moduleDirs = RuntimeSystem.EnumModuleDirs();
            // Each module directory is resolved against RuntimeSystem.BaseDirectory, skipped when
            // it does not exist, and scanned flat, without its subdirectories, unlike the samples
            // tree below.
            foreach (String moduleDir in moduleDirs)
            {
                String dir = Path.Combine(RuntimeSystem.BaseDirectory, moduleDir);
                if (Directory.Exists(dir))
                    ScanDirectory(dir, items, progress);
            }

            // Scan samples
            String samplesDir = RedshiftCore.System.GetDirectory((string)RedshiftCore.Settings["SAMPLES_PATH"], false);
            // Samples are scanned recursively with the samples root as the base directory for
            // every file found beneath it.
            if (Directory.Exists(samplesDir))
                ScanDirectoryRecursively(samplesDir, items, progress);

            // Build hyperlinks and structures
            DocIndex index = BuildIndex(items);

            // Save documentation index
            index.Save();

            // The returned index has already been saved by the line above.
            return index;
        }

        /// <summary>
        /// Scans the directory recursively.
        /// </summary>
        /// <param name="directory">The directory.</param>
        /// <param name="items">The items.</param>
        /// <param name="progress">The progress.</param>
        public void ScanDirectoryRecursively(String directory, List<DocFileItem> items, ProgressDelegate progress = null)
        {
            // The starting directory also serves as the base directory, so every file in the tree
            // is passed to ScanFile against the same root.
            ScanDirectoryRecursively(directory, directory, items, progress);
        }

        private void ScanDirectoryRecursively(String baseDirectory, String directory, List<DocFileItem> items, ProgressDelegate progress)
        {
            // Files of the current directory are scanned first, then each subdirectory depth
            // first, always keeping the original base directory.
            ScanDirectory(baseDirectory, directory, items, progress);

            foreach (String dir in Directory.EnumerateDirectories(directory))
                ScanDirectoryRecursively(baseDirectory, dir, items, progress);
        }

        /// <summary>
        /// Scans the directory.
        /// </summary>
        /// <param name="directory">The directory.</param>
        /// <param name="items">The items.</param>
        /// <param name="progress">The progress.</param>
        public void ScanDirectory(String directory, List<DocFileItem> items, ProgressDelegate progress = null)
        {
            ScanDirectory(directory, directory, items, progress);
        }

        private void ScanDirectory(String baseDirectory, String directory, List<DocFileItem> items, ProgressDelegate progress)
        {
            // Only files with the .q extension are picked up here; .dll and .qlib files reach
            // ScanFile only through ScanLibrary.
            foreach (string fileName in Directory.EnumerateFiles(directory, "*.q"))
            {
                var item = ScanFile(baseDirectory, Path.GetFullPath(fileName), progress);
                // ScanFile already appends each result to this.items, so the caller's list is
                // added to only when it is a different list; when ScanAll passes this.items, each
                // file is therefore added once rather than twice.
                if (item != null && items != this.items)
                {
                    items.Add(item);
                }
            }
        }

        /// <summary>
        /// Scans the file.
        /// </summary>
        /// <param name="directory">The directory.</param>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="progress">The progress.</param>
        /// <returns></returns>
        public DocFileItem ScanFile(String directory, String fileName, ProgressDelegate progress = null)
        {
            // A fresh type environment and a parse-only compiler are created for each file, so no
            // type information carries over from one file to the next; compiler messages go to the
            // console.
            var typeTnv = new TypeSystem.TypeEnvironment();
            var settings = new CompilerSettings
            {
                ParsingOnly = true,
                typeEnvironment = typeTnv
            };
            var compiler = new Compiler.Compiler(settings, Console.Out);
            // The name relative to the base directory becomes the DocFileItem's FileName and the
            // key for its help file.
            String relFileName = RedshiftCore.System.GetRelativePath(fileName, directory);
            DocFileItem item = null;

            // Progress is reported before the cache check, so files served from the help-file
            // cache are reported too.
            if (progress != null)
            {
                progress(fileName);
            }
            try
            {
                String localHelpFilename = DocFileItem.GetHelpFileName(relFileName);
                // The cache is used only when the help file is strictly newer than the source;
                // equal timestamps force a rescan. A loaded item is added and returned without
                // being saved again.
                if (File.Exists(localHelpFilename) && File.GetLastWriteTimeUtc(localHelpFilename) > File.GetLastWriteTimeUtc(fileName))
                {
                    item = DocFileItem.Load(relFileName);
                    items.Add(item);
                    return item;
                }
                // Any other extension leaves item null, so the method returns null without saving
                // or adding anything.
                switch(Path.GetExtension(fileName))
                {
                    case ".q":
                        using (StreamReader sr = new StreamReader(fileName))
                        {
                            
                            // The source file name is stored on the compiled output before the
                            // program structure is requested from the reflection services.
                            CompiledProgram compilerOutput = compiler.CompileStream(sr);
                            compilerOutput.source_filename = fileName;
                            var programStructure = RedshiftCore.ReflectionServices.GetProgramStructure(compilerOutput);
                            item = ScanProgram(programStructure, relFileName);
                        }
                        break;
                    case ".dll":
                    case ".qlib":
                        // Libraries are reflected with ModuleImport instead of being parsed.
                        Reflection.ModuleImport libraryStructure = new Reflection.ModuleImport(null, fileName, true);
                        item = ScanProgram(libraryStructure, relFileName);
                        break;
                }


            }
            catch (Exception)
            {
                // Any exception while loading the cache, parsing or reflecting makes this file
                // yield null, so one bad file does not stop the rest of the scan.
                return null;
            }

            if (item != null)
            {
                // Freshly scanned items are written to their help file, which the timestamp check
                // above can then reuse on the next scan.
                item.Save(); // save doc file item
                items.Add(item);
            }

            return item;
        }

        private DocFileItem ScanLibrary(string libraryName, ProgressDelegate progress = null)
        {
            // A name that cannot be resolved yields null; otherwise the library's own directory is
            // the base, so its relative name is just the file name.
            libraryName = RuntimeSystem.ResolveModule(null, libraryName, false);
            if (libraryName == null)
                return null;
            return ScanFile(Path.GetDirectoryName(libraryName), libraryName, progress);
        }

        /// <summary>
        /// Processes the program structure.
        /// </summary>
        /// <param name="program">The program structure.</param>
        /// <returns></returns>
        public DocFileItem ScanProgram(Reflection.ProgramStructure program)
        {
            // The public overload uses the program's full path as the recorded file name.
            return ScanProgram(program, program.FullPath);
        }

        /// <summary>
        /// Processes the program structure.
        /// </summary>
        /// <param name="programStructure">The program structure.</param>
        /// <param name="fileName">Name of the file.</param>
        /// <returns></returns>
        private DocFileItem ScanProgram(Reflection.ModuleImport programStructure, string fileName)
        {
            // All per-file state is reset here, so one Scout must not scan two modules at the same
            // time.
            docFileItem = new DocFileItem();
            docFileItem.FileName = fileName;
            nodes = new List<DocNode>();
            authors = new List<string>();
            currentCategory = String.Empty;
            currentAuthor = String.Empty;
            description = String.Empty;
            // The module's own section node, when present, is created first, before any author
            // attribute has been read, so it carries an empty Author and leads the file's node
            // list.
            ProcessModule(nodes, programStructure);
            // Get functions
            foreach (Reflection.ICodeStructure codeStructure in programStructure.Children)
            {
                if (codeStructure.IsAutoGenerated)
                    continue;
                // Top-level structures of any other type, such as variables, are ignored;
                // variables are recorded only as class members.
                switch (codeStructure.Type)
                {
                    case Reflection.CodeStructureTypes.Function:
                        ProcessFunctionDef(nodes, (Reflection.FunctionStructure)codeStructure);
                        break;
                    case Reflection.CodeStructureTypes.CodeAttribute:
                        ProcessCodeAttribute(nodes, (Reflection.CodeAttributeStructure)codeStructure);
                        break;
                    case Reflection.CodeStructureTypes.Comment:
                        ProcessComment(nodes, (Reflection.Comment)codeStructure);
                        break;
                    case Reflection.CodeStructureTypes.DataStructure:
                        ProcessDataStructure(nodes, (Reflection.DataStructure)codeStructure);
                        break;
                }
            }
            // Authors are distinct and kept in the order they were first seen.
            docFileItem.Authors = String.Join(", ", authors);
            docFileItem.Description = description;
            // The modification time is read only when a file name is present.
            if (!String.IsNullOrEmpty(fileName))
                docFileItem.LastModificationTime = File.GetLastWriteTimeUtc(fileName);
            docFileItem.Nodes = nodes.ToArray();

            return docFileItem;
        }

        private void ProcessCodeAttribute(List<DocNode> nodes, Reflection.CodeAttributeStructure codeAttribute)
        {
            // Attributes other than author and doc are ignored.
            switch (codeAttribute.Name)
            {
                case "author":
                    {
                        string authorName;
                        // The value text still carries its surrounding quotes, so the first and
                        // last characters are dropped; a value such as "\"a, b\"" adds the authors
                        // a and b and makes "a, b" the current author. A value shorter than two
                        // characters makes Substring throw.
                        if (codeAttribute.GetValueAsString("name", out authorName))
                        {
                            // remove quotes
                            authorName = authorName.Substring(1, authorName.Length - 2);
                            foreach (string author in authorName.Split(','))
                                AddAuthor(author.Trim());
                            currentAuthor = authorName;
                        }
                    }
                    break;
                case "doc":
                    {
                        string category;
                        // The category is unquoted the same way and becomes the default for every
                        // later node without a category of its own; '/' inside it nests the entry
                        // deeper in the content tree.
                        if (codeAttribute.GetValueAsString("category", out category))
                        {
                            // remove quotes
                            currentCategory = category.Substring(1, category.Length - 2);
                        }
                    }
                    break;
            }
        }

        private void ProcessDataStructure(List<DocNode> nodes, Reflection.DataStructure dataStructure)
        {
            // A data structure is documented only if it has a category or a comment; otherwise
            // none of its members are recorded either.
            if (dataStructure.DocumentationCategory != null || dataStructure.UserComment != null)
            {
                // Global class, as it contains documentation
                DocNode currentParent = new DocNode(
                    DocNodeTypes.Class,
                    docFileItem,
                    dataStructure.LineNumberRange,
                    dataStructure.Name)
                {
                    Author = currentAuthor,
                    Category = String.IsNullOrEmpty(dataStructure.DocumentationCategory) ? currentCategory : dataStructure.DocumentationCategory,
                    NaturalDocsMarkup = dataStructure.UserComment ?? string.Empty
                };
                // The class goes into the file's flat node list, while its members go into its
                // childNodes, so BuildIndex indexes them by their dotted path.
                nodes.Add(currentParent);

                // Process inner functions
                foreach (Reflection.ICodeStructure codeStructure in dataStructure.Children)
                {
                    DocNode node = null;
                    // Members other than functions and variables are ignored.
                    switch (codeStructure.Type)
                    {
                        case Reflection.CodeStructureTypes.Function:
                            node = ProcessFunctionDef(currentParent.childNodes, (Reflection.FunctionStructure)codeStructure);
                            break;
                        case Reflection.CodeStructureTypes.Variable:
                            node = ProcessVariableDef(currentParent.childNodes, (Reflection.Variable)codeStructure);
                            break;
                    }
                    // Undocumented functions return null and get no parent.
                    if (node != null)
                        node.Parent = currentParent;
                }

            }
        }

        private DocNode ProcessModule(List<DocNode> nodes, Reflection.ModuleImport module)
        {
            // A module becomes a section node only when it has both a comment and a category.
            if (!String.IsNullOrEmpty(module.UserComment) && !String.IsNullOrEmpty(module.DocumentationCategory))
            {
                DocNode node = new DocNode(
                    DocNodeTypes.Section,
                    docFileItem,
                    module.LineNumberRange,
                    module.Name
                );
                node.Author = currentAuthor;
                node.Category = String.IsNullOrEmpty(module.DocumentationCategory) ? currentCategory : module.DocumentationCategory;
                node.NaturalDocsMarkup = module.UserComment;
                nodes.Add(node);
                return node;
            }
            return null;
        }

        private DocNode ProcessVariableDef(List<DocNode> nodes, Reflection.Variable variable)
        {
            // The signature is the variable name, followed by " : " and the type's text unless the
            // type is void.
            StringBuilder signatureBuilder = new StringBuilder();
            // write variable name
            signatureBuilder.Append(variable.Name);

            // write type, if any
            if (variable.TypeInfo.typeSpec != Computations.QValue.Types.QVT_VOID)
                signatureBuilder.AppendFormat(" : {0}", variable.TypeInfo.ToString());


            // Variables are recorded whether or not they carry a comment; a null comment makes
            // ExtractDescription return an empty string.
            DocNode node = new DocNode(
                DocNodeTypes.Property,
                docFileItem,
                variable.LineNumberRange,
                variable.Name
            );
            node.Author = currentAuthor;
            node.Category = String.IsNullOrEmpty(variable.DocumentationCategory) ? currentCategory : variable.DocumentationCategory;
            node.CodeSignature = signatureBuilder.ToString();
            node.NaturalDocsMarkup = variable.UserComment;
            nodes.Add(node);
            return node;
        }

        private DocNode ProcessFunctionDef(List<DocNode> nodes, Reflection.FunctionStructure function)
        {
            // A function is documented only when it has a user comment and is not concealed.
            if (function.UserComment != null && (function.Descriptor.flags & FunctionFlags.Concealed) == 0)
            {
                StringBuilder signatureBuilder = new StringBuilder();

                // The signature text is produced by the function structure itself and stored
                // unchanged.
                function.FormatFunctionSignature(signatureBuilder);

                DocNode node = new DocNode(
                    DocNodeTypes.Function,
                    docFileItem,
                    function.LineNumberRange,
                    function.Name)
                {
                    Author = currentAuthor,
                    Category = String.IsNullOrEmpty(function.DocumentationCategory) ? currentCategory : function.DocumentationCategory,
                    CodeSignature = signatureBuilder.ToString(),
                    NaturalDocsMarkup = function.UserComment
                };
                nodes.Add(node);
                return node;
            }
            return null;
        }

        private void ProcessComment(List<DocNode> nodes, Reflection.Comment comment)
        {
            // With multiline matching, any line of the comment of the form "Section: name" turns
            // the whole comment into a section node; for example "Section: Math.Vectors" gives a
            // section named "Math.Vectors" whose markup is the full comment text.
            Match sectionCommentMatch = sectionCommentRegex.Match(comment.CommentText);
            if (sectionCommentMatch.Success)
            {
                string sectionName = sectionCommentMatch.Groups["a"].Value;
                DocNode node = new DocNode(DocNodeTypes.Section, docFileItem, comment.LineNumberRange, sectionName)
                {
                    Author = currentAuthor,
                    Category = String.IsNullOrEmpty(comment.DocumentationCategory) ?
                                    currentCategory
                                    : comment.DocumentationCategory,
                    CodeSignature = String.Empty,
                    NaturalDocsMarkup = comment.CommentText
                };
                nodes.Add(node);
            }
            else
            {
                // try to find a function group comment
                sectionCommentMatch = functionGroupRegex.Match(comment.CommentText);
                // A line starting with "Functions:" marks a group comment; every line in the
                // comment of the form "name - description" then becomes a function node, so "abs -
                // absolute value" gives a node "abs" with that description. Names may contain only
                // letters, digits and underscores.
                if (sectionCommentMatch.Success)
                {
                    // x - description
                    //y() - desc
                    string functionGroup = sectionCommentMatch.Groups["a"].Value;
                    string functionsString = comment.CommentText.Substring(Math.Min(sectionCommentMatch.Index + sectionCommentMatch.Length + 1, comment.CommentText.Length));
                    // parse rest of the list
                    foreach (Match singleFunctionMatch in shortFunctionRegex.Matches(comment.CommentText))
                    {
                        string name = singleFunctionMatch.Groups["a"].Value;
                        string desc = singleFunctionMatch.Groups["b"].Value;

                        // Each listed function shares the comment's line range and has no
                        // signature; its markup is the single description line.
                        DocNode node = new DocNode(DocNodeTypes.Function, docFileItem, comment.LineNumberRange, name)
                        {
                            Author = currentAuthor,
                            Category = String.IsNullOrEmpty(comment.DocumentationCategory) ? currentCategory : comment.DocumentationCategory,
                            CodeSignature = String.Empty,
                            NaturalDocsMarkup = desc
                        };
                        nodes.Add(node);
                    }
                }
            }
        }

        private void AddAuthor(string authorName)
        {
            // Duplicates are detected by exact, case-sensitive comparison.
            if (!authors.Contains(authorName))
                authors.Add(authorName);
        }

        private DocIndex BuildIndex(List<DocFileItem> items)
        {
            DocIndex index = new DocIndex();
            // The root category node is the only ContentNode without a parent, which
            // BuildContentTable relies on to keep uncategorized nodes out of the root.
            index.ContentTable = new ContentNode("Quasar", string.Empty, DocNodeTypes.Category);
            index.IndexTable = new SortedDictionary<string, List<Hyperlink>>();
            index.FileTable = new List<string>(
                items.Where(p => p != null).Select(p => p.FileName)
                );

            // Index all structs and methods
            foreach (DocNode node in items.Where(d => d != null).SelectMany(d => d.Nodes))
            {
                // Every top-level node gets one entry in the content tree under its category path.
                Hyperlink hyperlink = node.MakePointer();
                BuildContentTable(index.ContentTable, node, node.Category, hyperlink);

                // Sections appear only in the content tree, never in the name index.
                if (node.NodeType != DocNodeTypes.Section)
                {
                    List<Hyperlink> pointers;
                    // The index is keyed by plain Name, so nodes with the same name in different
                    // files share one list of links.
                    if (!index.IndexTable.TryGetValue(node.Name, out pointers))
                    {
                        pointers = new List<Hyperlink>();
                        index.IndexTable.Add(node.Name, pointers);
                    }
                    pointers.Add(hyperlink);

                    if (node.childNodes != null)
                    {
                        foreach (var child in node.childNodes)
                        {
                            // Members are keyed by their dotted path, such as "Vec.len", so they
                            // do not collide with top-level names.
                            var path = child.Path.Replace('/', '.');
                            if (!index.IndexTable.TryGetValue(path, out pointers))
                            {
                                pointers = new List<Hyperlink>();
                                index.IndexTable.Add(path, pointers);
                            }
                            pointers.Add(child.MakePointer());
                        }
                    }
                }
            }

            // The delegate is declared before it is assigned so the lambda can call itself for
            // each child.
            Action<ContentNode> sort = null;

            sort = (node) =>
                {
                    if (node.children != null)
                    {
                        // Children are sorted by name at every level with String.CompareTo, which
                        // is culture-sensitive.
                        node.children.Sort((a, b) => a.name.CompareTo(b.name));
                        node.children.ForEach(sort);
                    }
                };
            sort(index.ContentTable);
            return index;
        }

        /// <summary>
        /// Consumes the category one '/'-separated segment per call; for "Math/Vectors" the first
        /// call descends into "Math", the second into "Vectors", and the third, with an empty
        /// category, adds the leaf.
        /// </summary>
        private ContentNode BuildContentTable(ContentNode contentNode, DocNode node, string category, Hyperlink pointer)
        {
            if (contentNode.children == null)
                contentNode.children = new List<ContentNode>();

            if (String.IsNullOrEmpty(category))
            {
                // A leaf is added only below a category node, not at the root, and only if no
                // child with the same name exists, so the first node with a given name in a
                // category wins.
                if (contentNode.parent != null && !contentNode.children.Any(p => p.name == pointer.NodeName))
                {
                    ContentNode newNode = new ContentNode(pointer.NodeName, node.ExtractDescription(), node.NodeType)
                    {
                        parent = contentNode,
                        pointer = pointer
                    };
                    contentNode.children.Add(newNode);

                    // A class's members become direct children of its entry, one level deep, each
                    // with its own link.
                    if (node.childNodes.Count > 0)
                    {
                        newNode.children = new List<ContentNode>();

                        foreach (var child in node.childNodes)
                        {
                            newNode.children.Add(new ContentNode(child.Name, child.ExtractDescription(), child.NodeType)
                            {
                                parent = newNode,
                                pointer = child.MakePointer()
                            });
                        }
                    }
                }

                return contentNode;
            }
            else
            {
                // extract first subnode name
                int nextNameIndex = category.IndexOf('/');
                // Without a '/' the whole remaining category is the segment.
                if (nextNameIndex < 0)
                    nextNameIndex = category.Length;

                string name = category.Substring(0, nextNameIndex);
                ContentNode childNode = contentNode.children.FirstOrDefault(n => n.name == name);
                if (childNode == null)
                {
                    // create child node
                    childNode = new ContentNode(name, string.Empty, DocNodeTypes.Category);
                    // The parent must be set before the link is built, because the link uses
                    // childNode.Path.
                    childNode.parent = contentNode;
                    childNode.pointer = new Hyperlink(childNode.Path, name, 0, HyperlinkTypes.CategoryLink);
                    contentNode.children.Add(childNode);
                }

                // The text after the first '/' is passed on, and a trailing '/' leaves an empty
                // category, so "Math/" ends at the "Math" node.
                return BuildContentTable(childNode, node,
                    nextNameIndex >= category.Length ? string.Empty : category.Substring(nextNameIndex + 1),
                    pointer);
            }
        }


        #region IEqualityComparer<DocNode> Members

        public bool Equals(DocNode x, DocNode y)
        {
            // Nodes are equal when their names match, regardless of file or type; a null argument
            // throws.
            return x.Name == y.Name;
        }

        public int GetHashCode(DocNode obj)
        {
            // A null Name throws here.
            return obj.Name.GetHashCode();
        }

        #endregion
    }
}
