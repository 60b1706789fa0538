namespace Pelritro.Jaltelio.Commissining.App.Utils
{
	/// <summary>
	/// Outcome of a search typed into the pump code combo box.
	/// </summary>
	public enum cmbSearchResult
	{
		NoMatch,
		PartialMatch,
		ExactMatch,
		MassiveMatch
	}
}
