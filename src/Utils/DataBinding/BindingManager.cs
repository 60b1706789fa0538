using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Input;

namespace Pelritro.Jaltelio.Commissining.App.Utils.DataBinding
{
	/// <summary>
	/// Binds view model properties to control properties, and control events to view model
	/// commands, by reflection. A view model's PropertyChanged pushes the new value to the
	/// control (on the control's thread); a two-way binding also writes the control's value back
	/// when the control raises its "&lt;property&gt;Changed" event. Values are converted where the
	/// types differ (text and numbers, bools, colours); a value that cannot be converted is skipped.
	/// </summary>
	public class BindingManager
	{
		#region Members

		private readonly List<PropertyBinding> _bindings = new List<PropertyBinding>();

		#endregion

		#region Public methods

		/// <summary>
		/// Binds sourceProperty of the view model (an INotifyPropertyChanged) to targetProperty of
		/// the target. Nothing is pushed here: Refresh pushes the values once all the bindings are
		/// in place. Throws ArgumentException when a property, or the Changed event of a two-way
		/// target, does not exist.
		/// </summary>
		public void AddDataBinding(object source, string sourceProperty, object target, string targetProperty, BindingMode mode)
		{
			if (source == null) throw new ArgumentNullException(nameof(source));
			if (target == null) throw new ArgumentNullException(nameof(target));

			_bindings.Add(new PropertyBinding(source, sourceProperty, target, targetProperty, mode));
		}

		/// <summary>
		/// Runs the view model's ICommand property (CanExecute, then Execute with null) each time
		/// the control raises the event. The property is read at each event, so a lazily built
		/// command works.
		/// </summary>
		public void AddCommandBinding(object control, string eventName, object viewModel, string commandProperty)
		{
			if (control == null) throw new ArgumentNullException(nameof(control));
			if (viewModel == null) throw new ArgumentNullException(nameof(viewModel));

			PropertyAccess command = PropertyAccess.Find(viewModel.GetType(), commandProperty);
			if (command.Getter == null || !typeof(ICommand).IsAssignableFrom(command.PropertyType))
			{
				throw new ArgumentException("'" + commandProperty + "' is not a readable ICommand property of " + viewModel.GetType().Name + ".", nameof(commandProperty));
			}

			EventHandler handler = (sender, e) =>
			{
				var toRun = command.GetValue(viewModel) as ICommand;
				if (toRun != null && toRun.CanExecute(null))
				{
					toRun.Execute(null);
				}
			};

			if (!Subscribe(control, eventName, handler))
			{
				throw new ArgumentException("'" + eventName + "' is not an event of " + control.GetType().Name + ".", nameof(eventName));
			}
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

				if (_sourceProperty.Getter == null)
					throw new ArgumentException("'" + sourceProperty + "' is not a readable property of " + source.GetType().Name + ".", nameof(sourceProperty));
				if (_targetProperty.Setter == null)
					throw new ArgumentException("'" + targetProperty + "' is not a writable property of " + target.GetType().Name + ".", nameof(targetProperty));

				var notifier = source as INotifyPropertyChanged;
				if (notifier != null)
				{
					notifier.PropertyChanged += OnSourcePropertyChanged;
				}

				if (mode == BindingMode.TwoWay)
				{
					if (!Subscribe(target, targetProperty + "Changed", OnTargetChanged))
					{
						throw new ArgumentException("Two-way binding needs a " + targetProperty + "Changed event on " + target.GetType().Name + ".", nameof(targetProperty));
					}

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

				object value;
				object converted;
				try
				{
					value = _sourceProperty.GetValue(_source);
				}
				catch (TargetInvocationException ex)
				{
					Report("reading", _sourceProperty.Name, ex);
					return;
				}

				if (!ValueConverter.TryConvert(value, _targetProperty.PropertyType, out converted)) return;

				_pushing = true;
				try
				{
					SetTargetValue(converted);
				}
				catch (TargetInvocationException ex)
				{
					Report("setting", _targetProperty.Name, ex);
				}
				finally
				{
					_pushing = false;
				}
			}

			private void SetTargetValue(object value)
			{
				var list = _target as ListControl;
				if (list != null && _targetProperty.Name == "SelectedValue" && value == null)
				{
					// WinForms refuses a null key for a bound list: no value means no selection.
					list.SelectedIndex = -1;
					return;
				}

				var progressBar = _target as ProgressBar;
				if (progressBar != null && _targetProperty.Name == "Value" && value is int)
				{
					value = Math.Max(progressBar.Minimum, Math.Min(progressBar.Maximum, (int) value));
				}

				_targetProperty.SetValue(_target, value);
			}

			private void OnTargetChanged(object sender, EventArgs e)
			{
				if (_pushing || _writingBack) return;
				if (_sourceProperty.Setter == null || _targetProperty.Getter == null) return;
				if (StateComesFromParent()) return;

				object value;
				object converted;
				try
				{
					value = _targetProperty.GetValue(_target);
				}
				catch (TargetInvocationException ex)
				{
					Report("reading", _targetProperty.Name, ex);
					return;
				}

				// A list control with no selection gives null: a string property keeps its text.
				if (value == null && _sourceProperty.PropertyType == typeof(string)) return;
				if (!ValueConverter.TryConvert(value, _sourceProperty.PropertyType, out converted)) return;

				_writingBack = true;
				try
				{
					_sourceProperty.SetValue(_source, converted);
				}
				catch (TargetInvocationException ex)
				{
					Report("writing back", _sourceProperty.Name, ex);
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

			private void Report(string action, string property, TargetInvocationException ex)
			{
				Exception cause = ex.InnerException ?? ex;
				Console.WriteLine("BindingManager: error " + action + " " + property + " (" + _sourceProperty.Name + " -> "
				                  + _target.GetType().Name + "." + _targetProperty.Name + "): " + cause.Message);
			}
		}

		#endregion

		#region Reflection helpers

		/// <summary>
		/// Adds handler to the named event, adapted to the event's delegate type. False when the
		/// event does not exist.
		/// </summary>
		private static bool Subscribe(object target, string eventName, EventHandler handler)
		{
			EventInfo info = null;
			for (Type type = target.GetType(); type != null && info == null; type = type.BaseType)
			{
				info = type.GetEvent(eventName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
			}

			if (info == null) return false;

			Delegate typed = Delegate.CreateDelegate(info.EventHandlerType, handler.Target, handler.Method);
			info.AddEventHandler(target, typed);
			return true;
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

				if (access.PropertyType == null)
				{
					throw new ArgumentException("'" + name + "' is not a public property of " + type.Name + ".", nameof(name));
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

		#region Value conversion

		/// <summary>
		/// Converts a bound value to the type of the property it is written to.
		/// </summary>
		private static class ValueConverter
		{
			public static bool TryConvert(object value, Type type, out object result)
			{
				result = null;
				Type underlying = Nullable.GetUnderlyingType(type);

				if (value == null) return !type.IsValueType || underlying != null;

				Type target = underlying ?? type;
				if (target.IsInstanceOfType(value))
				{
					result = value;
					return true;
				}

				try
				{
					if (target == typeof(string))
					{
						result = ToText(value);
						return true;
					}

					var text = value as string;
					if (text != null) return TryParse(text.Trim(), target, out result);

					if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(target) && !target.IsEnum)
					{
						result = Convert.ChangeType(value, target, CultureInfo.CurrentCulture);
						return true;
					}

					TypeConverter converter = TypeDescriptor.GetConverter(target);
					if (converter.CanConvertFrom(value.GetType()))
					{
						result = converter.ConvertFrom(null, CultureInfo.CurrentCulture, value);
						return true;
					}

					converter = TypeDescriptor.GetConverter(value.GetType());
					if (converter.CanConvertTo(target))
					{
						result = converter.ConvertTo(null, CultureInfo.CurrentCulture, value, target);
						return true;
					}
				}
				catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException
				                           || ex is ArgumentException || ex is NotSupportedException)
				{
					// Not convertible: the caller skips the value.
				}

				result = null;
				return false;
			}

			private static string ToText(object value)
			{
				if (value is Color) return ColorTranslator.ToHtml((Color) value);

				var formattable = value as IFormattable;
				return formattable != null ? formattable.ToString(null, CultureInfo.CurrentCulture) : value.ToString();
			}

			private static bool TryParse(string text, Type target, out object result)
			{
				result = null;

				if (target == typeof(Color))
				{
					result = text.Length == 0 ? Color.Empty : ColorTranslator.FromHtml(text);
					return true;
				}

				if (target.IsEnum)
				{
					result = Enum.Parse(target, text, true);
					return true;
				}

				if (target == typeof(bool))
				{
					bool flag;
					if (!bool.TryParse(text, out flag)) return false;
					result = flag;
					return true;
				}

				if (IsNumeric(target))
				{
					decimal number;
					if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out number)
					    && !decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out number))
					{
						return false;
					}

					// "1.5" is not a whole number: an integer property keeps its value.
					if (IsInteger(target) && decimal.Truncate(number) != number) return false;

					result = Convert.ChangeType(number, target, CultureInfo.InvariantCulture);
					return true;
				}

				TypeConverter converter = TypeDescriptor.GetConverter(target);
				if (converter.CanConvertFrom(typeof(string)))
				{
					result = converter.ConvertFromString(null, CultureInfo.CurrentCulture, text);
					return true;
				}

				return false;
			}

			private static bool IsNumeric(Type type)
			{
				return IsInteger(type) || type == typeof(decimal) || type == typeof(double) || type == typeof(float);
			}

			private static bool IsInteger(Type type)
			{
				return type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte)
				       || type == typeof(uint) || type == typeof(ulong) || type == typeof(ushort) || type == typeof(sbyte);
			}
		}

		#endregion
	}
}
