/*
 * Code-behind for a parameter grid view that reacts to the view model's mode flags, manages column
 * visibility, and wires the grid's editing gestures to writes. DataContextChanged moves a
 * PropertyChanged subscription onto the current view model. Mode changes then re-lay out the
 * columns and swap the shared row context menus. Editing starts on a click or Enter in the
 * current-value column, filters typed or pasted text, and commits or discards on Enter or focus
 * loss. Every write goes through TryApplyPendingWritesAsync, which applies the write-mode rules
 * behind a re-entrancy flag. Hover popups for long text use two one-shot timers, and a single
 * search window is reused and navigates back into the grid.
 */
using Inverter.UI.ViewModel.ParamConfig;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Inverter.UI.Base;
using Inverter.UI.Localization;

namespace Inverter.UI.View.ParamConfig
{
    /// <summary>
    /// ParamConfig.xaml 的交互逻辑
    /// </summary>
    public partial class ParamConfig : BaseUserControl
    {
        /// <summary>
        /// Maps grid column indexes (Key) to a settings title and a required flag. Index 3 has no
        /// entry, so that column never appears in the settings dialog, is never set by
        /// ApplyColumnVisibility, and never affects the settings button state. Key 9 has a null
        /// title, so the dialog shows that column's live header instead.
        /// </summary>
        private static readonly IReadOnlyList<ParamGridColumnDescriptor> ColumnDescriptors =
        [
            new(0, "关注", true),
            new(1, "功能码名称", true),
            new(2, "当前值", true),
            new(4, "默认值", false),
            new(5, "最小值", false),
            new(6, "最大值", false),
            new(7, "单位", false),
            new(8, "读写方式", false),
            new(9, null, false),
            new(10, "注释", false)
        ];

        /// <summary>
        /// Hover delay before the detail popup opens. The Tick handler stops the timer, so each
        /// Start yields a single tick.
        /// </summary>
        private readonly DispatcherTimer _commentOpenTimer = new()
        {
            Interval = TimeSpan.FromMilliseconds(450)
        };

        /// <summary>
        /// Short grace period before the popup closes. It lets the pointer travel from the text
        /// onto the popup, whose MouseEnter stops this timer.
        /// </summary>
        private readonly DispatcherTimer _commentCloseTimer = new()
        {
            Interval = TimeSpan.FromMilliseconds(120)
        };

        /// <summary>
        /// True while ApplyPendingWriteFromEditorAsync is running. A second trigger in that window,
        /// such as a focus loss right after Enter, is dropped rather than queued.
        /// </summary>
        private bool _isApplyingEditorWrite;
        /// <summary>
        /// The three row menus are built once and shared by every row. ResolveRowContextMenu picks
        /// the one that matches the current mode.
        /// </summary>
        private readonly ContextMenu _rowContextMenu;
        private readonly ContextMenu _attentionRowContextMenu;
        private readonly ContextMenu _modificationRecordContextMenu;
        /// <summary>
        /// Kept so the attention menu's Opened handler can enable or disable them for the row under
        /// the menu.
        /// </summary>
        private MenuItem? _moveAttentionUpMenuItem;
        private MenuItem? _moveAttentionDownMenuItem;
        /// <summary>
        /// Column visibility by index, captured when default-compare mode is applied. While this is
        /// null, RestoreColumnsAfterDefaultCompare does nothing.
        /// </summary>
        private Dictionary<int, Visibility>? _columnVisibilityBeforeDefaultCompare;
        /// <summary>
        /// Holds the one modeless search window while it is open. Its Closed handler resets this
        /// field to null.
        /// </summary>
        private ParamSearchDialog? _searchDialog;
        public ParamConfig()
        {
            // InitializeComponent runs first because the menu builders look up styles with
            // TryFindResource, and the update calls below touch named columns and the settings
            // button.
            InitializeComponent();
            DataContextChanged += ParamConfig_DataContextChanged;
            _rowContextMenu = BuildRowContextMenu();
            _attentionRowContextMenu = BuildAttentionRowContextMenu();
            _modificationRecordContextMenu = BuildModificationRecordContextMenu();
            // No DataContext is set yet at this point, so the header falls back to its default
            // text and the columns take their non-compare layout.
            UpdateDisplaySettingButtonState();
            UpdateModifiedRecordColumnHeader();
            ApplySpecialColumnVisibility();
            // Each timer stops itself before acting, so it behaves as a one-shot delay that
            // StartDetailPopup or the leave handlers restart.
            _commentOpenTimer.Tick += (_, _) =>
            {
                _commentOpenTimer.Stop();
                TryOpenCommentPopup();
            };
            _commentCloseTimer.Tick += (_, _) =>
            {
                _commentCloseTimer.Stop();
                CommentDetailPopup.IsOpen = false;
            };
        }

        /// <summary>
        /// Comment text gets the popup whenever it has text, whether or not it fits its column.
        /// </summary>
        private void CommentTextBlock_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is TextBlock textBlock)
            {
                StartDetailPopup(textBlock, checkTrimming: false);
            }
        }

        /// <summary>
        /// Other text gets the popup only when it is actually cut off by its width.
        /// </summary>
        private void TrimmedTextBlock_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is TextBlock textBlock)
            {
                StartDetailPopup(textBlock, checkTrimming: true);
            }
        }

        /// <summary>
        /// Cancels any pending open or close, then chooses a case. Empty text, or text that fits
        /// when trimming is checked, hides the popup. If the same text is already showing, the
        /// popup stays as it is. Otherwise any open popup is closed, the new text is staged in
        /// CommentDetailText, and the open timer is started. TryOpenCommentPopup reads the staged
        /// text when the timer ticks.
        /// </summary>
        private void StartDetailPopup(TextBlock textBlock, bool checkTrimming)
        {
            _commentCloseTimer.Stop();
            _commentOpenTimer.Stop();

            string detailText = textBlock.Text;
            if (string.IsNullOrWhiteSpace(detailText) ||
                (checkTrimming && !IsTextTrimmed(textBlock)))
            {
                // Clearing the staged text also keeps a later tick from reopening stale text.
                CommentDetailPopup.IsOpen = false;
                CommentDetailText.Text = string.Empty;
                return;
            }

            // Returning here leaves the popup open with the close timer already stopped, so moving
            // within the same text does not make it flicker.
            if (CommentDetailPopup.IsOpen &&
                CommentDetailText.Text == detailText)
            {
                return;
            }

            if (CommentDetailPopup.IsOpen)
            {
                CommentDetailPopup.IsOpen = false;
            }

            // The text changes while the popup is closed. The new content then appears only after
            // the full open delay.
            CommentDetailText.Text = detailText;
            _commentOpenTimer.Start();
        }

        /// <summary>
        /// Cancels an open that has not happened yet. A popup that is showing closes only after the
        /// grace timer, so the pointer can still reach it.
        /// </summary>
        private void CommentTextBlock_MouseLeave(object sender, MouseEventArgs e)
        {
            _commentOpenTimer.Stop();
            if (CommentDetailPopup.IsOpen)
            {
                _commentCloseTimer.Start();
            }
        }

        private void TrimmedTextBlock_MouseLeave(object sender, MouseEventArgs e)
        {
            CommentTextBlock_MouseLeave(sender, e);
        }

        private void CommentDetailBorder_MouseEnter(object sender, MouseEventArgs e)
        {
            _commentCloseTimer.Stop();
        }

        private void CommentDetailBorder_MouseLeave(object sender, MouseEventArgs e)
        {
            _commentCloseTimer.Start();
        }

        /// <summary>
        /// Checked again at tick time because StartDetailPopup may have cleared the staged text
        /// since the timer started.
        /// </summary>
        private void TryOpenCommentPopup()
        {
            if (!string.IsNullOrWhiteSpace(CommentDetailText.Text))
            {
                CommentDetailPopup.IsOpen = true;
            }
        }

        /// <summary>
        /// Measures the whole text with the block's own font and current DPI, then compares the
        /// result with the width the block actually has. Example: ActualWidth 100 with padding 4 on
        /// each side gives 100 - 4 - 4 - 1 = 91, so a measured width of 95 counts as trimmed. A
        /// block that has not been laid out yet (width 0) counts as not trimmed.
        /// </summary>
        private static bool IsTextTrimmed(TextBlock textBlock)
        {
            if (string.IsNullOrWhiteSpace(textBlock.Text) || textBlock.ActualWidth <= 0)
            {
                return false;
            }

            double pixelsPerDip = VisualTreeHelper.GetDpi(textBlock).PixelsPerDip;
            FormattedText formattedText = new(
                textBlock.Text,
                CultureInfo.CurrentUICulture,
                textBlock.FlowDirection,
                new Typeface(
                    textBlock.FontFamily,
                    textBlock.FontStyle,
                    textBlock.FontWeight,
                    textBlock.FontStretch),
                textBlock.FontSize,
                Brushes.Black,
                pixelsPerDip);

            // Clamped at 0 so that padding wider than the block cannot produce a negative width.
            // In that case any non-empty text counts as trimmed.
            double availableWidth = Math.Max(
                0,
                textBlock.ActualWidth - textBlock.Padding.Left - textBlock.Padding.Right - 1);

            return formattedText.WidthIncludingTrailingWhitespace > availableWidth;
        }

        /// <summary>
        /// Moves the PropertyChanged handler from the old view model to the new one, so the control
        /// only follows the current model. It then re-syncs the header and the columns, because the
        /// new model may already be in a different mode.
        /// </summary>
        private void ParamConfig_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is INotifyPropertyChanged oldViewModel)
            {
                oldViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            }

            if (e.NewValue is INotifyPropertyChanged newViewModel)
            {
                newViewModel.PropertyChanged += ViewModel_PropertyChanged;
            }

            UpdateModifiedRecordColumnHeader();
            ApplySpecialColumnVisibility();
        }

        /// <summary>
        /// Only the headers and mode flags named here matter to this view. On a mode change, the
        /// rows that already exist get the new menu at once; rows created later get it through
        /// ParamGrid_LoadingRow.
        /// </summary>
        private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ParamConfigViewModel.ModifiedRecordColumnHeader))
            {
                UpdateModifiedRecordColumnHeader();
            }
            else if (e.PropertyName is nameof(ParamConfigViewModel.IsDefaultValueCompareMode)
                     or nameof(ParamConfigViewModel.IsModificationRecordMode)
                     or nameof(ParamConfigViewModel.IsAttentionFunctionCodeMode))
            {
                ApplySpecialColumnVisibility();
                RefreshVisibleRowContextMenus();
            }
        }

        /// <summary>
        /// Falls back to a fixed default header when the DataContext is not a ParamConfigViewModel.
        /// </summary>
        private void UpdateModifiedRecordColumnHeader()
        {
            ModifiedRecordColumn.Header = DataContext is ParamConfigViewModel viewModel
                ? viewModel.ModifiedRecordColumnHeader
                : "修改时间";
        }

        /// <summary>
        /// In default-compare mode, only columns 0, 1, 2 and 4 stay visible, and the visibility
        /// from before the switch is remembered. Outside that mode, the remembered layout is
        /// restored first, and then the old-value column follows modification-record mode. Example:
        /// if column 7 was hidden before compare mode, the snapshot records it as collapsed, and
        /// leaving compare mode hides it again.
        /// </summary>
        private void ApplySpecialColumnVisibility()
        {
            if (DataContext is ParamConfigViewModel vm && vm.IsDefaultValueCompareMode)
            {
                // The ??= keeps the first snapshot. A repeat call while compare mode is still on,
                // for example from ApplyColumnVisibility, does not overwrite it with the compare
                // layout.
                _columnVisibilityBeforeDefaultCompare ??= ParamGrid.Columns
                    .Select((column, index) => new { index, column.Visibility })
                    .ToDictionary(item => item.index, item => item.Visibility);

                AttentionKeyColumn.Header = T("功能码");
                // Uses grid indexes, so the XAML column order must match the keys in
                // ColumnDescriptors.
                for (var i = 0; i < ParamGrid.Columns.Count; i++)
                {
                    ParamGrid.Columns[i].Visibility = i is 0 or 1 or 2 or 4
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                }
                // Optional columns are now collapsed, so the settings button state is updated to
                // reflect them.
                UpdateDisplaySettingButtonState();
                return;
            }

            // Runs on every call outside compare mode. It does nothing when no snapshot exists.
            RestoreColumnsAfterDefaultCompare();

            // This is set after the restore, so the column's state follows modification-record
            // mode rather than the snapshot.
            if (DataContext is not ParamConfigViewModel viewModel || !viewModel.IsModificationRecordMode)
            {
                ModificationOldValueColumn.Visibility = Visibility.Collapsed;
            }
            else
            {
                ModificationOldValueColumn.Visibility = Visibility.Visible;
                UpdateDisplaySettingButtonState();
            }
        }

        /// <summary>
        /// Restores only the indexes that are still in range, then resets the combined header. It
        /// clears the snapshot so the next entry into compare mode takes a fresh one.
        /// </summary>
        private void RestoreColumnsAfterDefaultCompare()
        {
            if (_columnVisibilityBeforeDefaultCompare == null)
            {
                return;
            }

            foreach (var (index, visibility) in _columnVisibilityBeforeDefaultCompare)
            {
                if (index >= 0 && index < ParamGrid.Columns.Count)
                {
                    ParamGrid.Columns[index].Visibility = visibility;
                }
            }

            AttentionKeyColumn.Header = T("关注 / 功能码");

            _columnVisibilityBeforeDefaultCompare = null;
            UpdateDisplaySettingButtonState();
        }

        private bool IsReadOnlyParameterListMode()
        {
            return DataContext is ParamConfigViewModel viewModel && viewModel.IsReadOnlyParameterListMode;
        }

        /// <summary>
        /// Each row container is given the menu for the current mode when the grid prepares it.
        /// </summary>
        private void ParamGrid_LoadingRow(object? sender, DataGridRowEventArgs e)
        {
            e.Row.ContextMenu = ResolveRowContextMenu();
        }

        /// <summary>
        /// Modification-record mode takes precedence over attention mode. The default menu is used
        /// when neither mode is on or there is no view model.
        /// </summary>
        private ContextMenu ResolveRowContextMenu()
        {
            if (DataContext is ParamConfigViewModel viewModel && viewModel.IsModificationRecordMode)
            {
                return _modificationRecordContextMenu;
            }

            return DataContext is ParamConfigViewModel attentionViewModel && attentionViewModel.IsAttentionFunctionCodeMode
                ? _attentionRowContextMenu
                : _rowContextMenu;
        }

        /// <summary>
        /// ContainerFromItem returns null for items without a generated row, so only existing rows
        /// are updated here. The rest are covered by LoadingRow.
        /// </summary>
        private void RefreshVisibleRowContextMenus()
        {
            ContextMenu contextMenu = ResolveRowContextMenu();
            foreach (var item in ParamGrid.Items)
            {
                if (ParamGrid.ItemContainerGenerator.ContainerFromItem(item) is DataGridRow row)
                {
                    row.ContextMenu = contextMenu;
                }
            }
        }

        /// <summary>
        /// The dialog starts from the current column visibility. Anything other than a true dialog
        /// result leaves the columns untouched.
        /// </summary>
        private void DisplaySettingButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ParamColumnSettingsDialog(BuildColumnSettingsViewModel())
            {
                Owner = Window.GetWindow(this)
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            ApplyColumnVisibility(dialog.ViewModel.Items);
            UpdateDisplaySettingButtonState();
        }

        private void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            OpenSearchDialog();
        }

        private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            // Enter is marked handled so that it goes no further once the search has been opened
            // or re-run.
            OpenSearchDialog();
            e.Handled = true;
        }

        /// <summary>
        /// Applies only to the current-value column. Editing is cancelled in read-only list mode
        /// and on read-only rows. Rows with options, or with non-hex values, edit inline as usual.
        /// Hex rows without options cancel the inline edit and open a hex editor instead. That
        /// dialog is posted at Input priority so it opens after the grid has finished handling the
        /// edit gesture.
        /// </summary>
        private void ParamGrid_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
        {
            if (e.Column != CurrentValueColumn || e.Row.Item is not ParameterRowViewModel rowViewModel)
            {
                return;
            }

            if (IsReadOnlyParameterListMode())
            {
                e.Cancel = true;
                return;
            }

            if (rowViewModel.IsReadOnly)
            {
                e.Cancel = true;
                return;
            }

            if (rowViewModel.HasOptions || !rowViewModel.IsHexValue)
            {
                return;
            }

            e.Cancel = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(async () =>
            {
                var dialog = new HexValueEditorDialog(new HexValueEditorViewModel(rowViewModel))
                {
                    Owner = Window.GetWindow(this)
                };

                if (dialog.ShowDialog() == true)
                {
                    // Formats the result as 0x plus uppercase hex. For example, EditedValue 255
                    // becomes "0xFF".
                    rowViewModel.CurrentValue = $"0x{dialog.ViewModel.EditedValue:X}";
                    // The dialog's OK counts as an Enter confirmation, so the write runs in either
                    // write-on-enter or write-immediately mode.
                    await TryApplyPendingWritesAsync(rowViewModel, true);
                }
            }));
        }

        /// <summary>
        /// Posted at Input priority so the editing template is in the visual tree before it is
        /// searched. A text box gets focus with all its text selected; a combo box gets focus and
        /// opens its list.
        /// </summary>
        private void ParamGrid_PreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs e)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
           {
               if (FindDescendant<TextBox>(e.EditingElement) is { } textBox)
               {
                   textBox.Focus();
                   Keyboard.Focus(textBox);
                   textBox.SelectAll();
               }
               else if (FindDescendant<ComboBox>(e.EditingElement) is { } comboBox)
               {
                   comboBox.Focus();
                   Keyboard.Focus(comboBox);
                   comboBox.IsDropDownOpen = true;
               }
           }));
        }

        /// <summary>
        /// Enter on the current-value cell starts editing when that cell is not yet editing. When
        /// the cell is already editing, the method returns without handling the key, so the
        /// editor's own PreviewKeyDown still receives Enter and commits.
        /// </summary>
        private void ParamGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter || IsReadOnlyParameterListMode())
            {
                return;
            }

            DataGridCell? originCell = FindAncestor<DataGridCell>(e.OriginalSource as DependencyObject);
            // Either the cell the key came from or the grid's current cell may identify the
            // current-value column. The origin cell can be null when focus is on the grid itself.
            bool targetIsCurrentValueCell = originCell?.Column == CurrentValueColumn;
            bool gridCurrentColumnIsCurrentValue = ParamGrid.CurrentCell.Column == CurrentValueColumn;
            if (!targetIsCurrentValueCell && !gridCurrentColumnIsCurrentValue)
            {
                return;
            }

            ParameterRowViewModel? selectedRow = ParamGrid.SelectedItem as ParameterRowViewModel;
            if (selectedRow == null || selectedRow.IsReadOnly || originCell?.IsEditing == true)
            {
                return;
            }

            // BeginEdit edits the grid's current cell, so the row and column are set first.
            ParamGrid.SelectedItem = selectedRow;
            ParamGrid.CurrentCell = new DataGridCellInfo(selectedRow, CurrentValueColumn);
            ParamGrid.BeginEdit();
            FocusCurrentValueEditor(selectedRow);
            e.Handled = true;
        }

        /// <summary>
        /// A single click on the displayed value goes straight into editing instead of waiting for
        /// a second click. Marking the event handled keeps the grid from running its own click
        /// handling for it.
        /// </summary>
        private void CurrentValueDisplay_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement element ||
                element.DataContext is not ParameterRowViewModel rowViewModel ||
                rowViewModel.IsReadOnly ||
                IsReadOnlyParameterListMode())
            {
                return;
            }

            DataGridCell? cell = FindAncestor<DataGridCell>(sender as DependencyObject);
            if (cell == null || cell.IsEditing)
            {
                return;
            }

            ParamGrid.SelectedItem = rowViewModel;
            ParamGrid.CurrentCell = new DataGridCellInfo(rowViewModel, CurrentValueColumn);

            if (!cell.IsKeyboardFocusWithin)
            {
                cell.Focus();
            }

            // BeginEdit is deferred until focus has settled. The edit is skipped if another click
            // has since moved the current item away from this row.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                if (!Equals(ParamGrid.CurrentItem, rowViewModel))
                {
                    return;
                }

                ParamGrid.BeginEdit();
                FocusCurrentValueEditor(rowViewModel);
            }));

            e.Handled = true;
        }

        /// <summary>
        /// UpdateLayout forces the row and its editing template to be generated right after
        /// BeginEdit, so the editor can be found at once. The cell is looked up by DisplayIndex
        /// because column reordering changes display positions. A combo box gets focus again and
        /// opens only at ContextIdle, after the pending layout and focus work has run.
        /// </summary>
        private void FocusCurrentValueEditor(ParameterRowViewModel rowViewModel)
        {
            ParamGrid.UpdateLayout();

            if (ParamGrid.ItemContainerGenerator.ContainerFromItem(rowViewModel) is not DataGridRow row)
            {
                return;
            }

            row.UpdateLayout();
            DataGridCell? cell = FindCell(row, CurrentValueColumn.DisplayIndex);
            if (cell == null)
            {
                return;
            }

            if (FindDescendant<TextBox>(cell) is { } textBox)
            {
                textBox.Focus();
                Keyboard.Focus(textBox);
                textBox.SelectAll();
                return;
            }

            if (FindDescendant<ComboBox>(cell) is { } comboBox)
            {
                comboBox.Focus();
                Keyboard.Focus(comboBox);
                Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
                {
                    comboBox.Focus();
                    Keyboard.Focus(comboBox);
                    comboBox.IsDropDownOpen = true;
                }));
            }
        }

        /// <summary>
        /// Builds the text as it would read after the typed input replaces the selection, and
        /// blocks the input if the row rejects that text.
        /// </summary>
        private void CurrentValueEditor_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is not TextBox textBox || textBox.DataContext is not ParameterRowViewModel rowViewModel)
            {
                return;
            }

            string proposedText = BuildProposedEditorText(textBox, e.Text);
            if (!rowViewModel.CanAcceptEditorText(proposedText))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Prefers Unicode text, then plain text. A paste with no text is cancelled, and text that
        /// the row rejects once combined with the current content is cancelled too.
        /// </summary>
        private void CurrentValueEditor_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (sender is not TextBox textBox || textBox.DataContext is not ParameterRowViewModel rowViewModel)
            {
                return;
            }

            string? pastedText = e.DataObject.GetData(DataFormats.UnicodeText) as string
                                 ?? e.DataObject.GetData(DataFormats.Text) as string;
            if (pastedText == null)
            {
                e.CancelCommand();
                return;
            }

            string proposedText = BuildProposedEditorText(textBox, pastedText);
            if (!rowViewModel.CanAcceptEditorText(proposedText))
            {
                e.CancelCommand();
            }
        }

        /// <summary>
        /// Only in write-immediately mode does leaving the editor commit and write. In any other
        /// mode, UpdateTarget reloads the value from the row, so an edit that was never confirmed
        /// is discarded.
        /// </summary>
        private async void CurrentValueEditor_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is not TextBox textBox || textBox.DataContext is not ParameterRowViewModel rowViewModel)
            {
                return;
            }

            if (DataContext is ParamConfigViewModel vm && vm.IsWriteImmediatelyMode)
            {
                CommitTextBoxEditorValue(textBox, rowViewModel);
                await TryApplyPendingWritesAsync(rowViewModel, triggeredByEnterKey: false);
            }
            else
            {
                RestoreTextBoxEditorValue(textBox);
            }
        }

        private async void CurrentValueEditor_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            // The editor's text is pushed to the row before the write is attempted, so the write
            // sees the typed value.
            ParameterRowViewModel? rowViewModel = null;
            if (sender is TextBox textBox && textBox.DataContext is ParameterRowViewModel row)
            {
                rowViewModel = row;
                CommitTextBoxEditorValue(textBox, rowViewModel);
            }

            // Enter is consumed before the await, so it does not reach the grid. The write is
            // called even when the sender is not a text box; the null row then makes it a no-op.
            e.Handled = true;
            await TryApplyPendingWritesAsync(rowViewModel, triggeredByEnterKey: true);
        }

        private void CurrentValueComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void CurrentValueComboBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            SetFocusedComboBoxForeground(sender);
        }

        private void CurrentValueComboBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            SetFocusedComboBoxForeground(sender);
        }

        private void CurrentValueComboBox_DropDownOpened(object sender, EventArgs e)
        {
            SetFocusedComboBoxForeground(sender);
        }

        /// <summary>
        /// Removes any local Foreground value so the styled value applies again. This is called on
        /// mouse-down, focus gain, dropdown open and focus loss.
        /// </summary>
        private static void SetFocusedComboBoxForeground(object sender)
        {
            if (sender is ComboBox comboBox)
            {
                comboBox.ClearValue(Control.ForegroundProperty);
            }
        }

        /// <summary>
        /// Returns focus to the combo box after its list closes, so Enter and a later focus loss
        /// are handled here.
        /// </summary>
        private void CurrentValueComboBox_DropDownClosed(object sender, EventArgs e)
        {
            if (sender is ComboBox comboBox && comboBox.IsEnabled)
            {
                comboBox.Focus();
            }
        }

        /// <summary>
        /// Focus also leaves the combo box when it moves into the combo box's own dropdown. The
        /// checks below ignore that case. Otherwise the combo box commits or restores its value
        /// just as the text editor does.
        /// </summary>
        private async void CurrentValueComboBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is not ComboBox comboBox || comboBox.DataContext is not ParameterRowViewModel rowViewModel)
            {
                return;
            }

            if (comboBox.IsDropDownOpen || comboBox.IsKeyboardFocusWithin)
            {
                return;
            }

            comboBox.ClearValue(Control.ForegroundProperty);

            if (DataContext is ParamConfigViewModel vm && vm.IsWriteImmediatelyMode)
            {
                CommitComboBoxEditorValue(comboBox);
                await TryApplyPendingWritesAsync(rowViewModel, triggeredByEnterKey: false);
            }
            else
            {
                RestoreComboBoxEditorValue(comboBox);
            }
        }

        /// <summary>
        /// While the list is open, navigation keys move the selection and are consumed here. Enter
        /// closes the list, commits the selected item, and then attempts the write as an Enter
        /// confirmation.
        /// </summary>
        private async void CurrentValueComboBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not ComboBox comboBox)
            {
                return;
            }

            if (comboBox.IsDropDownOpen && TryMoveComboBoxSelection(comboBox, e.Key))
            {
                e.Handled = true;
                return;
            }

            if (e.Key != Key.Enter)
            {
                return;
            }

            comboBox.IsDropDownOpen = false;
            ParameterRowViewModel? rowViewModel = comboBox.DataContext as ParameterRowViewModel;
            CommitComboBoxEditorValue(comboBox);
            e.Handled = true;
            await TryApplyPendingWritesAsync(rowViewModel, triggeredByEnterKey: true);
        }

        /// <summary>
        /// The binding source is updated first, so FinalizeEditorText works on the text that was
        /// just typed.
        /// </summary>
        private static void CommitTextBoxEditorValue(TextBox textBox, ParameterRowViewModel rowViewModel)
        {
            textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            rowViewModel.FinalizeEditorText();
        }

        /// <summary>
        /// Reloads the text from the row, discarding whatever was typed.
        /// </summary>
        private static void RestoreTextBoxEditorValue(TextBox textBox)
        {
            textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        }

        private static void CommitComboBoxEditorValue(ComboBox comboBox)
        {
            comboBox.GetBindingExpression(Selector.SelectedItemProperty)?.UpdateSource();
        }

        /// <summary>
        /// Reloads the selection from the row, discarding whatever item was picked.
        /// </summary>
        private static void RestoreComboBoxEditorValue(ComboBox comboBox)
        {
            comboBox.GetBindingExpression(Selector.SelectedItemProperty)?.UpdateTarget();
        }

        /// <summary>
        /// Example with 5 items and SelectedIndex 3: Down selects 4, and a second Down gives Min(5,
        /// 4) = 4, which equals the current index. That still returns true, so the key is consumed
        /// at the end of the list. PageDown from 2 gives Min(12, 4) = 4. With no selection, Down
        /// and PageDown pick the first item, and Up and PageUp pick the last. Any other key maps to
        /// -1 and returns false, and so does an empty list.
        /// </summary>
        private static bool TryMoveComboBoxSelection(ComboBox comboBox, Key key)
        {
            if (comboBox.Items.Count == 0)
            {
                return false;
            }

            var targetIndex = key switch
            {
                Key.Down => comboBox.SelectedIndex < 0 ? 0 : Math.Min(comboBox.SelectedIndex + 1, comboBox.Items.Count - 1),
                Key.Up => comboBox.SelectedIndex < 0 ? comboBox.Items.Count - 1 : Math.Max(comboBox.SelectedIndex - 1, 0),
                Key.PageDown => comboBox.SelectedIndex < 0 ? 0 : Math.Min(comboBox.SelectedIndex + 10, comboBox.Items.Count - 1),
                Key.PageUp => comboBox.SelectedIndex < 0 ? comboBox.Items.Count - 1 : Math.Max(comboBox.SelectedIndex - 10, 0),
                Key.Home => 0,
                Key.End => comboBox.Items.Count - 1,
                _ => -1
            };

            if (targetIndex < 0 || targetIndex == comboBox.SelectedIndex)
            {
                return targetIndex >= 0;
            }

            comboBox.SelectedIndex = targetIndex;
            // The item container may not exist yet, in which case the list is not scrolled.
            if (comboBox.ItemContainerGenerator.ContainerFromIndex(targetIndex) is ComboBoxItem item)
            {
                item.BringIntoView();
            }

            return true;
        }

        /// <summary>
        /// A right-click selects only the row under the pointer, so the menu's commands act on that
        /// row. Clicks outside any row leave the selection unchanged.
        /// </summary>
        private void ParamGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not DataGrid grid)
            {
                return;
            }

            DataGridRow? row = FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject);
            if (row == null)
            {
                return;
            }

            grid.UnselectAll();
            row.IsSelected = true;
            row.Focus();
            grid.SelectedItem = row.Item;
        }

        private ContextMenu BuildRowContextMenu()
        {
            var contextMenu = new ContextMenu();
            if (TryFindResource("ParamContextMenuStyle") is Style contextMenuStyle)
            {
                contextMenu.Style = contextMenuStyle;
            }

            contextMenu.Items.Add(CreateContextMenuItem("刷新当前组", "RefreshCurrentGroup.png", $"DataContext.{nameof(ParamConfigViewModel.RefreshCurrentGroupCommand)}"));
            contextMenu.Items.Add(CreateContextMenuSeparator());
            contextMenu.Items.Add(CreateContextMenuItem("选择当前可见项", "attentionCode.png", $"DataContext.{nameof(ParamConfigViewModel.SelectVisibleParametersCommand)}"));
            contextMenu.Items.Add(CreateContextMenuItem("取消全部勾选", "DeleteSelectedDevice.png", $"DataContext.{nameof(ParamConfigViewModel.ClearParameterSelectionCommand)}"));
            contextMenu.Items.Add(CreateContextMenuSeparator());
            // The help item passes the clicked row's data as the command parameter, through the
            // menu's placement target.
            contextMenu.Items.Add(CreateContextMenuItem("参数帮助", "parameterSetting.png", $"DataContext.{nameof(ParamConfigViewModel.ShowParameterHelpCommand)}", commandParameterBindingPath: "PlacementTarget.DataContext"));
            return contextMenu;
        }

        private ContextMenu BuildAttentionRowContextMenu()
        {
            var contextMenu = new ContextMenu();
            if (TryFindResource("ParamContextMenuStyle") is Style contextMenuStyle)
            {
                contextMenu.Style = contextMenuStyle;
            }

            // Move up and move down are enabled or disabled each time the menu opens, because the
            // shared menu serves every row.
            contextMenu.Opened += AttentionRowContextMenu_Opened;

            contextMenu.Items.Add(CreateContextMenuItem("刷新", "RefreshCurrentGroup.png", $"DataContext.{nameof(ParamConfigViewModel.RefreshCurrentGroupCommand)}"));
            contextMenu.Items.Add(CreateContextMenuSeparator());
            contextMenu.Items.Add(CreateContextMenuItem("取消全部关注", "DeleteSelectedDevice.png", $"DataContext.{nameof(ParamConfigViewModel.ClearAttentionFunctionCodesCommand)}"));
            contextMenu.Items.Add(CreateContextMenuSeparator());
            _moveAttentionUpMenuItem = CreateContextMenuItem("上移", "signalMoveUp.png", $"DataContext.{nameof(ParamConfigViewModel.MoveAttentionFunctionCodeUpCommand)}", commandParameterBindingPath: "PlacementTarget.DataContext");
            contextMenu.Items.Add(_moveAttentionUpMenuItem);
            _moveAttentionDownMenuItem = CreateContextMenuItem("下移", "signalMoveUp.png", $"DataContext.{nameof(ParamConfigViewModel.MoveAttentionFunctionCodeDownCommand)}", commandParameterBindingPath: "PlacementTarget.DataContext");
            contextMenu.Items.Add(_moveAttentionDownMenuItem);
            return contextMenu;
        }

        private ContextMenu BuildModificationRecordContextMenu()
        {
            var contextMenu = new ContextMenu();
            if (TryFindResource("ParamContextMenuStyle") is Style contextMenuStyle)
            {
                contextMenu.Style = contextMenuStyle;
            }

            contextMenu.Items.Add(CreateContextMenuItem("清除记录", "DeleteSelectedDevice.png", $"DataContext.{nameof(ParamConfigViewModel.ClearModificationRecordsCommand)}"));
            return contextMenu;
        }

        /// <summary>
        /// If any link is missing (menu, target, row or view model), both move items are disabled.
        /// Otherwise each follows its command's CanExecute for the row the menu opened on.
        /// </summary>
        private void AttentionRowContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (sender is not ContextMenu contextMenu ||
                contextMenu.PlacementTarget is not FrameworkElement target ||
                target.DataContext is not ParameterRowViewModel rowViewModel ||
                DataContext is not ParamConfigViewModel viewModel)
            {
                if (_moveAttentionUpMenuItem != null)
                {
                    _moveAttentionUpMenuItem.IsEnabled = false;
                }

                if (_moveAttentionDownMenuItem != null)
                {
                    _moveAttentionDownMenuItem.IsEnabled = false;
                }

                return;
            }

            if (_moveAttentionUpMenuItem != null)
            {
                _moveAttentionUpMenuItem.IsEnabled = viewModel.MoveAttentionFunctionCodeUpCommand.CanExecute(rowViewModel);
            }

            if (_moveAttentionDownMenuItem != null)
            {
                _moveAttentionDownMenuItem.IsEnabled = viewModel.MoveAttentionFunctionCodeDownCommand.CanExecute(rowViewModel);
            }
        }

        /// <summary>
        /// The header is translated with T. An explicit parameter wins over a binding path. The
        /// path is resolved from the nearest ContextMenu ancestor, so "PlacementTarget.DataContext"
        /// yields the row's data. The command binding uses this control as its source, so a path
        /// such as "DataContext.RefreshCurrentGroupCommand" reads the command from whatever view
        /// model the control currently holds.
        /// </summary>
        private MenuItem CreateContextMenuItem(string header, string iconFileName, string commandPath, object? commandParameter = null, string? commandParameterBindingPath = null)
        {
            var item = new MenuItem
            {
                Header = T(header),
                Icon = CreateContextMenuIcon(iconFileName)
            };
            if (commandParameter != null)
            {
                item.CommandParameter = commandParameter;
            }
            else if (!string.IsNullOrWhiteSpace(commandParameterBindingPath))
            {
                BindingOperations.SetBinding(item, MenuItem.CommandParameterProperty, new Binding(commandParameterBindingPath)
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ContextMenu), 1)
                });
            }

            if (TryFindResource("ParamContextMenuItemStyle") is Style itemStyle)
            {
                item.Style = itemStyle;
            }

            BindingOperations.SetBinding(item, MenuItem.CommandProperty, new Binding(commandPath)
            {
                Source = this
            });

            return item;
        }

        private Separator CreateContextMenuSeparator()
        {
            var separator = new Separator();
            if (TryFindResource("ParamContextMenuSeparatorStyle") is Style separatorStyle)
            {
                separator.Style = separatorStyle;
            }

            return separator;
        }

        /// <summary>
        /// Icons are loaded by file name from the Image folder of the Inverter.UI assembly through
        /// a pack URI.
        /// </summary>
        private Border CreateContextMenuIcon(string iconFileName)
        {
            var border = new Border();
            if (TryFindResource("ParamContextMenuIconHostStyle") is Style iconHostStyle)
            {
                border.Style = iconHostStyle;
            }

            border.Child = new Image
            {
                Width = 12,
                Height = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Source = new BitmapImage(new Uri($"pack://application:,,,/Inverter.UI;component/Image/{iconFileName}", UriKind.Absolute))
            };

            return border;
        }

        /// <summary>
        /// A trimmed keyword that is empty or whitespace does nothing. With no dialog, or one that
        /// is not loaded, a new modeless dialog is built from the view model's factory. A dialog
        /// that is already open gets the new keyword, re-runs its search, is un-minimized and is
        /// activated.
        /// </summary>
        private void OpenSearchDialog()
        {
            if (DataContext is not ParamConfigViewModel viewModel)
            {
                return;
            }

            string? keyword = viewModel.SearchText?.Trim();
            if (string.IsNullOrWhiteSpace(keyword))
            {
                return;
            }

            if (_searchDialog == null || !_searchDialog.IsLoaded)
            {
                _searchDialog = new ParamSearchDialog(viewModel.CreateSearchDialogViewModel())
                {
                    Owner = Window.GetWindow(this)
                };
                // DataContext is read when a result is invoked, so navigation goes to the view
                // model the control holds at that moment.
                _searchDialog.ResultInvoked += result =>
                {
                    if (DataContext is ParamConfigViewModel vm)
                    {
                        NavigateToSearchResult(vm, result);
                    }
                };
                _searchDialog.Closed += (_, _) => _searchDialog = null;
                _searchDialog.Show();
                return;
            }

            _searchDialog.ViewModel.Keyword = keyword;
            _searchDialog.ViewModel.ExecuteSearch();
            if (_searchDialog.WindowState == WindowState.Minimized)
            {
                _searchDialog.WindowState = WindowState.Normal;
            }

            _searchDialog.Activate();
            _searchDialog.Focus();
        }

        /// <summary>
        /// The group switch may not have refilled the grid yet. Row selection is therefore deferred
        /// to ContextIdle and retried up to 3 more times, so at most 4 attempts are made.
        /// </summary>
        private void NavigateToSearchResult(ParamConfigViewModel viewModel, ParamSearchResultRowViewModel result)
        {
            viewModel.NavigateToParameterGroup(result.Group);
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() => SelectParameterRow(result.Key, 3)));
        }

        /// <summary>
        /// Matches keys case-insensitively. The grid scrolls the row into view and lays out before
        /// the row container is requested, so the container exists and can take focus.
        /// </summary>
        private void SelectParameterRow(string parameterKey, int remainingRetries)
        {
            ParameterRowViewModel? rowViewModel = ParamGrid.Items
                .Cast<object>()
                .OfType<ParameterRowViewModel>()
                .FirstOrDefault(item => string.Equals(item.Key, parameterKey, StringComparison.OrdinalIgnoreCase));
            if (rowViewModel == null)
            {
                if (remainingRetries > 0)
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
                        SelectParameterRow(parameterKey, remainingRetries - 1)));
                }

                return;
            }

            ParamGrid.UnselectAll();
            ParamGrid.SelectedItem = rowViewModel;
            ParamGrid.CurrentCell = new DataGridCellInfo(rowViewModel, CurrentValueColumn);
            ParamGrid.ScrollIntoView(rowViewModel, CurrentValueColumn);
            ParamGrid.UpdateLayout();

            if (ParamGrid.ItemContainerGenerator.ContainerFromItem(rowViewModel) is DataGridRow row)
            {
                row.IsSelected = true;
                row.Focus();
            }

            ParamGrid.Focus();
        }

        /// <summary>
        /// Example: text "1234" with SelectionStart 1, SelectionLength 2 and input "9" becomes "14"
        /// after the removal and "194" after the insert.
        /// </summary>
        private static string BuildProposedEditorText(TextBox textBox, string inputText)
        {
            return (textBox.Text ?? string.Empty)
                .Remove(textBox.SelectionStart, textBox.SelectionLength)
                .Insert(textBox.SelectionStart, inputText);
        }

        /// <summary>
        /// Each item's title is the descriptor title, or the live column header when the title is
        /// null; either way it is passed through T. Whether an item starts checked comes from the
        /// column's current visibility.
        /// </summary>
        private ParamColumnSettingsViewModel BuildColumnSettingsViewModel()
        {
            var items = ColumnDescriptors
                .Select(descriptor => new ParamColumnSettingItemViewModel(
                    descriptor.Key,
                    T(descriptor.Title ?? GetColumnHeaderText(descriptor.Key)),
                    GetColumnVisibility(descriptor.Key) == Visibility.Visible,
                    descriptor.IsRequired))
                .ToList();

            return new ParamColumnSettingsViewModel(items);
        }

        /// <summary>
        /// In default-compare mode the dialog's choices are thrown away and the compare layout is
        /// applied again. Items with no matching descriptor or an out-of-range key are skipped.
        /// Required columns stay visible even when unchecked.
        /// </summary>
        private void ApplyColumnVisibility(IEnumerable<ParamColumnSettingItemViewModel> items)
        {
            if (DataContext is ParamConfigViewModel viewModel && viewModel.IsDefaultValueCompareMode)
            {
                ApplySpecialColumnVisibility();
                return;
            }

            foreach (var item in items)
            {
                var descriptor = ColumnDescriptors.FirstOrDefault(column => column.Key == item.Key);
                if (descriptor == null ||
                    descriptor.Key < 0 ||
                    descriptor.Key >= ParamGrid.Columns.Count)
                {
                    continue;
                }

                ParamGrid.Columns[descriptor.Key].Visibility = descriptor.IsRequired || item.IsSelected
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// An index outside the grid counts as visible, so it never counts as a hidden optional
        /// column.
        /// </summary>
        private Visibility GetColumnVisibility(int columnIndex)
        {
            if (columnIndex < 0 || columnIndex >= ParamGrid.Columns.Count)
            {
                return Visibility.Visible;
            }

            return ParamGrid.Columns[columnIndex].Visibility;
        }

        private string GetColumnHeaderText(int columnIndex)
        {
            if (columnIndex < 0 || columnIndex >= ParamGrid.Columns.Count)
            {
                return string.Empty;
            }

            return ParamGrid.Columns[columnIndex].Header?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Tag is true when at least one optional column is hidden; required columns are ignored.
        /// </summary>
        private void UpdateDisplaySettingButtonState()
        {
            DisplaySettingButton.Tag = ColumnDescriptors.Any(descriptor =>
                !descriptor.IsRequired && GetColumnVisibility(descriptor.Key) != Visibility.Visible);
        }

        /// <summary>
        /// A write triggered by Enter runs in write-on-enter or write-immediately mode. A write
        /// triggered by focus loss runs only in write-immediately mode. Nothing is written in
        /// offline mode, while another write is in progress, or when no row is given. Example: in
        /// write-on-enter mode, a text box losing focus returns at the second check.
        /// </summary>
        private async Task TryApplyPendingWritesAsync(ParameterRowViewModel? rowViewModel, bool triggeredByEnterKey)
        {
            if (_isApplyingEditorWrite || rowViewModel == null || DataContext is not ParamConfigViewModel viewModel)
            {
                return;
            }

            if (triggeredByEnterKey)
            {
                if (!viewModel.IsWriteOnEnterMode && !viewModel.IsWriteImmediatelyMode)
                {
                    return;
                }
            }
            else if (!viewModel.IsWriteImmediatelyMode)
            {
                return;
            }

            if (viewModel.IsOfflineMode)
            {
                return;
            }

            // The flag is reset in finally, so a failed write does not block the writes that
            // follow.
            _isApplyingEditorWrite = true;
            try
            {
                await viewModel.ApplyPendingWriteFromEditorAsync(rowViewModel);
            }
            finally
            {
                _isApplyingEditorWrite = false;
            }
        }

        /// <summary>
        /// Walks up the visual parents, starting with the source itself, and returns the first
        /// element of type T.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? source) where T : DependencyObject
        {
            while (source != null)
            {
                if (source is T typed)
                {
                    return typed;
                }

                source = VisualTreeHelper.GetParent(source);
            }

            return null;
        }

        /// <summary>
        /// A depth-first, pre-order search that includes the source. The first match in child order
        /// wins.
        /// </summary>
        private static T? FindDescendant<T>(DependencyObject? source) where T : DependencyObject
        {
            if (source == null)
            {
                return null;
            }

            if (source is T typed)
            {
                return typed;
            }

            int childCount = VisualTreeHelper.GetChildrenCount(source);
            for (int i = 0; i < childCount; i++)
            {
                var result = FindDescendant<T>(VisualTreeHelper.GetChild(source, i));
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// A row's cells sit inside its DataGridCellsPresenter, whose generator indexes them by
        /// display position.
        /// </summary>
        private static DataGridCell? FindCell(DataGridRow row, int displayIndex)
        {
            if (FindDescendant<DataGridCellsPresenter>(row) is not { } presenter)
            {
                return null;
            }

            return presenter.ItemContainerGenerator.ContainerFromIndex(displayIndex) as DataGridCell;
        }

        /// <summary>
        /// Looks up the key or literal text in the shared UI language service.
        /// </summary>
        private static string T(string keyOrText)
        {
            return UiLanguageService.Instance.Translate(keyOrText);
        }

        private sealed record ParamGridColumnDescriptor(int Key, string? Title, bool IsRequired);
    }
}
