namespace Pelritro.Jaltelio.Commissining.App.Utils.DataBinding
{
	/// <summary>
	/// Set up by a view to connect its controls to its view model; started by
	/// DataBindingExtensions.UseDataBinding.
	/// </summary>
	public interface IBindingAccessor
	{
		/// <summary>
		/// Adds the view's data and command bindings and pushes the first values.
		/// </summary>
		void InitializeDatabinding();
	}
}
