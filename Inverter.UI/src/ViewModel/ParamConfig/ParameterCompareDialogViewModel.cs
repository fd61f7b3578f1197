/*
 * Drives a dialog that compares function-group parameter values between two sources: two device
 * sessions, a device and a CSV or text file, or two files. CompareMode picks which kind of source
 * each side uses, and every change of mode resets the side titles, the visibility flags and any
 * existing results. CompareAsync builds a keyed value map for each side. RebuildCompareRows merges
 * both catalogs into ordered rows grouped by function group and stores them in _allGroups.
 * RebuildVisibleGroups then copies the groups that pass the filter into CompareGroups, and Export
 * writes exactly those displayed rows to CSV.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using Inverter.Core.Sessions;
using Inverter.Core.Parameters;
using Inverter.Project.Host;
using Inverter.UI.Base;
using Inverter.UI.Localization;
using Inverter.UI.Services.ParamConfig;
using Inverter.UI.View.Dialogs;
using Microsoft.Win32;

namespace Inverter.UI.ViewModel.ParamConfig
{
    public sealed partial class ParameterCompareDialogViewModel : BaseViewModel
    {
        /// <summary>
        /// Full comparison result, kept apart from CompareGroups so the filter can be reapplied
        /// without comparing again; HasResults, GetAllRows and the summary counts read this list,
        /// not the filtered one.
        /// </summary>
        private readonly List<ParameterCompareGroupViewModel> _allGroups = [];
        private readonly InverterApplicationHost _applicationHost;
        private readonly IDeviceSession _currentSession;
        /// <summary>
        /// The four title and path fields start out holding the values that DeviceVsDevice mode
        /// would assign, so the headers are correct before any mode change runs UpdateModeState.
        /// </summary>
        private string _leftFilePath = string.Empty;
        private string _leftSourceTitle = "设备1";
        private ParameterCompareMode _compareMode;
        private ParameterCompareDeviceOption? _leftDevice;
        private bool _showDifferentOnly;
        private string _rightFilePath = string.Empty;
        private string _rightSourceTitle = "设备2";
        private ParameterCompareDeviceOption? _rightDevice;

        public ParameterCompareDialogViewModel(InverterApplicationHost applicationHost, IDeviceSession currentSession)
        {
            _applicationHost = applicationHost;
            _currentSession = currentSession;
            Devices = new ObservableCollection<ParameterCompareDeviceOption>(
                _applicationHost.Sessions.Sessions.Select(session => new ParameterCompareDeviceOption(session)));
            CompareGroups = [];
            // Prefers the session the dialog was opened from for the left side, and falls back to
            // the first session in the list.
            LeftDevice = Devices.FirstOrDefault(item => item.Session.SessionId == currentSession.SessionId) ?? Devices.FirstOrDefault();
            // Takes the first session with a different id for the right side, then the second
            // entry, then the left choice itself, so with a single session both sides point at the
            // same device.
            RightDevice = Devices.FirstOrDefault(item => item.Session.SessionId != currentSession.SessionId) ?? Devices.Skip(1).FirstOrDefault() ?? LeftDevice;
            // The setter calls UpdateModeState only when the value actually changes; the field
            // initialisers already match this mode in case no change is seen.
            CompareMode = ParameterCompareMode.DeviceVsDevice;
            StatusMessage = "请选择对比来源后点击比较";
        }

        public ObservableCollection<ParameterCompareDeviceOption> Devices { get; }

        public ObservableCollection<ParameterCompareGroupViewModel> CompareGroups { get; }

        public ParameterCompareMode CompareMode
        {
            get => _compareMode;
            set
            {
                if (!SetProperty(ref _compareMode, value))
                {
                    return;
                }

                UpdateModeState();
            }
        }

        public bool IsDeviceVsDevice
        {
            get => CompareMode == ParameterCompareMode.DeviceVsDevice;
            // A false assignment is ignored, so a radio button being unchecked never switches
            // modes; only the newly checked option sets CompareMode.
            set
            {
                if (value)
                {
                    CompareMode = ParameterCompareMode.DeviceVsDevice;
                }
            }
        }

        public bool IsDeviceVsFile
        {
            get => CompareMode == ParameterCompareMode.DeviceVsFile;
            set
            {
                if (value)
                {
                    CompareMode = ParameterCompareMode.DeviceVsFile;
                }
            }
        }

        public bool IsFileVsFile
        {
            get => CompareMode == ParameterCompareMode.FileVsFile;
            set
            {
                if (value)
                {
                    CompareMode = ParameterCompareMode.FileVsFile;
                }
            }
        }

        public bool ShowAllValues
        {
            get => !_showDifferentOnly;
            // Setting false does nothing, and only a true value turns the filter off;
            // ShowDifferentOnly raises the change notification for this property.
            set
            {
                if (value)
                {
                    ShowDifferentOnly = false;
                }
            }
        }

        public bool ShowDifferentOnly
        {
            get => _showDifferentOnly;
            set
            {
                if (!SetProperty(ref _showDifferentOnly, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(ShowAllValues));
                // Filtering reuses the stored _allGroups, so toggling this never re-reads devices
                // or files.
                RebuildVisibleGroups();
            }
        }

        public ParameterCompareDeviceOption? LeftDevice
        {
            get => _leftDevice;
            set => SetProperty(ref _leftDevice, value);
        }

        public ParameterCompareDeviceOption? RightDevice
        {
            get => _rightDevice;
            set => SetProperty(ref _rightDevice, value);
        }

        public string LeftFilePath
        {
            get => _leftFilePath;
            set => SetProperty(ref _leftFilePath, value);
        }

        public string RightFilePath
        {
            get => _rightFilePath;
            set => SetProperty(ref _rightFilePath, value);
        }

        public string LeftSourceTitle
        {
            get => _leftSourceTitle;
            private set
            {
                if (!SetProperty(ref _leftSourceTitle, value))
                {
                    return;
                }

                // The six column headers are computed from the titles, so they must be
                // re-announced whenever a title changes.
                OnPropertyChanged(nameof(LeftNameHeader));
                OnPropertyChanged(nameof(LeftValueHeader));
                OnPropertyChanged(nameof(LeftNoteHeader));
            }
        }

        public string RightSourceTitle
        {
            get => _rightSourceTitle;
            private set
            {
                if (!SetProperty(ref _rightSourceTitle, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(RightNameHeader));
                OnPropertyChanged(nameof(RightValueHeader));
                OnPropertyChanged(nameof(RightNoteHeader));
            }
        }
        /// <summary>
        /// The translation key joins a fixed label with the current source title, so each title
        /// produces its own key.
        /// </summary>
        public string LeftNameHeader => UiLanguageService.Instance.Translate($"功能码名称/{LeftSourceTitle}");
        public string RightNameHeader => UiLanguageService.Instance.Translate($"功能码名称/{RightSourceTitle}");
        public string LeftValueHeader => UiLanguageService.Instance.Translate($"当前值/{LeftSourceTitle}");
        public string RightValueHeader => UiLanguageService.Instance.Translate($"当前值/{RightSourceTitle}");
        public string LeftNoteHeader => UiLanguageService.Instance.Translate($"注释/{LeftSourceTitle}");
        public string RightNoteHeader => UiLanguageService.Instance.Translate($"注释/{RightSourceTitle}");

        /// <summary>
        /// In DeviceVsFile mode the left side shows a device picker and the right side shows a file
        /// picker; DeviceVsDevice shows two pickers and FileVsFile shows two file boxes.
        /// </summary>
        public Visibility LeftDeviceVisibility => CompareMode == ParameterCompareMode.FileVsFile ? Visibility.Collapsed : Visibility.Visible;

        public Visibility RightDeviceVisibility => CompareMode == ParameterCompareMode.DeviceVsDevice ? Visibility.Visible : Visibility.Collapsed;

        public Visibility LeftFileVisibility => CompareMode == ParameterCompareMode.FileVsFile ? Visibility.Visible : Visibility.Collapsed;

        public Visibility RightFileVisibility => CompareMode == ParameterCompareMode.DeviceVsDevice ? Visibility.Collapsed : Visibility.Visible;

        public bool HasResults => _allGroups.Count > 0;

        [RelayCommand]
        private void BrowseLeftFile()
        {
            // A cancelled dialog returns null, which leaves the previously chosen path unchanged.
            var filePath = SelectCompareFile(LeftFilePath);
            if (!string.IsNullOrWhiteSpace(filePath))
            {
                LeftFilePath = filePath;
            }
        }

        [RelayCommand]
        private void BrowseRightFile()
        {
            var filePath = SelectCompareFile(RightFilePath);
            if (!string.IsNullOrWhiteSpace(filePath))
            {
                RightFilePath = filePath;
            }
        }

        [RelayCommand]
        private async Task CompareAsync()
        {
            try
            {
                IsBusy = true;
                StatusMessage = "正在比较功能码...";
                // Missing selections or a missing file throw here and are reported by the catch
                // block below, which leaves the previous results cleared or unchanged.
                var leftSource = await BuildLeftSourceAsync();
                var rightSource = await BuildRightSourceAsync();
                RebuildCompareRows(leftSource, rightSource);

                var allRows = GetAllRows();
                var differentCount = allRows.Count(row => row.IsDifferent);
                // If every row matches, an info box is shown and the method returns early; the
                // finally block still resets IsBusy. When both sides have no rows, the count
                // message below reports zero entries.
                if (allRows.Count > 0 && differentCount == 0)
                {
                    StatusMessage = "比较完成：两侧参数完全相同。";
                    AppMessageBox.ShowInfo("两侧参数完全相同。", "比较");
                    return;
                }

                StatusMessage = $"比较完成：共 {allRows.Count} 条，不同 {differentCount} 条";
            }
            catch (Exception ex)
            {
                StatusMessage = $"比较失败：{ex.Message}";
                AppMessageBox.ShowInfo(StatusMessage, "比较");
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private void Export()
        {
            // Only the rows currently displayed are exported, so the ShowDifferentOnly filter also
            // limits the file.
            var rows = GetVisibleRows();
            if (rows.Count == 0)
            {
                StatusMessage = "当前没有可导出的比较结果";
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = UiLanguageService.Instance.Translate("导出比较结果"),
                Filter = "CSV (*.csv)|*.csv",
                FileName = $"{SanitizeFileName(LeftSourceTitle)}_VS_{SanitizeFileName(RightSourceTitle)}_Compare_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // Passing true to UTF8Encoding writes a byte-order mark, so spreadsheet tools can
                // detect the encoding of the non-ASCII text.
                File.WriteAllText(dialog.FileName, BuildCsvContent(rows), new UTF8Encoding(true));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                StatusMessage = $"导出失败：{ex.Message}";
                AppMessageBox.ShowInfo(StatusMessage, "比较");
                return;
            }

            StatusMessage = $"已导出 {rows.Count} 条比较结果";
        }

        [RelayCommand]
        private void PrintPreview()
        {
            StatusMessage = "打印预览功能已预留";
            AppMessageBox.ShowInfo("打印预览功能已预留。", "比较");
        }

        [RelayCommand]
        private void Print()
        {
            StatusMessage = "打印功能已预留";
            AppMessageBox.ShowInfo("打印功能已预留。", "比较");
        }

        private void UpdateModeState()
        {
            LeftSourceTitle = CompareMode == ParameterCompareMode.FileVsFile ? "文件1" : "设备1";
            RightSourceTitle = CompareMode == ParameterCompareMode.DeviceVsDevice ? "设备2" : "文件2";

            OnPropertyChanged(nameof(IsDeviceVsDevice));
            OnPropertyChanged(nameof(IsDeviceVsFile));
            OnPropertyChanged(nameof(IsFileVsFile));
            OnPropertyChanged(nameof(LeftDeviceVisibility));
            OnPropertyChanged(nameof(RightDeviceVisibility));
            OnPropertyChanged(nameof(LeftFileVisibility));
            OnPropertyChanged(nameof(RightFileVisibility));
            // Results from the previous mode are discarded, so the grid never shows rows from a
            // source kind that is no longer selected.
            ClearResults();
        }

        private void ClearResults()
        {
            _allGroups.Clear();
            CompareGroups.Clear();
            OnPropertyChanged(nameof(HasResults));
            StatusMessage = "请选择对比来源后点击比较";
        }

        private Task<ParameterCompareSourceData> BuildLeftSourceAsync()
        {
            // Both sides resolve synchronously, and the results are wrapped in completed tasks for
            // the awaiting CompareAsync.
            return CompareMode == ParameterCompareMode.FileVsFile
                ? Task.FromResult(BuildFileSource(LeftFilePath, "文件1"))
                : Task.FromResult(BuildDeviceSource(LeftDevice, "设备1"));
        }

        private Task<ParameterCompareSourceData> BuildRightSourceAsync()
        {
            return CompareMode == ParameterCompareMode.DeviceVsDevice
                ? Task.FromResult(BuildDeviceSource(RightDevice, "设备2"))
                : Task.FromResult(BuildFileSource(RightFilePath, "文件2"));
        }

        private ParameterCompareSourceData BuildDeviceSource(ParameterCompareDeviceOption? option, string sourceTitle)
        {
            if (option == null)
            {
                throw new InvalidOperationException($"请先选择{sourceTitle}");
            }

            // The device's own catalog travels with its values, so two devices with different
            // catalogs still contribute every definition each one has.
            return new ParameterCompareSourceData(
                option.Session.DisplayName,
                option.Session.Catalog,
                BuildDeviceValues(option.Session));
        }

        private ParameterCompareSourceData BuildFileSource(string filePath, string sourceTitle)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new InvalidOperationException($"请先选择{sourceTitle}");
            }

            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException($"{sourceTitle}不存在", filePath);
            }

            // File sources have no catalog of their own, so the definitions of the session the
            // dialog was opened from interpret both files; keys not defined there are dropped.
            return new ParameterCompareSourceData(
                Path.GetFileName(filePath),
                _currentSession.Catalog,
                BuildFileValues(filePath, _currentSession.Catalog));
        }

        private static IReadOnlyDictionary<string, ParameterCompareValue> BuildDeviceValues(IDeviceSession session)
        {
            // Only function-group definitions are included; the dictionary is keyed
            // case-insensitively, so two definitions whose keys differ only by case make
            // ToDictionary throw, and CompareAsync reports that as a failure.
            return session.Catalog.Definitions
                .Where(definition => ParameterGroupPolicy.IsFunctionGroup(definition.Group))
                .Select(definition =>
                {
                    // When the runtime has no value yet, the value text is left empty rather than
                    // formatted from a default.
                    var valueText = session.Runtime.TryGetActualValue(definition.Key, out var value)
                        ? FormatParameterValue(definition, value)
                        : string.Empty;
                    return BuildValue(definition, valueText, valueText);
                })
                .ToDictionary(value => value.Key, StringComparer.OrdinalIgnoreCase);
        }

        private static IReadOnlyDictionary<string, ParameterCompareValue> BuildFileValues(string filePath, IParameterCatalog catalog)
        {
            var entries = ReadCompareEntries(filePath);
            // Catalog definitions absent from the file are left out of the map, so they later
            // appear as present on the other side only.
            return catalog.Definitions
                .Where(definition => ParameterGroupPolicy.IsFunctionGroup(definition.Group) && entries.ContainsKey(definition.Key))
                .Select(definition => BuildValue(definition, entries[definition.Key], entries[definition.Key]))
                .ToDictionary(value => value.Key, StringComparer.OrdinalIgnoreCase);
        }

        private static IReadOnlyDictionary<string, string> ReadCompareEntries(string filePath)
        {
            // The first list holds the accepted headers for the key column and the second those
            // for the value column, which lets files exported by different screens be read.
            return ParameterCsvHelper.ReadEntries(filePath, ["参数", "功能码", "Key", "Parameter"], ["当前值", "导入值", "值", "CurrentValue", "Value", "Current Value"]);
        }

        private void RebuildCompareRows(ParameterCompareSourceData leftSource, ParameterCompareSourceData rightSource)
        {
            _allGroups.Clear();

            // The two catalogs are merged by key, case-insensitively. When both define a key, the
            // definition with the lowest address supplies the group and address, and the result is
            // sorted by group name, address and key.
            var definitions = leftSource.Catalog.Definitions
                .Concat(rightSource.Catalog.Definitions)
                .Where(definition => ParameterGroupPolicy.IsFunctionGroup(definition.Group))
                .GroupBy(definition => definition.Key, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderBy(definition => definition.Address).First())
                .OrderBy(definition => definition.Group, StringComparer.OrdinalIgnoreCase)
                .ThenBy(definition => definition.Address)
                .ThenBy(definition => definition.Key, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            var rows = new List<ParameterCompareRowViewModel>();
            foreach (var definition in definitions)
            {
                leftSource.Values.TryGetValue(definition.Key, out var leftValue);
                rightSource.Values.TryGetValue(definition.Key, out var rightValue);
                // Definitions that neither side has a value for are dropped, so keys known only to
                // the catalog never produce empty rows.
                if (leftValue == null && rightValue == null)
                {
                    continue;
                }

                var leftText = leftValue?.CompareText ?? string.Empty;
                var rightText = rightValue?.CompareText ?? string.Empty;
                // A missing side compares as an empty string, so a missing entry against a device
                // entry that has no runtime value counts as equal. Values 50.00 and 50 compare
                // equal because both sides were normalised to 50 in BuildValue.
                var isDifferent = !string.Equals(leftText, rightText, StringComparison.OrdinalIgnoreCase);
                rows.Add(new ParameterCompareRowViewModel(
                    definition.Key,
                    definition.Group,
                    definition.Address,
                    leftValue?.Name ?? ParameterLocalizationService.Instance.GetDisplayName(definition),
                    rightValue?.Name ?? ParameterLocalizationService.Instance.GetDisplayName(definition),
                    leftValue?.ValueText ?? string.Empty,
                    rightValue?.ValueText ?? string.Empty,
                    leftValue?.Note ?? (rightValue == null ? "" : "仅右侧存在"),
                    rightValue?.Note ?? (leftValue == null ? "" : "仅左侧存在"),
                    isDifferent));
            }

            foreach (var group in rows
                     .GroupBy(row => row.Group, StringComparer.OrdinalIgnoreCase)
                     .OrderBy(group => group.Min(row => row.Address))
                     .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase))
            {
                _allGroups.Add(new ParameterCompareGroupViewModel(
                    group.Key,
                    [.. group.OrderBy(row => row.Address).ThenBy(row => row.Key, StringComparer.OrdinalIgnoreCase)]));
            }

            RebuildVisibleGroups();
            // HasResults reads _allGroups, so it stays true even when the filter hides every row.
            OnPropertyChanged(nameof(HasResults));
        }

        private void RebuildVisibleGroups()
        {
            CompareGroups.Clear();
            foreach (var group in _allGroups)
            {
                // Groups whose HasDifferences is false are skipped in both filter states.
                if (!group.HasDifferences)
                {
                    continue;
                }

                var rows = (_showDifferentOnly
                        ? group.Rows.Where(row => row.IsDifferent)
                        : group.Rows)
                    .ToArray();
                if (rows.Length == 0)
                {
                    continue;
                }

                // A new group object is created for display, carrying the stored group's expansion
                // state so that re-filtering keeps it.
                CompareGroups.Add(new ParameterCompareGroupViewModel(group.Group, rows)
                {
                    IsExpanded = group.IsExpanded
                });
            }
        }

        private IReadOnlyList<ParameterCompareRowViewModel> GetAllRows()
        {
            return _allGroups.SelectMany(group => group.Rows).ToArray();
        }

        private IReadOnlyList<ParameterCompareRowViewModel> GetVisibleRows()
        {
            return CompareGroups.SelectMany(group => group.Rows).ToArray();
        }

        /// <summary>
        /// Both callers pass the same text for valueText and compareText. The displayed text stays
        /// as given, while the compare text is normalised so that formatting differences do not
        /// count.
        /// </summary>
        private static ParameterCompareValue BuildValue(ParameterDefinition definition, string valueText, string compareText)
        {
            return new ParameterCompareValue(
                definition.Key,
                definition.Group,
                definition.Address,
                ParameterLocalizationService.Instance.GetDisplayName(definition),
                valueText,
                NormalizeCompareText(compareText),
                ParameterLocalizationService.Instance.GetDescription(definition));
        }

        private static string FormatParameterValue(ParameterDefinition definition, long value)
        {
            return ParameterLocalizationService.Instance.GetDisplayValue(definition, value);
        }

        /// <summary>
        /// Worked cases: 50.00Hz gives the leading number 50.00 and returns 50; 0x1A skips the
        /// decimal path and returns 26; the text run returns RUN; blank input returns an empty
        /// string.
        /// </summary>
        private static string NormalizeCompareText(string valueText)
        {
            if (string.IsNullOrWhiteSpace(valueText))
            {
                return string.Empty;
            }

            var normalized = valueText.Trim();
            // The hex check has to come before the decimal path, because the leading-number scan
            // would read 0x1A as 0.
            var isHex = normalized.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
            var numericPart = ExtractLeadingNumber(normalized);
            if (!isHex && !string.IsNullOrWhiteSpace(numericPart) &&
                decimal.TryParse(numericPart, NumberStyles.Number, CultureInfo.InvariantCulture, out var numericValue))
            {
                // G29 drops trailing zeros of a decimal, so 1.50 and 1.5 both become 1.5.
                return numericValue.ToString("G29", CultureInfo.InvariantCulture);
            }

            if (isHex)
            {
                if (long.TryParse(normalized[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hexValue))
                {
                    return hexValue.ToString(CultureInfo.InvariantCulture);
                }
            }

            // Text that is neither numeric nor valid hex is upper-cased, matching the
            // case-insensitive comparison of the rows.
            return normalized.ToUpperInvariant();
        }

        /// <summary>
        /// Collects digits, signs and dots up to the first other character without checking their
        /// order, so 1.2.3 is returned whole and later fails decimal parsing.
        /// </summary>
        private static string ExtractLeadingNumber(string text)
        {
            var builder = new StringBuilder();
            foreach (var ch in text)
            {
                if (char.IsDigit(ch) || ch == '-' || ch == '+' || ch == '.')
                {
                    builder.Append(ch);
                    continue;
                }

                break;
            }

            return builder.ToString();
        }

        private static string BuildCsvContent(IEnumerable<ParameterCompareRowViewModel> rows)
        {
            // The header row uses generic source labels rather than the current titles; the last
            // column is a yes or no flag taken from IsDifferent.
            return ParameterCsvHelper.BuildCsvContent(
                ["功能组", "索引", "功能码名称/来源1", "功能码名称/来源2", "当前值/来源1", "当前值/来源2", "注释/来源1", "注释/来源2", "是否不同"],
                rows.Select(row => new[]
                {
                    row.Group,
                    row.Key,
                    row.LeftName,
                    row.RightName,
                    row.LeftValue,
                    row.RightValue,
                    row.LeftNote,
                    row.RightNote,
                    row.IsDifferent ? "是" : "否"
                }));
        }

        private static string SanitizeFileName(string text)
        {
            var invalidChars = Path.GetInvalidFileNameChars();
            var sanitized = new string(text.Select(ch => invalidChars.Contains(ch) ? '_' : ch).ToArray());
            // A title made only of whitespace falls back to Compare, so the file name always has a
            // prefix.
            return string.IsNullOrWhiteSpace(sanitized) ? "Compare" : sanitized;
        }

        private static string? SelectCompareFile(string currentPath)
        {
            var dialog = new OpenFileDialog
            {
                Title = UiLanguageService.Instance.Translate("选择功能码文件"),
                Filter = "CSV (*.csv)|*.csv|TXT (*.txt)|*.txt|All Files (*.*)|*.*",
                FileName = currentPath
            };

            // Returns null when the dialog is cancelled or closed; callers treat null as keeping
            // their current path.
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }
    }
}
