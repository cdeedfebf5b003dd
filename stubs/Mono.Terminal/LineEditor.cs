// Stands in for Mono.Terminal.LineEditor (Mono's getline.cs): writes the prompt and reads one line from the
// console, with the console's own line editing; no history file and no tab completion.
using System;

namespace Mono.Terminal
{
	/// <summary>Reads lines typed at the console after a prompt.</summary>
	public class LineEditor
	{
		readonly string name;

		/// <summary>Creates an editor; the name identifies the application that reads.</summary>
		public LineEditor(string name)
		{
			this.name = name;
		}

		/// <summary>The application name given to the constructor.</summary>
		public string Name { get { return name; } }

		/// <summary>Whether a tab typed at the start of a line asks for completion (else it inserts a tab).</summary>
		public bool TabAtStartCompletes { get; set; }

		/// <summary>
		/// Writes the prompt and the initial text, then reads the rest of the line. Returns the initial text
		/// followed by what was typed, or null at the end of the input.
		/// </summary>
		public string Edit(string prompt, string initial)
		{
			Console.Write(prompt);
			if (!string.IsNullOrEmpty(initial))
				Console.Write(initial);
			string line = Console.ReadLine();
			if (line == null)
				return null;
			return (initial ?? string.Empty) + line;
		}
	}
}
