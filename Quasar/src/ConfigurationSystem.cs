/*
 * Loads XML settings files into named groups of string values, keeps them in one process-wide
 * container and writes changes back to disk. LoadConfigurationFile picks a file path, seeds the
 * file from a common copy or an embedded resource when it is missing, parses it with
 * ParseConfigurationXml, then merges in keys from the embedded template and, when newer, from the
 * common copy. The parsed group objects are added both to the static Groups and to the
 * ConfigFile's own container, so a write through either one changes the same data.
 * SaveConfigurationFile then edits the on-disk XML in place. SettingsValue wraps each stored
 * string and converts it to int, double or bool on demand, throwing when parsing fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using Quasar.Computations;
using System.Linq;

namespace Quasar
{
    public static class ConfigurationSystem
    {
        #region Config container data

        /// <summary>
        /// Filled by every LoadConfigurationFile(assembly, ...) call; a group loaded later replaces
        /// an earlier one of the same name. The single-argument loader does not add to it.
        /// </summary>
        public static readonly SettingsGroupContainer Groups = new SettingsGroupContainer();

        /// <summary>
        /// Yields null rather than throwing when no loaded file defined this group, because the
        /// container indexer uses TryGetValue.
        /// </summary>
        public static SettingsGroup Runtime
        {
            get { return Groups["Runtime"]; }
        }

        public static SettingsGroup Compiler
        {
            get { return Groups["Compiler"]; }
        }

        public static SettingsGroup Redshift
        {
            get { return Groups["Redshift"]; }
        }

        public static SettingsGroup SuperNova
        {
            get { return Groups["SuperNova"]; }
        }

        /// <summary>
        /// Ties a set of parsed groups to the disk file they are saved to and to the embedded
        /// resource used as their template.
        /// </summary>
        public class ConfigFile
        {
            #region Members

            public SettingsGroupContainer Groups = new SettingsGroupContainer();

            /// <summary>
            /// Set to true by each SettingsGroup indexer write, including the writes made while
            /// parsing; Save neither checks nor resets it.
            /// </summary>
            internal bool isDirty;

            /// <summary>
            /// Save reloads this path and overwrites it, so a file holding a quasar/config element
            /// must exist there.
            /// </summary>
            public string path;
            /// <summary>
            /// Built as "&lt;resourcePath&gt;.&lt;fileName&gt;"; stays null for files opened
            /// through the single-argument loader.
            /// </summary>
            public string resourceName;
            public Assembly containingAssembly;

            #endregion

            #region Functions

            public void Save()
            {
                // Writes every group of this file, whether or not it changed.
                SaveConfigurationFile(this);
            }

            #endregion
        }

        #endregion

        #region Settings low level type

        /// <summary>
        /// Holds a setting's raw string and the key it came from; the key is used only in
        /// conversion error messages. A default instance, as handed out by a failed TryGetValue,
        /// has a null string and a null key.
        /// </summary>
        public struct SettingsValue
        {
            #region Properties

            private readonly string keyName;

            private readonly string value;

            #endregion

            #region Methods

            public SettingsValue(string keyName, string value)
            {
                this.value = value;
                this.keyName = keyName;
            }

            public SettingsValue(string value)
            {
                this.value = value;
                keyName = null;
            }

            /// <summary>
            /// The number and bool constructors use ToString with the current culture. Bool becomes
            /// "True" or "False", which bool.TryParse reads back; a double such as 1.5 may become
            /// "1,5" under a comma-decimal culture, and double.TryParse reads it back only under
            /// that same culture.
            /// </summary>
            public SettingsValue(int value)
            {
                this.value = value.ToString();
                keyName = null;
            }

            public SettingsValue(double value)
            {
                this.value = value.ToString();
                keyName = null;
            }

            public SettingsValue(bool value)
            {
                this.value = value.ToString();
                keyName = null;
            }

            #endregion

            #region Functions

            public override string ToString()
            {
                return value;
            }

            /// <summary>
            /// Example: "42" gives 42, while "4.0", "" or null throw an InvalidOperationException
            /// that names the key.
            /// </summary>
            public int ToInt()
            {
                int i;

                if (!int.TryParse(value, out i))
                    throw new InvalidOperationException(
                        string.Format("Configuration key '{0}' does not have the correct datatype (expected: 'int')!", keyName));

                return i;
            }

            public double ToDouble()
            {
                double d;

                if (!double.TryParse(value, out d))
                    throw new InvalidOperationException(
                        string.Format("Configuration key '{0}' does not have the correct datatype (expected: 'double')!", keyName));

                return d;
            }

            /// <summary>
            /// bool.TryParse ignores case but accepts only true or false, so "1" or "yes" throws.
            /// </summary>
            public bool ToBool()
            {
                bool b;

                if (!bool.TryParse(value, out b))
                    throw new InvalidOperationException(string.Format(
                        "Configuration key '{0}' does not have the correct datatype (expected: 'boolean')!", keyName));

                return b;
            }

            public static implicit operator string(SettingsValue val)
            {
                return val.value;
            }

            /// <summary>
            /// Because this conversion is implicit, a plain assignment such as `int n =
            /// group["X"];` can throw when the text is not an integer.
            /// </summary>
            public static implicit operator int(SettingsValue val)
            {
                return val.ToInt();
            }

            public static implicit operator double(SettingsValue val)
            {
                return val.ToDouble();
            }

            public static implicit operator bool(SettingsValue val)
            {
                return val.ToBool();
            }

            /// <summary>
            /// The conversions from primitives let callers write `group["X"] = 5;`, which stores
            /// the string "5".
            /// </summary>
            public static implicit operator SettingsValue(string val)
            {
                return new SettingsValue(val);
            }

            public static implicit operator SettingsValue(int val)
            {
                return new SettingsValue(val);
            }

            public static implicit operator SettingsValue(double val)
            {
                return new SettingsValue(val);
            }

            public static implicit operator SettingsValue(bool val)
            {
                return new SettingsValue(val);
            }

            #endregion
        }

        #endregion

        #region Settings group

        /// <summary>
        /// One named group of key-to-string pairs. Enumerating it yields only the keys, in
        /// dictionary order. configFile must be set before the setter is used, because the setter
        /// marks that file dirty.
        /// </summary>
        public class SettingsGroup : IEnumerable<string>
        {
            #region Members

            private readonly Dictionary<string, string> values = new Dictionary<string, string>();

            public string groupName;
            public ConfigurationSystem.ConfigFile configFile;

            #endregion

            #region Properties

            /// <summary>
            /// A missing key throws an ApplicationException that names the file, key and group;
            /// optional keys should go through TryGetValue. The setter stores value.ToString(),
            /// which is null for a default SettingsValue.
            /// </summary>
            public SettingsValue this[string key]
            {
                get
                {
                    string val;
                    if (!values.TryGetValue(key, out val))
                        throw new ApplicationException(
                            string.Format("Configuration file '{0}' is missing a value for key '{1}' in group '{2}'!", configFile.path, key, groupName));

                    return new SettingsValue(key, val);
                }
                set
                {
                    values[key] = value.ToString();
                    configFile.isDirty = true;
                }
            }

            #endregion

            #region Functions

            /// <summary>
            /// Tries to get the settings value with a certain key value.
            /// </summary>
            public bool TryGetValue(string key, out SettingsValue value)
            {
                string val;
                if (!values.TryGetValue(key, out val))
                {
                    // On a miss the out value is a default SettingsValue, whose string and key are
                    // both null.
                    value = new SettingsValue();
                    return false;
                }

                value = new SettingsValue(key, val);
                return true;
            }

            public void Save()
            {
                configFile.Save();
            }

            /// <summary>
            /// The copy gets the values only; its groupName and configFile stay null.
            /// </summary>
            public SettingsGroup Copy()
            {
                var cpy = new SettingsGroup();
                cpy.Restore(this);

                return cpy;
            }

            /// <summary>
            /// Replaces every value with src's. It writes to the dictionary directly, bypassing the
            /// indexer, so the file is not marked dirty.
            /// </summary>
            public void Restore(SettingsGroup src)
            {
                values.Clear();
                foreach (var pair in src.values)
                    values[pair.Key] = pair.Value;
            }

            #region IEnumerable<string> Members

            public IEnumerator<string> GetEnumerator()
            {
                return values.Keys.GetEnumerator();
            }

            #endregion

            #region IEnumerable Members

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return values.Keys.GetEnumerator();
            }

            #endregion

            #endregion
        }

        #endregion

        #region Settings group list

        /// <summary>
        /// Groups are keyed by groupName; Add overwrites an entry with the same name, and the
        /// indexer returns null for unknown names.
        /// </summary>
        public class SettingsGroupContainer : IEnumerable<SettingsGroup>
        {
            #region Members

            private Dictionary<string, SettingsGroup> groups = new Dictionary<string, SettingsGroup>();

            #endregion

            #region Properties

            public SettingsGroup this[string key]
            {
                get
                {
                    SettingsGroup grp = null;
                    groups.TryGetValue(key, out grp);
                    return grp;
                }
            }
            #endregion

            #region Functions

            internal void Add(SettingsGroup group)
            {
                groups[group.groupName] = group;
            }

            internal void AddRange(IEnumerable<SettingsGroup> groups)
            {
                foreach (var g in groups)
                    Add(g);
            }

            public bool Contains(string p)
            {
                return groups.ContainsKey(p);
            }

            #region IEnumerable Members

            public IEnumerator<SettingsGroup> GetEnumerator()
            {
                return groups.Values.GetEnumerator();
            }

            #endregion

            #region IEnumerable Members

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return groups.Values.GetEnumerator();
            }

            #endregion

            #endregion
        }

        #endregion

        #region Loading and handling of configurations

        public static ConfigFile LoadConfigurationFile(Assembly containingAssembly, string resourcePath, string fileName, ISettingMergeProvider mergeProvider = null)
        {
            #region Find the correct path

            // The directory next to the assembly is tried first. If the file is not there and an
            // application directory exists, the path switches to that directory even when the file
            // is missing there too, and the file is then created at that path.
            var path = Path.Combine(RuntimeSystem.GetAssemblyDir(), fileName);
            if (!File.Exists(path))
            {
                var appdir = RuntimeSystem.GetApplicationDir();
                if (appdir != null)
                    path = Path.Combine(appdir, fileName);
            }

            var configFile = new ConfigFile
            {
                containingAssembly = containingAssembly,
                resourceName = string.Format("{0}.{1}", resourcePath, fileName),
                path = path
            };

            var doSettingsMerge = true;
            var configUpdated = false;

            var commonPath = Path.Combine(RuntimeSystem.GetCommonDir(), fileName);

            #endregion

            #region Copy file from assembly if needed

            // A missing file is seeded from the common directory when a copy exists there,
            // otherwise from the embedded resource; a missing resource throws.
            if (!File.Exists(configFile.path))
            {
                if (File.Exists(commonPath))
                {
                    File.Copy(commonPath, configFile.path);
                }
                else
                {
                    var assemblyStream = configFile.containingAssembly.GetManifestResourceStream(configFile.resourceName);
                    if (assemblyStream == null)
                        throw new ApplicationException(string.Format(
                            "Config file '{0}' is not stored internally!", fileName));

                    var internalConfigReader = new StreamReader(assemblyStream);
                    var configFileWriter = File.CreateText(configFile.path);

                    configFileWriter.Write(internalConfigReader.ReadToEnd());

                    configFileWriter.Close();
                    internalConfigReader.Close();
                }

                // A freshly seeded file skips merging, but configUpdated forces a save so the file
                // is rewritten through SaveConfigurationFile.
                doSettingsMerge = false;
                configUpdated = true;
            }

            #endregion

            var file = new XmlDocument { XmlResolver = null };
            file.Load(configFile.path);

            var groups = ParseConfigurationXml(file, configFile);

            // Keys are added from the embedded template first, with no merge provider, so existing
            // local values are kept. The common copy is merged only when its write time is later
            // than the local file's, and only that pass lets mergeProvider override existing
            // values.
            if (doSettingsMerge)
            {
                var assemblyStream = configFile.containingAssembly.GetManifestResourceStream(configFile.resourceName);
                if (assemblyStream == null)
                    throw new ApplicationException(string.Format("Config file '{0}' is not stored internally!", fileName));

                var internalConfigReader = new StreamReader(assemblyStream);
                var internalConfigFile = new XmlDocument { XmlResolver = null };
                internalConfigFile.Load(assemblyStream);

                MergeSettings(internalConfigFile, configFile, groups, ref configUpdated, null);

                internalConfigReader.Close();

                // Example: a common file written after the local one is merged. If that adds or
                // changes anything, the save below gives the local file a newer write time, so the
                // common file is not merged again until it changes.
                if (File.Exists(commonPath) && File.GetLastWriteTimeUtc(commonPath) > File.GetLastWriteTimeUtc(configFile.path))
                {
                    internalConfigFile = new XmlDocument { XmlResolver = null };
                    internalConfigFile.Load(commonPath);

                    MergeSettings(internalConfigFile, configFile, groups, ref configUpdated, mergeProvider);
                }
            }

            // The same SettingsGroup objects go into both containers, so a change through either
            // one is visible in the other.
            Groups.AddRange(groups);     // Append global container
            configFile.Groups.AddRange(groups);

            // Saves only when a file was seeded or a merge added or changed a value.
            if (configUpdated)
                SaveConfigurationFile(configFile);

            return configFile;
        }

        /// <summary>
        /// Template groups missing locally are appended whole. Inside a shared group, a missing key
        /// is copied over, and an existing key is replaced only when the provider returns true.
        /// Example: local Runtime{A=1} and template Runtime{A=2,B=3} with no provider gives
        /// Runtime{A=1,B=3}, with updated set to true.
        /// </summary>
        private static void MergeSettings(XmlDocument templateDoc, ConfigFile configFile, ICollection<SettingsGroup> newGroups, ref bool updated, ISettingMergeProvider mergeProvider)
        {
            var srcGroups = ParseConfigurationXml(templateDoc, configFile);

            // Merge settings
            foreach (var grp in srcGroups)
            {
                var tgtGroup = newGroups.FirstOrDefault(g => g.groupName == grp.groupName);

                if (tgtGroup == null)
                {
                    newGroups.Add(grp);
                    continue;
                }

                foreach (var setting in grp)
                {
                    SettingsValue tgtValue;

                    if (!tgtGroup.TryGetValue(setting, out tgtValue))
                    {
                        tgtGroup[setting] = grp[setting];
                        updated = true;
                    }
                    else if (mergeProvider != null && mergeProvider.Merge(setting, ref tgtValue, grp[setting]))
                    {
                        tgtGroup[setting] = tgtValue;
                        updated = true;
                    }
                }
            }
        }


        /// <summary>
        /// Merge returns true to have dstValue, which it may rewrite through the ref parameter,
        /// stored in place of the existing value; returning false keeps the existing value.
        /// </summary>
        public interface ISettingMergeProvider
        {
            bool Merge(string key, ref SettingsValue dstValue, SettingsValue srcValue);
        }

        /// <summary>
        /// Loads a configuration file into the global application memory
        /// </summary>
        public static ConfigFile LoadConfigurationFile(string fileName)
        {
            // A missing file yields null instead of an exception.
            if (!File.Exists(fileName))
                return null;

            var file = new XmlDocument { XmlResolver = null };
            file.Load(fileName);

            // This ConfigFile has no assembly or resource name, and its groups are not added to
            // the global Groups.
            var ret = new ConfigFile { path = fileName };
            ret.Groups.AddRange(ParseConfigurationXml(file, ret));
            return ret;
        }

        #endregion

        #region XML and config file parsing

        /// <summary>
        /// Expands some global variables within the configuration files.
        /// </summary>
        private static string ExpandVariables(string input, ConfigFile configFile)
        {
            // Replaces each ${NAME} with a directory path and throws on unknown names. The regex
            // is rerun on the whole rebuilt string after each replacement, so
            // "${CACHE_DIR}/kernels" becomes the cache directory followed by "/kernels", and any
            // ${...} text inside an expansion is expanded as well. The lazy .+? makes "${A}x${B}"
            // match "A" first.
            var regEx = new Regex(@"\$\{(.+?)\}");
            var match = regEx.Match(input);

            while (match.Success)
            {
                var p = match.Groups[1].Value;

                string expanded;
                switch (p)
                {
                    case "APP_DIR":
                        expanded = RuntimeSystem.GetApplicationDir();
                        break;
                    case "ASSEMBLY_DIR":
                        expanded = RuntimeSystem.GetAssemblyDir();
                        break;
                    // Starts from the directory holding the assembly. When that directory's name
                    // matches the Debug/Release pattern and its parent's name matches the x86/x64
                    // pattern, it climbs three levels: proj/bin/x64/Release becomes proj.
                    case "PROJECT_DIR":
                        var file = new FileInfo(configFile.containingAssembly.Location);
                        var dir = file.Directory;

                        // Are we in the outputdir?
                        var regex = new Regex("^Debug|Release$");
                        var regex2 = new Regex("^x86|x64$");
                        if (regex.IsMatch(file.Directory.Name) &&
                            regex2.IsMatch(file.Directory.Parent.Name))
                            dir = file.Directory.Parent.Parent.Parent;

                        expanded = dir.FullName;
                        break;
                    case "CACHE_DIR":
                        expanded = RuntimeSystem.GetCacheDir();
                        break;
                    case "USER_HOME_DIR":
                        expanded = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                        break;
                    default:
                        throw new InvalidOperationException(string.Format("Invalid configuration variable '{0}')!", p));
                }

                // Splices the expansion in place of the whole ${...} token, braces included.
                input = input.Substring(0, match.Index) + expanded + input.Substring(match.Index + match.Length);

                match = regEx.Match(input);
            }

            return input;
        }

        /// <summary>
        /// Fixes a path string for the current platform.
        /// </summary>
        private static string FixPath(string path)
        {
            // Handle windows paths
            switch (RuntimeSystem.Platform)
            {
                // On Windows '/' becomes the native separator, and on Unix or MacOS '\' does;
                // example: "a\b" becomes "a/b" on Unix. Other platforms get the path unchanged.
                case RuntimeSystem.Platforms.Windows:
                    return path.Replace('/', Path.DirectorySeparatorChar);
                case RuntimeSystem.Platforms.Unix:
                case RuntimeSystem.Platforms.MacOS:
                    return path.Replace('\\', Path.DirectorySeparatorChar);
            }

            return path;
        }

        /// <summary>
        /// Expects quasar/config/group elements with a name attribute, each holding setting
        /// elements with a name, an optional type and one or more value children.
        /// </summary>
        private static List<SettingsGroup> ParseConfigurationXml(XmlDocument document, ConfigFile configFile)
        {
            var groups = new List<SettingsGroup>();

            var nodes = document.SelectNodes("quasar/config/group");
            foreach (XmlElement n in nodes)
            {
                // GetAttribute returns an empty string when the attribute is absent, so an unnamed
                // group is stored under "".
                var grpName = n.GetAttribute("name");

                var grp = new SettingsGroup { groupName = grpName, configFile = configFile };
                groups.Add(grp);

                var inputList = n.SelectNodes("setting");
                foreach (XmlElement entry in inputList)
                {
                    var key = entry.GetAttribute("name");

                    var settingType = entry.GetAttribute("type");

                    var value = string.Empty;

                    // Several value elements are joined with ';' after variable expansion;
                    // example: <value>a</value><value>b</value> gives "a;b". A setting with no
                    // value elements gets an empty string.
                    var valueList = entry.SelectNodes("value");

                    for (var i = 0; i < valueList.Count; i++)
                    {
                        if (i > 0)
                            value += ";";

                        value += ExpandVariables(valueList[i].InnerText, configFile);
                    }


                    // "path" is the only accepted type, and FixPath runs on the joined string; any
                    // other non-empty type throws.
                    if (!string.IsNullOrEmpty(settingType))
                    {
                        switch (settingType)
                        {
                            case "path":
                                value = FixPath(value);
                                break;
                            default:
                                throw new InvalidOperationException(string.Format("Unknown setting type '{0}')!", settingType));
                        }
                    }

                    // Values are trimmed. A setting name that appears twice in a group keeps the
                    // later value.
                    grp[key] = value.Trim();
                }
            }

            return groups;
        }

        /// <summary>
        /// Commits a config file.
        /// </summary>
        internal static void SaveConfigurationFile(ConfigFile configFile)
        {
            // The file is reloaded from disk and edited in place. Missing group nodes are added.
            var file = new XmlDocument { XmlResolver = null };
            // Reloads the file instead of building new XML, so comments, types and elements not
            // touched below survive.
            file.Load(configFile.path);

            foreach (var grp in configFile.Groups)
            {
                // Groups are found by their name attribute; a group missing from the file is
                // appended under quasar/config.
                var grpNode = (XmlElement)file.SelectSingleNode(string.Format("quasar/config/group[@name=\"{0}\"]", grp.groupName));

                if (grpNode == null)
                {
                    grpNode = file.CreateElement("group");
                    grpNode.SetAttribute("name", grp.groupName);
                    file.SelectSingleNode("quasar/config").AppendChild(grpNode);
                }

                foreach (var entry in grp)
                {
                    var entryNode = (XmlElement)grpNode.SelectSingleNode(string.Format("setting[@name=\"{0}\"]", entry));

                    if (entryNode != null)
                    {
                        var valueList = entryNode.SelectNodes("value");

                        // Settings whose stored text still yields the same value are left untouched.
                        var current = string.Join(";", valueList.Cast<XmlNode>().Select(v => ExpandVariables(v.InnerText, configFile)).ToArray());
                        // The stored text is rebuilt the same way parsing built it (expand, join,
                        // path fix, trim) and compared with the in-memory value. An unchanged
                        // setting therefore keeps its original text, including unexpanded ${...}
                        // variables.
                        if (entryNode.GetAttribute("type") == "path")
                            current = FixPath(current);
                        if (current.Trim() == grp[entry].ToString())
                            continue;

                        // A changed setting is reduced to its first value element, which then
                        // receives the whole stored string; that string is already expanded, so
                        // any variables in it are written out as literal paths.
                        for (int i = valueList.Count - 1; i >= 1; i--)
                            valueList[i].ParentNode.RemoveChild(valueList[i]);

                        valueList[0].InnerText = grp[entry].ToString();
                    }
                    else
                    {
                        // A new setting is written with a single value element and no type
                        // attribute.
                        entryNode = file.CreateElement("setting");
                        entryNode.SetAttribute("name", entry);

                        var valnode = file.CreateElement("value");
                        valnode.InnerText = grp[entry].ToString();
                        entryNode.AppendChild(valnode);

                        grpNode.AppendChild(entryNode);
                    }
                }
            }

            file.Save(configFile.path);
        }

        #endregion
    }
}
