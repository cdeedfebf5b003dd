namespace Quasar.Redshift.GUI
{
	/// <summary>
	/// A tree row that gives the plain text of each of its columns, for CSV export and cell
	/// tooltips (see GtkExtensions.ExportCSV and SetupAutoTooltips).
	/// </summary>
	public interface IColumnText
	{
		string GetColumnText(int col);
	}
}
