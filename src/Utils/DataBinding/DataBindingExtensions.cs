using System.Windows.Forms;

namespace Pelritro.Jaltelio.Commissining.App.Utils.DataBinding
{
	/// <summary>
	/// Lets a form start the bindings of its accessor.
	/// </summary>
	public static class DataBindingExtensions
	{
		/// <summary>
		/// Starts the accessor's bindings on the form; called once, after InitializeComponent.
		/// </summary>
		public static void UseDataBinding(this Form form, IBindingAccessor accessor)
		{
			accessor.InitializeDatabinding();
		}
	}
}
