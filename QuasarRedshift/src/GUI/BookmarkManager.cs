using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Redshift.Core;
using Mono.TextEditor;

namespace Quasar.Redshift.GUI
{
    public class BookmarkManager
    {
        public event EventHandler OnUpdateBookmarks;
        protected List<Bookmark> bookmarks = new List<Bookmark>();

        public BookmarkManager()
        {
            RegisterHandlers();
        }

        public IEnumerable<Bookmark> All {
            get { return bookmarks; }
        }

        /// <summary>
        /// This function returns true if there is a bookmark in the specified file at the specified line.
        /// </summary>
        /// <param name="fileName">The source file name.</param>
        /// <param name="lineNumber">The line number.</param>
        private bool IsBookmarkSet(string fileName, int lineNumber)
        {
            // Compares the line number live at the time of the call. Because bookmarks hold a
            // DocumentLine, a bookmark follows its line when edits move it.
            return bookmarks.Any(b => b.Filename == fileName && b.Line.LineNumber == lineNumber);
        }

        /// <summary>
        /// Activating this function toggles the bookmark at the specified line in the specified file.
        /// </summary>
        /// <param name="line">The source file line.</param>
        /// <param name="fileName">The source file name.</param>
        public Bookmark ToggleBookmark(DocumentLine line, string fileName)
        {
            Bookmark mark = null;
            int lineNumber = line.LineNumber;
            // Calling this twice on the same line removes the bookmark again. In that case the
            // method returns null.
            bool addBookmark = !IsBookmarkSet(fileName, lineNumber);
            // Remove all bookmarks in current file at the specified line number
            if (!addBookmark)
                bookmarks.RemoveAll(new Predicate<Bookmark>(b => b.Filename == fileName && b.Line.LineNumber == lineNumber));
            else {
                // Insert by order (list is kept sorted by bookmark line)
                int index = 0;
                // The list is sorted only by line number across all files, so bookmarks from
                // different files are mixed together. Edits that change line numbers can leave the
                // list out of order.
                while (index < bookmarks.Count && bookmarks[index].LineNumber < line.LineNumber)
                    index++;
                bookmarks.Insert(index, mark = new Bookmark(line, fileName));
            }
            // Listeners are told about both adding and removing. Clear raises the same event even
            // when the list is already empty.
            if (OnUpdateBookmarks != null)
                OnUpdateBookmarks(this, EventArgs.Empty);
            return mark;
        }

        public void Clear()
        {
            bookmarks.Clear();
            if (OnUpdateBookmarks != null)
                OnUpdateBookmarks(this, EventArgs.Empty);
        }

        public void RegisterHandlers()
        {
        }
    }

    /// <summary>
    /// Bookmark holds bookmark information (line and filename).
    /// </summary>
    public class Bookmark
    {
        public Bookmark(DocumentLine line, string filename)
        {
            this.Line = line;
            this.Filename = filename;
        }

        public DocumentLine Line { get; set; }

        public string Filename { get; private set; }

        public int LineNumber
        {
            get { return Line.LineNumber; }
        }

        public string Text;
    }
}
