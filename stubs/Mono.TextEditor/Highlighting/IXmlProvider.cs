// Stands in for Mono.TextEditor.Highlighting.IXmlProvider: a source of a syntax mode definition (XML).
using System.Xml;

namespace Mono.TextEditor.Highlighting
{
	public interface IXmlProvider
	{
		/// <summary>Opens the XML for reading.</summary>
		XmlReader Open();
	}
}
