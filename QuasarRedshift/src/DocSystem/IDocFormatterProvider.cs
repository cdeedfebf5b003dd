using System;

namespace Quasar.Redshift.DocSystem
{
	/// <summary>
	/// The output of a <see cref="DocFormatter"/>: a page that takes text with named styles,
	/// links and tables (e.g. a Gtk.TextView, see <see cref="TextViewDocFormatterProvider"/>).
	/// </summary>
	public interface IDocFormatterProvider
	{
		/// <summary>Creates the named styles ("p", "heading", "monospace", "bullet" ...).</summary>
		void CreateTags();
		/// <summary>Empties the page.</summary>
		void ClearPage();
		void InsertTitle(string title);
		void NewLine();
		/// <summary>Starts a new line unless the page already ends with one.</summary>
		void MustStartOnNewLine();
		void InsertWithTagsByName(string text, params string[] tagNames);
		void Insert(string text);
		/// <summary>Inserts a link; <paramref name="page"/> is what clicking it opens (a Hyperlink or another target).</summary>
		void InsertLink(string text, object page);
		/// <summary>Inserts the table of the children of a content node.</summary>
		void InsertContentTable(ContentNode contentNode, Func<Hyperlink, bool> browseTo);
		/// <summary>Inserts the table of the members of a class node.</summary>
		void InsertClassMemberTable(DocNode node, Func<Hyperlink, bool> browseTo);
	}
}
