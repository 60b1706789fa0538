using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Input;

namespace Pelritro.Jaltelio.Commissining.App.Utils.DataBinding
{
	/// <summary>
	/// Binds view model properties to control properties, and control events to view model
	/// commands, by reflection. A view model's PropertyChanged pushes the new value to the
	/// control (on the control's thread); a two-way binding also writes the control's value back
	/// when the control raises its "&lt;property&gt;Changed" event.
	/// </summary>
	public class BindingManager
	{
		#region Members

		private readonly List<PropertyBinding> _bindings = new List<PropertyBinding>();

		#endregion

		#region Public methods

		/// <summary>
		/// Binds sourceProperty of the view model to targetProperty of the target. Nothing is pushed
		/// here: Refresh pushes the values once all the bindings are in place.
		/// </summary>
		public void AddDataBinding(object source, string sourceProperty, object target, string targetProperty, BindingMode mode)
		{
			_bindings.Add(new PropertyBinding(source, sourceProperty, target, targetProperty, mode));
		}

		/// <summary>
		/// Runs the view model's ICommand property each time the control raises the event. The
		/// property is read at each event, so a lazily built command works.
		/// </summary>
		public void AddCommandBinding(object control, string eventName, object viewModel, string commandProperty)
		{
			PropertyAccess command = PropertyAccess.Find(viewModel.GetType(), commandProperty);

			Subscribe(control, eventName, (sender, e) =>
			{
				var toRun = (ICommand) command.GetValue(viewModel);
				if (toRun.CanExecute(null))
				{
					toRun.Execute(null);
				}
			});
		}

		/// <summary>
		/// Pushes every bound view model value to its control, in the order the bindings were added.
		/// </summary>
		public void Refresh()
		{
			foreach (PropertyBinding binding in _bindings)
			{
				binding.Push();
			}
		}

		#endregion

		#region Property binding

		/// <summary>
		/// One view model property bound to one target property. The two flags keep a push from
		/// being written back, and a write-back from being pushed again to the same control.
		/// </summary>
		private class PropertyBinding
		{
			private readonly object _source;
			private readonly object _target;
			private readonly PropertyAccess _sourceProperty;
			private readonly PropertyAccess _targetProperty;
			private bool _pushing;
			private bool _writingBack;

			public PropertyBinding(object source, string sourceProperty, object target, string targetProperty, BindingMode mode)
			{
				_source = source;
				_target = target;
				_sourceProperty = PropertyAccess.Find(source.GetType(), sourceProperty);
				_targetProperty = PropertyAccess.Find(target.GetType(), targetProperty);

				((INotifyPropertyChanged) source).PropertyChanged += OnSourcePropertyChanged;

				if (mode == BindingMode.TwoWay)
				{
					Subscribe(target, targetProperty + "Changed", OnTargetChanged);

					// Mono's drop-down-list combo box changes its Text on a new selection without
					// raising TextChanged.
					if (target is ComboBox && targetProperty == "Text")
					{
						Subscribe(target, "SelectedIndexChanged", OnTargetChanged);
					}
				}
			}

			/// <summary>
			/// Sets the control property from the view model, marshalled to the control's thread.
			/// </summary>
			public void Push()
			{
				var control = _target as Control;
				if (control != null && control.InvokeRequired)
				{
					try
					{
						control.BeginInvoke((MethodInvoker) PushNow);
					}
					catch (Exception ex) when (ex is InvalidOperationException || ex is ObjectDisposedException)
					{
						// The control has gone (form closed) before the change arrived.
					}
					return;
				}

				PushNow();
			}

			private void OnSourcePropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				if (_writingBack) return;

				if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == _sourceProperty.Name)
				{
					Push();
				}
			}

			private void PushNow()
			{
				var control = _target as Control;
				if (control != null && (control.IsDisposed || control.Disposing)) return;

				object value = _sourceProperty.GetValue(_source);

				_pushing = true;
				try
				{
					var list = _target as ListControl;
					if (list != null && _targetProperty.Name == "SelectedValue" && value == null)
					{
						// WinForms refuses a null key for a bound list: no value means no selection.
						list.SelectedIndex = -1;
					}
					else
					{
						_targetProperty.SetValue(_target, value);
					}
				}
				finally
				{
					_pushing = false;
				}
			}

			private void OnTargetChanged(object sender, EventArgs e)
			{
				if (_pushing || _writingBack) return;
				if (_sourceProperty.Setter == null) return;
				if (StateComesFromParent()) return;

				object value = _targetProperty.GetValue(_target);

				// A list control with no selection gives null: a string property keeps its text.
				if (value == null && _sourceProperty.PropertyType == typeof(string)) return;

				_writingBack = true;
				try
				{
					_sourceProperty.SetValue(_source, value);
				}
				finally
				{
					_writingBack = false;
				}
			}

			/// <summary>
			/// Visible and Enabled also read false while the parent is hidden or disabled; that is
			/// not the control's own state, so it is not written back.
			/// </summary>
			private bool StateComesFromParent()
			{
				var control = _target as Control;
				if (control == null || control.Parent == null) return false;

				if (_targetProperty.Name == "Visible") return !control.Parent.Visible;
				if (_targetProperty.Name == "Enabled") return !control.Parent.Enabled;
				return false;
			}
		}

		#endregion

		#region Reflection helpers

		/// <summary>
		/// Adds handler to the named event, adapted to the event's delegate type.
		/// </summary>
		private static void Subscribe(object target, string eventName, EventHandler handler)
		{
			EventInfo info = null;
			for (Type type = target.GetType(); type != null && info == null; type = type.BaseType)
			{
				info = type.GetEvent(eventName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
			}

			Delegate typed = Delegate.CreateDelegate(info.EventHandlerType, handler.Target, handler.Method);
			info.AddEventHandler(target, typed);
		}

		/// <summary>
		/// Getter and setter of a public instance property, each taken from the most derived
		/// declaration that has it (a property hidden with 'new' or overridden with one accessor
		/// still resolves).
		/// </summary>
		private class PropertyAccess
		{
			public string Name { get; private set; }
			public Type PropertyType { get; private set; }
			public MethodInfo Getter { get; private set; }
			public MethodInfo Setter { get; private set; }

			public static PropertyAccess Find(Type type, string name)
			{
				var access = new PropertyAccess { Name = name };
				for (Type t = type; t != null; t = t.BaseType)
				{
					PropertyInfo info = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
					if (info == null || info.GetIndexParameters().Length > 0) continue;

					if (access.PropertyType == null) access.PropertyType = info.PropertyType;
					if (info.PropertyType != access.PropertyType) continue;
					if (access.Getter == null) access.Getter = info.GetGetMethod();
					if (access.Setter == null) access.Setter = info.GetSetMethod();
				}

				return access;
			}

			public object GetValue(object instance)
			{
				return Getter.Invoke(instance, null);
			}

			public void SetValue(object instance, object value)
			{
				Setter.Invoke(instance, new[] { value });
			}
		}

		#endregion
	}
}
