// Stands in for Mono.TextEditor.Highlighting.ResourceXmlProvider: reads a syntax mode definition from an
// assembly's embedded resource (the IDE's Syntax.xml).
using System;
using System.IO;
using System.Reflection;
using System.Xml;

namespace Mono.TextEditor.Highlighting
{
	/// <summary>Opens an embedded XML resource of an assembly.</summary>
	public class ResourceXmlProvider
	{
		readonly Assembly assembly;
		readonly string manifestResourceName;

		public ResourceXmlProvider(Assembly assembly, string manifestResourceName)
		{
			this.assembly = assembly;
			this.manifestResourceName = manifestResourceName;
		}

		public XmlReader Open()
		{
			Stream stream = assembly.GetManifestResourceStream(manifestResourceName);
			if (stream == null)
				throw new InvalidOperationException("Resource '" + manifestResourceName + "' not found in " + assembly.GetName().Name + ".");
			return XmlReader.Create(stream);
		}
	}
}
