/*
 * Code-behind of the wizard page that filters text typed into its parameter editors, commits it,
 * and passes combo box choices on to the view model. Typed text and pasted text are checked
 * against the field's hex or decimal pattern before they reach the box. Gaining focus takes an
 * edit snapshot. Losing focus, or pressing Enter, runs ValidateAndCommitEditorAsync, which hands
 * the field to ParameterWizardViewModel.ApplyFieldValueAsync; the snapshot is ended afterwards. A
 * refused value is rolled back to the committed value, and the view model's StatusMessage is shown
 * in a message box.
 */
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Inverter.UI.Base;
using Inverter.UI.Localization;
using Inverter.UI.View.Dialogs;
using Inverter.UI.ViewModel.ParameterWizard;

namespace Inverter.UI.View.ParameterWizard
{
    /// <summary>
    /// The wizard page. Its editor handlers are those of SelfLearningView; the value is validated
    /// and written by ParameterWizardViewModel.ApplyFieldValueAsync, whose message is shown when it
    /// refuses.
    /// </summary>
    public partial class ParameterWizardView : BaseUserControl
    {
        /// <summary>
        /// Allows an optional leading minus, then digits only. The empty string and a lone "-" also
        /// match, so a box can be emptied or a sign typed first; range and parse checks are left to
        /// the view model.
        /// </summary>
        private static readonly Regex DecimalInputRegex = new(@"^-?\d*$", RegexOptions.Compiled);
        /// <summary>
        /// Allows an optional 0x or 0X prefix, then hex digits. Partial texts such as "0x" or ""
        /// match, so a value can be typed one character at a time.
        /// </summary>
        private static readonly Regex HexInputRegex = new(@"^(?:0[xX])?[0-9a-fA-F]*$", RegexOptions.Compiled);

        public ParameterWizardView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clicking empty space drops keyboard focus, which commits the edited value.
        /// </summary>
        private void OnRootPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Without a dependency object there is no visual tree to walk, so focus is left alone.
            if (e.OriginalSource is not DependencyObject originalSource)
            {
                return;
            }

            // A click inside a text box, a combo box, one of its drop-down items, or a button
            // leaves focus to that control. Picking an option or pressing a button therefore does
            // not first clear focus from the box being edited.
            if (FindVisualParent<TextBox>(originalSource) != null
                || FindVisualParent<ComboBox>(originalSource) != null
                || FindVisualParent<ComboBoxItem>(originalSource) != null
                || FindVisualParent<Button>(originalSource) != null)
            {
                return;
            }

            Keyboard.ClearFocus();
        }

        private void OnEditorGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // The snapshot is taken when the editor gains focus. It is ended after the commit
            // attempt, in both the lost-focus handler and the Enter handler.
            if (sender is TextBox { DataContext: ParameterWizardFieldViewModel field })
            {
                field.BeginEditSnapshot();
            }
        }

        private async void OnEditorLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // The awaited commit finishes before EndEditSnapshot runs. Because the method is async
            // void, an exception thrown here surfaces on the dispatcher, not to a caller.
            await ValidateAndCommitEditorAsync(sender as TextBox);

            if (sender is TextBox { DataContext: ParameterWizardFieldViewModel field })
            {
                field.EndEditSnapshot();
            }
        }

        /// <summary>
        /// Only Enter commits; focus moves on only after the value was accepted.
        /// </summary>
        private async void OnEditorKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            // Enter is marked handled even when the commit is refused, so the keystroke goes no
            // further.
            e.Handled = true;
            // On refusal focus stays in the box, which now shows the committed value again, so the
            // user can retype.
            if (await ValidateAndCommitEditorAsync(sender as TextBox))
            {
                (sender as TextBox)?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }

            // The snapshot is ended whether or not the value was accepted.
            if (sender is TextBox { DataContext: ParameterWizardFieldViewModel field })
            {
                field.EndEditSnapshot();
            }
        }

        private void OnEditorPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                // Setting Handled drops the typed characters whenever the resulting text would not
                // match, so the box never holds text outside the pattern.
                e.Handled = !IsProposedTextValid(textBox, e.Text);
            }
        }

        private void OnEditorPasting(object sender, DataObjectPastingEventArgs e)
        {
            if (sender is not TextBox textBox)
            {
                return;
            }

            // Pasted content that is not Unicode text, or that would make the text invalid,
            // cancels the whole paste; nothing is partly inserted.
            if (e.SourceDataObject.GetData(DataFormats.UnicodeText) is not string pastedText
                || !IsProposedTextValid(textBox, pastedText))
            {
                e.CancelCommand();
            }
        }

        /// <summary>
        /// Checks the text as it would read once the input replaces the selection.
        /// </summary>
        private static bool IsProposedTextValid(TextBox textBox, string inputText)
        {
            // Boxes not bound to a wizard field are not filtered.
            if (textBox.DataContext is not ParameterWizardFieldViewModel field)
            {
                return true;
            }

            // Read-only fields, disabled fields and fields with options accept no typed text at
            // all.
            if (field.IsReadOnly || !field.IsEnabled || field.HasOptions)
            {
                return false;
            }

            // Example: the text is "12" with "2" selected (start 1, length 1). Typing "-" gives
            // "1-", which the decimal pattern rejects. Typing "5" gives "15", which passes.
            var proposedText = (textBox.Text ?? string.Empty)
                .Remove(textBox.SelectionStart, textBox.SelectionLength)
                .Insert(textBox.SelectionStart, inputText);
            return field.IsHex
                ? HexInputRegex.IsMatch(proposedText)
                : DecimalInputRegex.IsMatch(proposedText);
        }

        /// <summary>
        /// Returns false only when the view model refuses the value; the box then shows the
        /// committed value again and the reason is shown in a message box.
        /// </summary>
        private async Task<bool> ValidateAndCommitEditorAsync(TextBox? textBox)
        {
            // Fields the view model does not write, and a page whose DataContext is not the wizard
            // view model, count as accepted, so focus moves on as usual.
            if (textBox?.DataContext is not ParameterWizardFieldViewModel field
                || field.Definition == null
                || field.IsReadOnly
                || !field.IsEnabled
                || field.HasOptions
                || DataContext is not ParameterWizardViewModel viewModel)
            {
                return true;
            }

            // On success the box is set from the field's ValueText, which CommitEditedValue has
            // just updated.
            if (await viewModel.ApplyFieldValueAsync(field))
            {
                textBox.Text = field.ValueText;
                return true;
            }

            // The field is rolled back before the box is reset, so the box shows the value
            // committed before this edit.
            field.RestoreCommittedValue();
            textBox.Text = field.ValueText;
            ShowRefusal(viewModel);
            return false;
        }

        private void ShowRefusal(ParameterWizardViewModel viewModel)
        {
            // The text is the StatusMessage that ApplyFieldValueAsync set when it refused. The
            // window that holds this page owns the message box.
            AppMessageBox.ShowInfo(
                viewModel.StatusMessage,
                UiLanguageService.Instance.Translate("参数设置向导"),
                Window.GetWindow(this));
        }

        /// <summary>
        /// Selections made while the field is synchronized from the device do not write back.
        /// </summary>
        private async void OnComboBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // There is no HasOptions check here, because the combo box is the editor of option
            // fields. A null SelectedOption, as when the selection is cleared, writes nothing.
            if (sender is not ComboBox { DataContext: ParameterWizardFieldViewModel field }
                || field.IsSynchronizing
                || field.Definition == null
                || field.IsReadOnly
                || !field.IsEnabled
                || field.SelectedOption == null
                || DataContext is not ParameterWizardViewModel viewModel)
            {
                return;
            }

            // Only the message is shown here. When validation or the write fails,
            // ApplyFieldValueAsync itself calls RefreshField with the session.
            if (!await viewModel.ApplyFieldValueAsync(field))
            {
                ShowRefusal(viewModel);
            }
        }

        /// <summary>
        /// The walk starts at the source itself, so a source that is already a T matches. It
        /// returns null once the root is passed.
        /// </summary>
        private static T? FindVisualParent<T>(DependencyObject source)
            where T : DependencyObject
        {
            for (DependencyObject? current = source; current != null; current = VisualTreeHelper.GetParent(current))
            {
                if (current is T match)
                {
                    return match;
                }
            }

            return null;
        }
    }
}
