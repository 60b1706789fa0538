namespace Pelritro.Jaltelio.Commissining.App.Utils.DataBinding
{
	/// <summary>
	/// Direction of a data binding between a view model property and a control property.
	/// </summary>
	public enum BindingMode
	{
		/// <summary>
		/// View model changes are pushed to the control only.
		/// </summary>
		OneWayToDestination,

		/// <summary>
		/// As OneWayToDestination, and control changes are written back to the view model.
		/// </summary>
		TwoWay
	}
}
