/*
 * Code-behind for the self-learning parameter editor that filters, validates and commits text and
 * combo-box edits before passing each field to SelfLearningViewModel.ApplyFieldValueAsync.
 * Keystrokes and pastes are checked against a decimal or hex pattern on the text they would
 * produce. Full emptiness and range checks run only when an editor loses focus or Enter is
 * pressed. Focus events bracket each edit with BeginEditSnapshot and EndEditSnapshot, and a click
 * outside inputs clears focus so the commit path runs. A rejected value is rolled back to the
 * committed value and the reason is shown in a message box.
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
using Inverter.UI.ViewModel.SelfLearning;

namespace Inverter.UI.View.SelfLearning
{
    public partial class SelfLearningView : BaseUserControl
    {
        /// <summary>
        /// Matches an optional leading minus and zero or more digits, so partial entries such as an
        /// empty box or a lone "-" pass while typing; emptiness and range are checked on commit.
        /// </summary>
        private static readonly Regex DecimalInputRegex = new(@"^-?\d*$", RegexOptions.Compiled);
        /// <summary>
        /// Accepts an optional 0x or 0X prefix followed by any number of hex digits; it allows no
        /// sign, so a minus is refused while typing in hex fields.
        /// </summary>
        private static readonly Regex HexInputRegex = new(@"^(?:0[xX])?[0-9a-fA-F]*$", RegexOptions.Compiled);

        public SelfLearningView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clears keyboard focus when a click lands outside any text box, combo box, combo item or
        /// button, so a focused editor loses focus and runs its validation and commit.
        /// </summary>
        private void OnRootPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not DependencyObject originalSource)
            {
                return;
            }

            if (FindVisualParent<TextBox>(originalSource) != null
                || FindVisualParent<ComboBox>(originalSource) != null
                || FindVisualParent<ComboBoxItem>(originalSource) != null
                || FindVisualParent<Button>(originalSource) != null)
            {
                return;
            }

            Keyboard.ClearFocus();
        }

        /// <summary>
        /// Starts an edit snapshot when a field's text box gains focus; the lost-focus and Enter
        /// handlers pair it with EndEditSnapshot.
        /// </summary>
        private void OnEditorGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is TextBox textBox
                && textBox.DataContext is ParameterWizardFieldViewModel field)
            {
                field.BeginEditSnapshot();
            }
        }

        /// <summary>
        /// Validation and commit finish before the snapshot ends, so the snapshot spans the awaited
        /// apply on the view model; the returned bool is not used here.
        /// </summary>
        private async void OnEditorLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            await ValidateAndCommitEditorAsync(sender as TextBox);

            if (sender is TextBox textBox
                && textBox.DataContext is ParameterWizardFieldViewModel field)
            {
                field.EndEditSnapshot();
            }
        }

        /// <summary>
        /// On Enter, validates and commits, and moves focus to the next element only if the value
        /// was accepted; a rejected value leaves focus in the editor, which shows the restored
        /// text.
        /// </summary>
        private async void OnEditorKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            // Marked handled before the await so Enter does not reach default buttons or other
            // handlers.
            e.Handled = true;

            // When focus actually leaves, this editor's lost-focus handler also runs, repeating
            // the commit path and EndEditSnapshot.
            if (await ValidateAndCommitEditorAsync(sender as TextBox))
            {
                (sender as TextBox)?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }

            if (sender is TextBox textBox
                && textBox.DataContext is ParameterWizardFieldViewModel field)
            {
                field.EndEditSnapshot();
            }
        }

        /// <summary>
        /// Setting Handled to true stops the TextBox from inserting a character whose resulting
        /// text fails IsProposedTextValid.
        /// </summary>
        private void OnEditorPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is not TextBox textBox)
            {
                return;
            }

            e.Handled = !IsProposedTextValid(textBox, e.Text);
        }

        /// <summary>
        /// Applies the same check to pastes: data without Unicode text is refused outright, and
        /// text that would make the content invalid cancels the paste.
        /// </summary>
        private void OnEditorPasting(object sender, DataObjectPastingEventArgs e)
        {
            if (sender is not TextBox textBox)
            {
                return;
            }

            if (!e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText))
            {
                e.CancelCommand();
                return;
            }

            // A Unicode-text entry that is not a string counts as empty, so the check runs on the
            // current text minus its selection.
            if (e.SourceDataObject.GetData(DataFormats.UnicodeText) is not string pastedText)
            {
                pastedText = string.Empty;
            }

            if (!IsProposedTextValid(textBox, pastedText))
            {
                e.CancelCommand();
            }
        }

        /// <summary>
        /// Builds the text the box would hold after the input replaces the current selection.
        /// Example: with text "120", start 1 and length 1, input "5" gives "150", which passes;
        /// input "a" gives "1a0", which fails unless the field is hex.
        /// </summary>
        private static bool IsProposedTextValid(TextBox textBox, string inputText)
        {
            // Editors not bound to a wizard field are left unfiltered.
            if (textBox.DataContext is not ParameterWizardFieldViewModel field)
            {
                return true;
            }

            // Read-only, disabled and option-backed fields refuse all typed or pasted text.
            if (field.IsReadOnly || !field.IsEnabled || field.HasOptions)
            {
                return false;
            }

            var originalText = textBox.Text ?? string.Empty;
            var selectionStart = textBox.SelectionStart;
            var selectionLength = textBox.SelectionLength;
            var proposedText = originalText.Remove(selectionStart, selectionLength).Insert(selectionStart, inputText);

            return field.IsHex
                ? HexInputRegex.IsMatch(proposedText)
                : DecimalInputRegex.IsMatch(proposedText);
        }

        /// <summary>
        /// Checks emptiness, parseability, the sign for unsigned definitions, then the minimum and
        /// maximum, in that order, and stops at the first failure with a message built from the
        /// display name. On success the out text is the raw value reformatted by
        /// ParameterValueTextHelper; otherwise it stays the committed text. Example: with bounds 0
        /// to 100, input parsing to 150 fails the maximum check.
        /// </summary>
        private static bool TryValidateEditorValue(ParameterWizardFieldViewModel field, string inputText, out string normalizedValueText, out string errorMessage)
        {
            normalizedValueText = field.CommittedValueText;
            errorMessage = string.Empty;

            var definition = field.Definition;
            // With no definition there is nothing to check, so the input is accepted and the
            // committed text is returned unchanged.
            if (definition == null)
            {
                return true;
            }

            // Whitespace-only input counts as empty, even though the typing patterns allow an
            // empty box.
            if (string.IsNullOrWhiteSpace(inputText))
            {
                errorMessage = field.DisplayName + " 不能为空。";
                return false;
            }

            if (!ParameterLocalizationService.Instance.TryParseDisplayValue(definition, inputText, out var rawValue))
            {
                errorMessage = field.IsHex
                    ? field.DisplayName + " 输入格式无效，请输入十六进制整数。"
                    : field.DisplayName + " 输入格式无效，请输入整数。";
                return false;
            }

            // Checked before the bounds, so an unsigned field reports the sign error rather than a
            // minimum error.
            if (definition.IsUnsigned && rawValue < 0)
            {
                errorMessage = field.DisplayName + " 不允许输入负数。";
                return false;
            }

            if (definition.MinimumValue.HasValue && rawValue < definition.MinimumValue.Value)
            {
                errorMessage = field.DisplayName + " 超出范围，最小值为 " + Inverter.Core.Parameters.ParameterValueTextHelper.FormatRawValue(definition, definition.MinimumValue.Value) + "。";
                return false;
            }

            if (definition.MaximumValue.HasValue && rawValue > definition.MaximumValue.Value)
            {
                errorMessage = field.DisplayName + " 超出范围，最大值为 " + Inverter.Core.Parameters.ParameterValueTextHelper.FormatRawValue(definition, definition.MaximumValue.Value) + "。";
                return false;
            }

            normalizedValueText = Inverter.Core.Parameters.ParameterValueTextHelper.FormatRawValue(definition, rawValue);
            return true;
        }

        /// <summary>
        /// Returns true for editors it does not handle and for accepted values when there is no
        /// view model, false on a validation failure, and otherwise the result of
        /// ApplyFieldValueAsync. It validates the field's bound ValueText, trimmed, rather than the
        /// TextBox text.
        /// </summary>
        private async Task<bool> ValidateAndCommitEditorAsync(TextBox? textBox)
        {
            if (textBox?.DataContext is not ParameterWizardFieldViewModel field
                || field.Definition == null
                || field.IsReadOnly
                || !field.IsEnabled
                || field.HasOptions)
            {
                return true;
            }

            var originalValueText = field.ValueText?.Trim() ?? string.Empty;
            if (!TryValidateEditorValue(field, originalValueText, out var normalizedValueText, out var errorMessage))
            {
                // The field is rolled back and the box text is rewritten from it so display and
                // field agree; the message is translated here, after TryValidateEditorValue built
                // it.
                field.RestoreCommittedValue();
                textBox.Text = field.ValueText;
                AppMessageBox.ShowInfo(
                    UiLanguageService.Instance.Translate(errorMessage),
                    UiLanguageService.Instance.Translate("自学习"),
                    Window.GetWindow(this));
                return false;
            }

            // Writing the normalized text back makes the box show the formatted form rather than
            // what was typed.
            field.CommitEditedValue(normalizedValueText);
            textBox.Text = field.ValueText;

            // Only a SelfLearningViewModel data context applies the value, and its result decides
            // whether the Enter handler moves focus.
            if (DataContext is SelfLearningViewModel viewModel)
            {
                return await viewModel.ApplyFieldValueAsync(field);
            }

            return true;
        }

        /// <summary>
        /// Applies an option change directly, with no text validation, when the field is editable,
        /// option-backed and has a selection; changes raised while IsSynchronizing is set are not
        /// applied.
        /// </summary>
        private async void OnComboBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is not ComboBox comboBox
                || comboBox.DataContext is not ParameterWizardFieldViewModel field
                || field.IsSynchronizing
                || field.Definition == null
                || field.IsReadOnly
                || !field.IsEnabled
                || !field.HasOptions
                || field.SelectedOption == null)
            {
                return;
            }

            if (DataContext is SelfLearningViewModel viewModel)
            {
                await viewModel.ApplyFieldValueAsync(field);
            }
        }

        /// <summary>
        /// Walks from the source itself up the visual tree and returns the nearest element of type
        /// T, or null once the root is passed with no match.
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
