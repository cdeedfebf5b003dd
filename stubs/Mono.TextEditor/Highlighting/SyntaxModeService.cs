// Stands in for Mono.TextEditor.Highlighting.SyntaxModeService: the registry of syntax modes by mime type.
using System.Collections.Generic;

namespace Mono.TextEditor.Highlighting
{
	/// <summary>Maps mime types to syntax mode providers; TextDocument.MimeType looks its mode up here.</summary>
	public static class SyntaxModeService
	{
		static readonly Dictionary<string, SyntaxModeProvider> providers = new Dictionary<string, SyntaxModeProvider>();

		public static void InstallSyntaxMode(string mimeType, SyntaxModeProvider provider)
		{
			providers[mimeType] = provider;
		}

		public static bool IsValidSyntaxMode(string mimeType)
		{
			return mimeType != null && providers.ContainsKey(mimeType);
		}

		/// <summary>The syntax mode for the document, or null when none is installed for the mime type.</summary>
		public static SyntaxMode GetSyntaxMode(TextDocument document, string mimeType)
		{
			SyntaxModeProvider provider;
			return mimeType != null && providers.TryGetValue(mimeType, out provider) ? provider.Create(document) : null;
		}
	}
}
