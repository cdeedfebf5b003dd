/*
 * Holds the Previous and Next navigation actions for the error list; the constructor creates them
 * once with translated labels and icon ids, and the private setters keep the instances fixed.
 */
using Gdk;

using Gtk;

using Mono.Unix;

using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Actions
{
    public class ErrorListActions
    {
        public ErrorListActions()
        {
            PreviousError = new Action("Previous", Catalog.GetString("Previous"), null, "Icon.Navigate.Previous.png");
            NextError = new Action("Next", Catalog.GetString("Next"), null, "Icon.Navigate.Next.png");
        }

        public Action PreviousError
        {
            get;
            private set;
        }

        public Action NextError
        {
            get;
            private set;
        }
    }
}
