#region Using

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

#endregion

namespace MiriRio
{
	/// <summary>
	/// Shared base of the main forms and the sub forms: the body panel, the tooltip, the layout
	/// measures and the thread-safe helpers. Every Invoke* helper runs its work on the thread that
	/// owns the control, so it may be called from any thread.
	/// </summary>
	[ClassName("AbstractForm")]
	public abstract class AbstractForm : Form
	{
		#region Properties

		/// <summary>
		/// Gap in pixels between controls and between the controls and the panel's edges.
		/// </summary>
		protected int Space => 10;

		/// <summary>
		/// Vertical position in the body panel where a derived form places its first control.
		/// </summary>
		protected int Offset { get; set; }

		protected int MinimumWidth { get; set; }

		public LorvatixPanel PanelBody { get; private set; }

		public CustomToolTip ToolTip { get; private set; }

		#endregion

		#region Constructors

		protected AbstractForm()
		{
			ToolTip = new CustomToolTip();
			PanelBody = new LorvatixPanel
			{
				BackColor = LorvatixColors.DefaultBackColor,
				ForeColor = LorvatixColors.DefaultForeColor,
				BorderStyle = BorderStyle.None
			};

			Offset = Space;
			MinimumWidth = Fonts.MinimumWidth;
			BackColor = LorvatixColors.DefaultBackColor;
			ForeColor = LorvatixColors.DefaultForeColor;
			KeyPreview = true;
		}

		#endregion

		#region Controls

		protected void AddControl(Control control)
		{
			PanelBody.Controls.Add(control);
		}

		#endregion

		#region Thread-safe helpers

		/// <summary>
		/// Runs the action on the thread that owns the control, waiting for it to finish.
		/// </summary>
		private static void Execute(Control control, Action action)
		{
			if (control.InvokeRequired)
			{
				control.Invoke(action);
			}
			else
			{
				action();
			}
		}

		private static T Execute<T>(Control control, Func<T> function)
		{
			return control.InvokeRequired ? (T)control.Invoke(function) : function();
		}

		/// <summary>
		/// Gives a control a new text and keeps its tooltip. Labels keep the text as a
		/// translation, so it follows later language changes.
		/// </summary>
		private static void SetText(Control control, TranslationObject text)
		{
			if (control is LorvatixLabel label)
			{
				var old = label.Translation ?? new TranslationObject();
				text.ToolTip = old.ToolTip;
				text.ToolTipParameters = old.ToolTipParameters;
				text.ForceToolTip = old.ForceToolTip;
				label.Translation = text;
			}
			else
			{
				control.Text = text.Text.Translate(text.TextParameters);
			}
		}

		private void SetToolTip(Control control, Translation toolTip, object[] parameters)
		{
			if (control is LorvatixLabel label)
			{
				var translation = label.Translation ?? new TranslationObject();
				translation.ToolTip = toolTip;
				translation.ToolTipParameters = parameters;
				label.Translation = translation;
			}

			// Set directly as well, so a control that is already under the mouse shows it now.
			ToolTip.SetToolTip(control, toolTip.Translate(parameters), false);
		}

		private static void SetIsEnabled(Control control, bool isEnabled)
		{
			if (control is LorvatixLabel label)
			{
				label.IsEnabled = isEnabled;
			}
			else if (control is LorvatixButton button)
			{
				button.IsEnabled = isEnabled;
			}
			else if (control is LorvatixTabButton tabButton)
			{
				tabButton.IsEnabled = isEnabled;
			}
			else
			{
				control.Enabled = isEnabled;
			}
		}

		public void InvokeSetDialogResult(DialogResult dialogResult)
		{
			Execute(this, () => DialogResult = dialogResult);
		}

		/// <summary>
		/// Shows the form modally over this one. The result is Cancel when this form is already
		/// gone.
		/// </summary>
		public DialogResult InvokeShowDialog(Form form)
		{
			if (IsDisposed)
			{
				return DialogResult.Cancel;
			}

			return Execute(this, () => Visible ? form.ShowDialog(this) : form.ShowDialog());
		}

		public void InvokeShow(Form form)
		{
			Execute(this, () => form.Show(this));
		}

		public void InvokeClose()
		{
			Execute(this, Close);
		}

		public void InvokeCloseAndDispose(Form form)
		{
			if (form == null || form.IsDisposed)
			{
				return;
			}

			// A modal form is disposed by whoever showed it, once ShowDialog has returned.
			Execute(form, () =>
			{
				var modal = form.Modal;

				form.Close();

				if (!modal)
				{
					form.Dispose();
				}
			});
		}

		public void InvokeRefresh()
		{
			InvokeRefresh(this);
		}

		public void InvokeRefresh(Control control)
		{
			Execute(control, control.Refresh);
		}

		public void InvokeBringToFront(Form form)
		{
			Execute(form, form.BringToFront);
		}

		public void InvokeSetWidth(Control control, int width)
		{
			Execute(control, () => control.Width = width);
		}

		/// <summary>
		/// Stops the control from redrawing until InvokeResumePaint, so a rebuild of many
		/// controls shows at once.
		/// </summary>
		public void InvokeSuspendPaint(Control control)
		{
			Execute(control, () => control.SuspendLayout());
		}

		public void InvokeResumePaint(Control control)
		{
			Execute(control, () =>
			{
				control.ResumeLayout(true);
				control.Refresh();
			});
		}

		/// <summary>
		/// Adds text to the text box, on a new line when asked, and scrolls to the end when asked.
		/// </summary>
		public void InvokeUpdateTextBox(TextBox textBox, string text, bool clear, bool newLine)
		{
			Execute(textBox, () =>
			{
				if (clear)
				{
					textBox.Clear();
				}

				textBox.AppendText(newLine && textBox.TextLength > 0 ? Environment.NewLine + text : text);
				textBox.SelectionStart = textBox.TextLength;
				textBox.ScrollToCaret();
			});
		}

		public void InvokeClearTextBox(TextBox textBox)
		{
			Execute(textBox, textBox.Clear);
		}

		/// <summary>
		/// Shows the form modally and runs the action on a background thread once the form is
		/// shown. The action closes the form (InvokeCloseAndDispose) when it is done. Called from
		/// another thread (a link's reply callback), it returns at once: the dialog must not hold
		/// that thread, which the action's own replies need.
		/// </summary>
		public void ExecuteActionWhenFormIsShown(Form form, Action action)
		{
			if (InvokeRequired)
			{
				BeginInvoke(new Action(() => ExecuteActionWhenFormIsShown(form, action)));
				return;
			}

			form.Shown += (sender, e) => new Thread(() =>
			{
				try
				{
					action.Execute();
				}
				catch (ThreadAbortException)
				{
				}
				catch (Exception exception)
				{
					LogHandler.Log(exception.ToString());

					InvokeCloseAndDispose(form);
				}
			}) { Name = "FormShownAction", IsBackground = true }.Start();

			ShowDialogAndDispose(form);
		}

		private void ShowDialogAndDispose(Form form)
		{
			InvokeShowDialog(form);

			if (!form.IsDisposed)
			{
				// A closed form has no handle left to invoke on: dispose it on this form's thread.
				Execute(this, form.Dispose);
			}
		}

		public void InvokeSetText(Control control, string text, params object[] parameters)
		{
			Execute(control, () => SetText(control, new TranslationObject(text, parameters)));
		}

		public void InvokeSetText(Control control, TranslationKeys text, params object[] parameters)
		{
			Execute(control, () => SetText(control, new TranslationObject(text, parameters)));
		}

		public void InvokeSetBackColor(Control control, System.Drawing.Color color)
		{
			Execute(control, () => control.BackColor = color);
		}

		public void InvokeSetTextAndBackColor(Control control, System.Drawing.Color color, string text, params object[] parameters)
		{
			Execute(control, () =>
			{
				SetText(control, new TranslationObject(text, parameters));
				control.BackColor = color;
			});
		}

		public void InvokeSetTextAndBackColor(Control control, System.Drawing.Color color, TranslationKeys text, params object[] parameters)
		{
			Execute(control, () =>
			{
				SetText(control, new TranslationObject(text, parameters));
				control.BackColor = color;
			});
		}

		public void InvokeSetTextBackColorAndIsEnabled(Control control, System.Drawing.Color color, bool isEnabled, string text)
		{
			Execute(control, () =>
			{
				SetText(control, new TranslationObject(text));
				control.BackColor = color;
				SetIsEnabled(control, isEnabled);
			});
		}

		public void InvokeSetTextBackColorAndIsEnabled(Control control, System.Drawing.Color color, bool isEnabled, TranslationKeys text)
		{
			Execute(control, () =>
			{
				SetText(control, new TranslationObject(text));
				control.BackColor = color;
				SetIsEnabled(control, isEnabled);
			});
		}

		public void InvokeSetTextAndIsEnabled(Control control, bool isEnabled, string text)
		{
			Execute(control, () =>
			{
				SetText(control, new TranslationObject(text));
				SetIsEnabled(control, isEnabled);
			});
		}

		public void InvokeSetToolTip(Control control, string toolTip)
		{
			Execute(control, () => SetToolTip(control, Translations.GetTranslationFromString(toolTip).Translation, new object[0]));
		}

		public void InvokeSetToolTip(Control control, TranslationKeys toolTip, params object[] parameters)
		{
			Execute(control, () => SetToolTip(control, Translations.GetTranslationFromKey(toolTip).Translation, parameters));
		}

		public void InvokeSetTextAndToolTip(Control control, TranslationKeys text, TranslationKeys toolTip)
		{
			Execute(control, () =>
			{
				SetText(control, new TranslationObject(text));
				SetToolTip(control, Translations.GetTranslationFromKey(toolTip).Translation, new object[0]);
			});
		}

		public void InvokeAddControl(Control parent, Control control)
		{
			Execute(parent, () => parent.Controls.Add(control));
		}

		public void InvokeAddTabButton(LorvatixTabControl tabControl, LorvatixTabButton tabButton)
		{
			Execute(this, () => tabControl.AddTabButton(tabButton));
		}

		public void InvokeRemoveTabButton(LorvatixTabControl tabControl, LorvatixTabButton tabButton)
		{
			Execute(this, () => tabControl.RemoveTabButton(tabButton));
		}

		/// <summary>
		/// The whole text, as translated now; a label shows it trimmed to its width.
		/// </summary>
		public string InvokeGetText(Control control)
		{
			return Execute(control, () => control is LorvatixLabel label && label.Translation != null ? label.Translation.Text.Translate(label.Translation.TextParameters) : control.Text);
		}

		public void InvokeSetIsEnabled(Control control, bool isEnabled)
		{
			Execute(control, () => SetIsEnabled(control, isEnabled));
		}

		public void InvokeSetIsVisible(Control control, bool isVisible)
		{
			Execute(control, () => control.Visible = isVisible);
		}

		public void InvokeSetIsActive(LorvatixTabButton tabButton)
		{
			Execute(tabButton, () => tabButton.IsActive = true);
		}

		public void InvokeSetIsEnabledAndIsActive(LorvatixTabButton tabButton, bool isEnabled, bool isActive)
		{
			Execute(tabButton, () =>
			{
				tabButton.IsEnabled = isEnabled;
				tabButton.IsActive = isActive;
			});
		}

		public void InvokeSetChecked(LorvatixCheckBox checkBox, bool isChecked)
		{
			Execute(checkBox, () => checkBox.Checked = isChecked);
		}

		public bool InvokeGetChecked(LorvatixCheckBox checkBox)
		{
			return Execute(checkBox, () => checkBox.Checked);
		}

		public void InvokeRedraw(LorvatixFont font, params LorvatixTabControl[] tabControls)
		{
			foreach (var tabControl in tabControls)
			{
				Execute(this, () => tabControl.Redraw(font));
			}
		}

		public void InvokeRedraw(int width, LorvatixFont font, params LorvatixButton[] buttons)
		{
			foreach (var button in buttons)
			{
				Execute(button, () => button.Redraw(width, font));
			}
		}

		public void InvokeRedraw(LorvatixCheckBox checkBox, LorvatixFont font, int width)
		{
			Execute(checkBox, () => checkBox.Redraw(font, width));
		}

		public void InvokeRedraw(int widthName, int widthValue, params LorvatixInfoControlGroup[] groups)
		{
			foreach (var group in groups)
			{
				Execute(group, () => group.Redraw(widthName, widthValue));
			}
		}

		public void InvokeRedraw(LorvatixFont headerFont, LorvatixFont rowHeaderFont, LorvatixFont rowFont, List<int> columnWidths, params LorvatixTable[] tables)
		{
			foreach (var table in tables)
			{
				Execute(table, () => table.Redraw(headerFont, rowHeaderFont, rowFont, columnWidths));
			}
		}

		public void InvokeReset(params LorvatixInfoControlGroup[] groups)
		{
			foreach (var group in groups)
			{
				Execute(group, group.Reset);
			}
		}

		public void InvokeReset(LorvatixInfoControl infoControl, TranslationKeys name)
		{
			Execute(infoControl, () => infoControl.Reset(name));
		}

		public void InvokeReset(params LorvatixTable[] tables)
		{
			foreach (var table in tables)
			{
				Execute(table, table.Reset);
			}
		}

		public void InvokeResetRow(LorvatixTable table, int row)
		{
			Execute(table, () => table.ResetRow(row));
		}

		#endregion

		#region Messages

		/// <summary>
		/// Shows the lines with an OK button over the given form (this form when it is gone), waits
		/// for the user, closes the given form (its job ends with the message), then runs the action
		/// on the calling thread.
		/// </summary>
		public void ShowMessage(Form form, List<string> messages, Action action = null)
		{
			var parent = form == null || form.IsDisposed ? this : form;

			Execute(parent, () =>
			{
				using (var dialog = new LorvatixDialogResultForm(parent, true, messages, TranslationKeys.General_Ok))
				{
					dialog.ShowDialog(parent.Visible ? parent : null);
				}
			});

			if (parent != this)
			{
				InvokeCloseAndDispose(parent);
			}

			action.Execute();
		}

		public void ShowMessage(Form form, string message, Action action = null)
		{
			ShowMessage(form, new List<string> { message }, action);
		}

		public void ShowMessage(Form form, TranslationKeys message, Action action = null)
		{
			ShowMessage(form, new List<string> { message.Translate() }, action);
		}

		public void ShowMessage(Form form, List<TranslationKeys> messages, Action action = null)
		{
			ShowMessage(form, messages.Select(m => m.Translate()).ToList(), action);
		}

		public void ShowMessage(Form form, params string[] messages)
		{
			ShowMessage(form, messages.ToList());
		}

		public void ShowMessage(string message, Action action = null)
		{
			ShowMessage(this, message, action);
		}

		public void ShowMessage(TranslationKeys message, Action action = null)
		{
			ShowMessage(this, message, action);
		}

		public void ShowMessage(List<string> messages, Action action = null)
		{
			ShowMessage(this, messages, action);
		}

		/// <summary>
		/// True when the user answers yes.
		/// </summary>
		public bool ShowQuestion(params string[] questions)
		{
			return Ask(questions.ToList(), TranslationKeys.General_Yes, TranslationKeys.General_No);
		}

		public bool ShowQuestion(TranslationKeys question)
		{
			return ShowQuestion(question.Translate());
		}

		public bool ShowQuestion(List<string> questions)
		{
			return Ask(questions, TranslationKeys.General_Yes, TranslationKeys.General_No);
		}

		/// <summary>
		/// True when the user confirms with OK.
		/// </summary>
		public bool ShowConfirmation(List<string> messages)
		{
			return Ask(messages, TranslationKeys.General_Ok, TranslationKeys.General_Cancel);
		}

		private bool Ask(List<string> messages, TranslationKeys ok, TranslationKeys cancel)
		{
			return Execute(this, () =>
			{
				using (var dialog = new LorvatixDialogResultForm(this, false, messages, ok, TranslationKeys.Empty, true, cancel))
				{
					return dialog.ShowDialog(Visible ? this : null) == DialogResult.OK;
				}
			});
		}

		#endregion

		#region File dialogs

		/// <summary>
		/// The chosen files, or an empty list when the user cancels.
		/// </summary>
		public List<string> OpenFileDialog(TranslationKeys title, string directory, string filter, bool multiselect, int filterIndex = 1)
		{
			return Execute(this, () =>
			{
				using (var dialog = new OpenFileDialog { Title = title.Translate(), InitialDirectory = directory, Filter = filter, FilterIndex = filterIndex, Multiselect = multiselect })
				{
					return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileNames.ToList() : new List<string>();
				}
			});
		}

		/// <summary>
		/// The chosen path, or an empty string when the user cancels.
		/// </summary>
		public string SaveFileDialog(TranslationKeys title, string directory, string fileName, string filter, bool overwritePrompt, int filterIndex = 1)
		{
			return Execute(this, () =>
			{
				using (var dialog = new SaveFileDialog { Title = title.Translate(), InitialDirectory = directory, FileName = fileName, Filter = filter, FilterIndex = filterIndex, OverwritePrompt = overwritePrompt })
				{
					return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : string.Empty;
				}
			});
		}

		#endregion
	}
}
