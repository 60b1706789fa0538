/*
 * A base form whose load and close overrides only defer to Form. It gives derived forms a
 * BindingManager that is created on first access and reused afterwards.
 */
using System.Windows.Forms;
using Pelritro.Jaltelio.Commissining.App.Utils.DataBinding;
using Pelritro.Jaltelio.Commissining.App.Utils.Extensions;

namespace Pelritro.Jaltelio.Commissining.App.Utils.Views
{
    public class ViewBase : Form
    {
		private BindingManager _bindingManager;

        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);
        }

        protected override void OnClosed(System.EventArgs e)
        {
            base.OnClosed(e);
        }

        protected BindingManager BindingManager
        {
	        get
	        {
	            // Created on first use, so a form that never binds never creates one.
	            if (_bindingManager.IsNull()) _bindingManager = new BindingManager();
                return _bindingManager;
            }
        }
    }
}
