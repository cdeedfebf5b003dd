/*
 * Shows debugger values that hold type information. CanHandle accepts only default visualizer
 * requests for QVT_TYPEINFO values. CreateWidget builds a private Display and fills it through
 * UpdateWidget, which sets Expression and then Data. Setting Data releases the previous
 * ref-countable value and rebuilds both labels. When the type's definition module is found in the
 * current debugger session, the lower label lists the module, line, marshalling flag and size, and
 * clicking it opens that source file.
 */
using System;
using System.Text;
using Gtk;
using Quasar.Computations;
using Quasar.TypeSystem;
using Quasar.Compiler;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Visualization
{
	public class TypeVisualizer : IVisualizer
	{
		public TypeVisualizer ()
		{
		}

		#region IVisualizer implementation

		public bool CanHandle (QValue data, VisualizerTypes type)
		{
			return type == VisualizerTypes.Default && data.type == QValue.Types.QVT_TYPEINFO;
		}

		public Widget CreateWidget (QValue data, string expression, QObject propertyBag)
		{
			var widget = CreateWidget ();
			this.UpdateWidget (widget, data, expression);
			return widget;
		}

		/// <summary>
		/// Returns false when the widget is not a Display, for example one built by another
		/// visualizer, so the caller knows nothing was updated.
		/// </summary>
		public bool UpdateWidget (Widget widget, QValue data, string expression)
		{
			var display = widget as Display;
			if (display == null)
				return false;

			display.Expression = expression;
			display.Data = data;
			return true;
		}

		#endregion

		private Widget CreateWidget ()
		{
			return new Display ();
		}

		private class Display : VBox
		{
			/// <summary>
			/// textView holds the type signature, and label holds the clickable definition details.
			/// </summary>
			private Label textView, label;
			private QValue data;
			private string sourceFileName;
			private LineNumberRange lineNumber;

			public Display ()
			{
				this.textView = new Label () { Xalign = 0, LineWrap = true, LineWrapMode = Pango.WrapMode.Word };
				this.label = new Label () { Xalign = 0 };
				var eventBox = new EventBox ();
				eventBox.Add (label);

				// A Label has no window of its own, so it is wrapped in an EventBox, and the
				// button-press mask is enabled on that box to receive clicks.
				eventBox.Events |= Gdk.EventMask.ButtonPressMask;
				eventBox.ButtonPressEvent += eventBox_ButtonPressEvent;

				this.PackStart (this.textView, false, false, 4);
				this.PackStart (eventBox, false, false, 4);
			}

			void eventBox_ButtonPressEvent (object o, ButtonPressEventArgs args)
			{
				// sourceFileName is set only once a definition's module is found, so clicks before
				// that do nothing. The file opens at the end line of the range.
				if (!string.IsNullOrEmpty (sourceFileName))
					RedshiftCore.Workspace.OpenDocument (sourceFileName, (int)lineNumber.end, true);
			}

			#region implemented abstract members of Widget

			/// <summary>
			/// Assigning through the Data setter releases the held value when the widget is
			/// destroyed.
			/// </summary>
			protected override void OnDestroyed ()
			{
				Data = QValue.Empty;
			}

			#endregion

			public string Expression {
				get;
				set;
			}

			public QValue Data {
				get { return data; }
				set {
					// The previous value's reference is released before it is replaced, so each
					// assignment ends the hold on the value shown before it.
					var refCountable = data.value as IRefCountable;
					if (refCountable != null)
						refCountable.Release ();

					this.data = value;
					this.UpdateContent ();
				} }

			private void UpdateContent ()
			{
				// For data that is not type information, both labels keep their current text.
				var typeInfo = data.value as QTypeInfo;
				if (typeInfo == null)
					return;

				StringBuilder labelText = new StringBuilder ();
				if (typeInfo.typedObjectDef != null) {
					var def = typeInfo.typedObjectDef;
					// The current session is indexed by module name. If no program is found, the
					// label is cleared, but the signature is still shown.
					var program = RedshiftCore.Debugger.GetCurrentSession () [def.module_name];

					if (program != null) {
						this.sourceFileName = program.source_filename;
						this.lineNumber = program.instructions [def.ip].linenumber;

						// The underlined spans mark the text that can be clicked to jump to the
						// definition.
						labelText.AppendFormat ("Defined in <span underline=\"single\" color=\"darkred\">{0}.q</span> - Line <span underline=\"single\" color=\"darkred\">{1}</span>\n\n", def.module_name, this.lineNumber);
						// The answer is "yes" only when the RequiresMarshalling flag is clear.
						labelText.AppendFormat ("Can be passed to kernel functions: <i>{0}</i>\n", (def.flags & TypedObjectInfo.TypedObjectFlags.RequiresMarshalling) == 0 ? "yes" : "no");
						labelText.AppendFormat ("Size: <i>{0} bytes</i>\n", def.marshalledSize);
					}
				}

				this.textView.Markup = string.Format ("<tt>type {0}</tt>", typeInfo.ToString ());
				this.label.Markup = labelText.ToString ();
			}
		}
	}
}
