/*
 * Shows one device's oscilloscope channels as a tree of checkboxes, grouped by group name and
 * filtered by a search keyword, and collects the channels the user checks. The constructor stores
 * the channel list and builds the tree, and each text change rebuilds it from scratch. The
 * selection is kept in a set apart from the tree, so checks survive filtering, and checkbox events
 * keep that set in sync. OK and Cancel set DialogResult, after which the caller reads
 * SelectedChannels.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Inverter.Core.Sessions;
using Inverter.UI.Localization;
using Inverter.UI.Services.Oscilloscope;

namespace Inverter.UI.View.OscillogramConfig
{
    public partial class AddOscilloscopeChannelDialog : Window
    {
        /// <summary>
        /// Keeps checked channels across tree rebuilds, and the set's equality stores a channel
        /// only once.
        /// </summary>
        private readonly HashSet<RealOscilloscopeChannelDefinition> _selectedChannels = new();
        private readonly IReadOnlyList<RealOscilloscopeChannelDefinition> _channels;

        public AddOscilloscopeChannelDialog(
            string deviceName,
            IReadOnlyList<RealOscilloscopeChannelDefinition> channels)
        {
            InitializeComponent();

            _channels = channels;

            DeviceComboBox.Items.Add(deviceName);
            // Only one device name is ever added, so index 0 selects it.
            DeviceComboBox.SelectedIndex = 0;

            RebuildTree();
        }

        /// <summary>
        /// Builds a new list on each read, in the set's order rather than the tree's order.
        /// </summary>
        public IReadOnlyList<RealOscilloscopeChannelDefinition> SelectedChannels
            => _selectedChannels.ToList();

        private void SearchTextBox_TextChanged(
            object sender,
            TextChangedEventArgs e)
        {
            RebuildTree();
        }

        private void RebuildTree()
        {
            // Controls are thrown away and recreated, so the check state is restored from
            // _selectedChannels below rather than kept by the old checkboxes.
            ChannelTree.Items.Clear();

            var keyword = SearchTextBox.Text.Trim();

            // GroupBy yields groups in the order each group name first appears in _channels.
            foreach (var group in _channels.GroupBy(channel => channel.GroupName))
            {
                var groupChannels = group.ToList();

                if (!string.IsNullOrWhiteSpace(keyword))
                {
                    groupChannels = groupChannels
                        .Where(channel => IsChannelMatchKeyword(channel, keyword))
                        .ToList();
                }

                // Groups with no matching channel are skipped, so the tree shows no empty headers.
                if (groupChannels.Count == 0)
                {
                    continue;
                }

                var groupItem = new TreeViewItem
                {
                    Header = LocalizeChannelGroup(group.Key),
                    IsExpanded = true
                };

                foreach (var channel in groupChannels)
                {
                    var checkBox = new CheckBox
                    {
                        Content = LocalizeChannelName(channel),
                        Tag = channel,
                        Margin = new Thickness(18, 3, 0, 3),
                        IsChecked = _selectedChannels.Contains(channel)
                    };

                    // The handlers are attached after the initializer sets IsChecked, so restoring
                    // the state does not fire Checked and re-enter the selection logic.
                    checkBox.Checked += ChannelCheckBox_Changed;
                    checkBox.Unchecked += ChannelCheckBox_Changed;

                    groupItem.Items.Add(checkBox);
                }

                ChannelTree.Items.Add(groupItem);
            }
        }

        private static bool IsChannelMatchKeyword(
            RealOscilloscopeChannelDefinition channel,
            string keyword)
        {
            // Matches the raw display name or its translation, ignoring case, so the user can
            // search in either language.
            return channel.DisplayName.Contains(
                       keyword,
                       System.StringComparison.OrdinalIgnoreCase)
                   || LocalizeChannelName(channel).Contains(
                       keyword,
                       System.StringComparison.OrdinalIgnoreCase);
        }

        private static string LocalizeChannelGroup(string groupName)
        {
            return T(groupName);
        }

        private static string LocalizeChannelName(
            RealOscilloscopeChannelDefinition channel)
        {
            return T(channel.DisplayName);
        }

        /// <summary>
        /// Group names and display names are both passed through as translation keys.
        /// </summary>
        private static string T(string keyOrText)
        {
            return UiLanguageService.Instance.Translate(keyOrText);
        }

        private void ChannelCheckBox_Changed(
            object sender,
            RoutedEventArgs e)
        {
            if (sender is not CheckBox checkBox)
            {
                return;
            }

            if (checkBox.Tag is not RealOscilloscopeChannelDefinition channel)
            {
                return;
            }

            // IsChecked is a nullable bool, so a null (indeterminate) state counts as unchecked
            // and removes the channel.
            if (checkBox.IsChecked == true)
            {
                _selectedChannels.Add(channel);
            }
            else
            {
                _selectedChannels.Remove(channel);
            }
        }

        private void OkButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            // In a window opened with ShowDialog, setting DialogResult closes the window and
            // returns this value.
            DialogResult = true;
        }

        private void CancelButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
