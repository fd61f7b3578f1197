/*
 * Shows the communication log newest-first in a rich text box, and can switch to a report of
 * parameter texts whose English lookup still contains Chinese characters. On open it reads the
 * tail of the log file. After that, lines raised by CommunicationLogService's static LogChanged
 * event are queued in _pendingLines and flushed by a one-shot 200 ms timer, so a burst of lines
 * causes one re-render. The subscription and timer are rebuilt on every activation, deactivation
 * and visibility change. As a result, live lines arrive only while the window is active, visible
 * and in log mode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Inverter.Core.Diagnostics;
using Inverter.Core.Parameters;
using Inverter.UI.Localization;
using Inverter.UI.ViewModel;

namespace Inverter.UI.View.Diagnostics
{
    public partial class CommunicationLogWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Caps the displayed lines for both the initial file read and later merges; the oldest
        /// lines beyond this count are dropped.
        /// </summary>
        private const int MaxDisplayLineCount = 5000;
        private readonly DispatcherTimer _refreshTimer;
        /// <summary>
        /// Lines may be added from the event's raising thread, so every access locks on the list
        /// itself.
        /// </summary>
        private readonly List<string> _pendingLines = new List<string>();
        /// <summary>
        /// Keeps subscribe and unsubscribe idempotent; a second += would deliver every line twice.
        /// </summary>
        private bool _isSubscribedToLogChanges;
        private bool _isShowingUntranslatedTexts;
        private string _logText = string.Empty;

        public CommunicationLogWindow()
        {
            InitializeComponent();
            DataContext = this;
            // The timer is started once per batch and stopped inside its own tick, so it acts as a
            // 200 ms debounce rather than a periodic refresh. Background priority lets input and
            // rendering run first.
            _refreshTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(200)
            };
            _refreshTimer.Tick += RefreshTimer_Tick;
            Activated += CommunicationLogWindow_Activated;
            Deactivated += CommunicationLogWindow_Deactivated;
            IsVisibleChanged += CommunicationLogWindow_IsVisibleChanged;
            Closed += CommunicationLogWindow_Closed;
            // Loads the file contents up front; the live subscription is made only later, when the
            // window is activated.
            RefreshLog();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string LogFilePath => CommunicationLogService.LogFilePath;

        public string LogText
        {
            get => _logText;
            set
            {
                // Skips re-rendering the whole document when the text is unchanged.
                if (_logText == value)
                {
                    return;
                }

                _logText = value;
                RenderLogText();
                OnPropertyChanged();
            }
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // The mode flag is cleared before the subscription update so that the update can
            // resubscribe; the log is then reloaded from the file.
            _isShowingUntranslatedTexts = false;
            UpdateLogChangeSubscription();
            RefreshLog();
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            // In report mode, Clear regenerates the report instead of blanking it.
            if (_isShowingUntranslatedTexts)
            {
                ShowUntranslatedTexts();
                return;
            }

            lock (_pendingLines)
            {
                _pendingLines.Clear();
            }

            LogText = string.Empty;
        }

        private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
        {
            // Makes sure the folder exists before the shell is asked to open it. UseShellExecute
            // is needed because the target is a folder, not an executable.
            Directory.CreateDirectory(CommunicationLogService.LogDirectory);
            Process.Start(new ProcessStartInfo
            {
                FileName = CommunicationLogService.LogDirectory,
                UseShellExecute = true
            });
        }

        private void ShowUntranslatedButton_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set before UpdateLogChangeSubscription so the window stays unsubscribed.
            // Queued lines are discarded because this mode never shows them.
            _isShowingUntranslatedTexts = true;
            _refreshTimer.Stop();

            lock (_pendingLines)
            {
                _pendingLines.Clear();
            }

            UpdateLogChangeSubscription();
            ShowUntranslatedTexts();
        }

        private void CommunicationLogWindow_Activated(object sender, EventArgs e)
        {
            // Rebuilds the report on activation so it reflects whichever session is current now.
            if (_isShowingUntranslatedTexts)
            {
                ShowUntranslatedTexts();
            }

            UpdateLogChangeSubscription();
        }

        private void CommunicationLogWindow_Deactivated(object sender, EventArgs e)
        {
            UpdateLogChangeSubscription();
        }

        private void CommunicationLogWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdateLogChangeSubscription();
        }

        private void CommunicationLogWindow_Closed(object sender, EventArgs e)
        {
            // The static event holds a reference to this window. Detaching it and the tick handler
            // lets the closed window be released.
            UnsubscribeLogChanged();
            _refreshTimer.Stop();
            _refreshTimer.Tick -= RefreshTimer_Tick;
        }

        private void CommunicationLogService_LogChanged(object sender, CommunicationLogChangedEventArgs e)
        {
            // The event can be raised on any thread. The handler re-posts itself to the UI thread
            // with a null sender, so all code below runs on the dispatcher thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    CommunicationLogService_LogChanged(null, e)));
                return;
            }

            // Lines that arrive while the window is inactive or hidden are dropped, not queued.
            if (!IsActive || !IsVisible)
            {
                return;
            }

            // The clear is deferred at Background priority rather than applied inline.
            if (e.IsCleared)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    lock (_pendingLines)
                    {
                        _pendingLines.Clear();
                    }

                    LogText = string.Empty;
                }));
                return;
            }

            if (string.IsNullOrEmpty(e.Line))
            {
                return;
            }

            // Worked example: three lines arrive quickly, and all three are queued. The first
            // posted action starts the timer, and the later ones see IsEnabled and do nothing. One
            // tick, 200 ms later, then flushes all three.
            lock (_pendingLines)
            {
                _pendingLines.Add(e.Line);
            }

            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // State is checked again because activation or visibility can change before the
                // posted action runs.
                if (IsActive && IsVisible && !_refreshTimer.IsEnabled)
                {
                    _refreshTimer.Start();
                }
            }));
        }

        private void RefreshTimer_Tick(object sender, EventArgs e)
        {
            // Stopping first makes each tick a one-shot; the next queued line restarts the timer.
            _refreshTimer.Stop();
            if (IsActive && IsVisible && !_isShowingUntranslatedTexts)
            {
                AppendPendingLines();
            }
        }

        /// <summary>
        /// Live lines are taken only while the window is active, visible and showing the log.
        /// </summary>
        private void UpdateLogChangeSubscription()
        {
            // Always unsubscribing first keeps at most one subscription. Stopping the timer leaves
            // queued lines in the list until a later tick.
            UnsubscribeLogChanged();
            _refreshTimer.Stop();
            if (IsActive && IsVisible && !_isShowingUntranslatedTexts)
            {
                SubscribeLogChanged();
            }
        }

        private void SubscribeLogChanged()
        {
            if (_isSubscribedToLogChanges)
            {
                return;
            }

            CommunicationLogService.LogChanged += CommunicationLogService_LogChanged;
            _isSubscribedToLogChanges = true;
        }

        private void UnsubscribeLogChanged()
        {
            if (!_isSubscribedToLogChanges)
            {
                return;
            }

            CommunicationLogService.LogChanged -= CommunicationLogService_LogChanged;
            _isSubscribedToLogChanges = false;
        }

        private void AppendPendingLines()
        {
            string[] pendingRawLines;
            // The queue is snapshotted and cleared under the lock, so the event thread can keep
            // adding lines while this one renders.
            lock (_pendingLines)
            {
                if (_pendingLines.Count == 0)
                {
                    return;
                }

                pendingRawLines = _pendingLines.ToArray();
                _pendingLines.Clear();
            }

            // Queued lines are oldest-first. For example, [a, b, c] becomes "c, b, a" on separate
            // lines, placed above the existing text so the newest line is on top. Trimming then
            // keeps the first 5000 lines.
            string pendingText = string.Join(Environment.NewLine, pendingRawLines.Reverse());
            // An empty log or the placeholder text is replaced rather than prepended to, so the
            // placeholder is not left below live lines.
            if (string.IsNullOrWhiteSpace(LogText) || LogText == EmptyLogText)
            {
                LogText = pendingText;
                return;
            }

            LogText = TrimToLatestLines(pendingText + Environment.NewLine + LogText);
        }

        private void RefreshLog()
        {
            // LogFilePath has no setter of its own, so it is re-announced on each reload.
            OnPropertyChanged(nameof(LogFilePath));
            if (!File.Exists(CommunicationLogService.LogFilePath))
            {
                LogText = "暂无通讯日志。";
                return;
            }

            LogText = ReadLatestLogLines(CommunicationLogService.LogFilePath);
        }

        /// <summary>
        /// Compared against in AppendPendingLines; a log showing exactly this text is treated as
        /// empty.
        /// </summary>
        private static readonly string EmptyLogText = new string(new[]
        {
            '\u6682', '\u65e0', '\u901a', '\u8baf', '\u65e5', '\u5fd7', '\u3002'
        });

        private void ShowUntranslatedTexts()
        {
            // The report needs the current session from the main view model; without one, a
            // message is shown instead.
            var host = MainWindowViewModel.Instance?.ApplicationHost;
            var session = host?.Sessions.CurrentSession;
            if (session == null)
            {
                LogText = "请先打开并选中一个设备版本，再检查功能码未翻译文本。";
                return;
            }

            var entries = GetUntranslatedParameterEntries(session.Catalog.AllDefinitions);
            var title = $"当前版本功能码未翻译中文 ({entries.Count})";
            var contextText = $"设备：{session.DisplayName}    参数目录：{session.Catalog.CatalogId}";
            LogText = entries.Count == 0
                ? title + Environment.NewLine + contextText + Environment.NewLine + Environment.NewLine + "当前版本功能码未检测到未翻译中文。"
                : title + Environment.NewLine + contextText + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, entries);
        }

        private static readonly Regex ChineseCharacterPattern = new Regex(@"[\u4E00-\u9FFF]", RegexOptions.Compiled);
        private static readonly Regex OptionPrefixPattern = new Regex(@"^(?<prefix>\s*(?:[+-]?\d+|0[xX][0-9a-fA-F]+)\s*[:：]\s*)(?<label>.+?)\s*$", RegexOptions.Compiled);

        /// <summary>
        /// Definitions are sorted by address, then by key case-insensitively, and options by value,
        /// so the report order is stable. The name, unit, description and every option label are
        /// each checked; a null option list is skipped.
        /// </summary>
        private static IReadOnlyList<string> GetUntranslatedParameterEntries(IReadOnlyList<ParameterDefinition> definitions)
        {
            var entries = new List<string>();
            foreach (var definition in definitions.OrderBy(item => item.Address).ThenBy(item => item.Key, StringComparer.OrdinalIgnoreCase))
            {
                AddUntranslatedEntry(entries, definition.Key, "名称", definition.DisplayName, TranslateExactForEnglish);
                AddUntranslatedEntry(entries, definition.Key, "单位", definition.Unit, TranslateUnitForEnglish);
                AddUntranslatedEntry(entries, definition.Key, "说明", definition.Description, TranslateDescriptionForEnglish);

                if (definition.Options == null)
                {
                    continue;
                }

                foreach (var option in definition.Options.OrderBy(option => option.Value))
                {
                    AddUntranslatedEntry(entries, definition.Key, $"选项 {option.Value}", option.Label, TranslateOptionForEnglish);
                }
            }

            return entries;
        }

        private static void AddUntranslatedEntry(ICollection<string> entries, string parameterKey, string fieldName, string sourceText, Func<string, string> translator)
        {
            // A null or whitespace-only source becomes empty and is rejected by ContainsChinese.
            // An entry is kept only when the source has a Chinese character and its translation
            // still has one, formatted as "key | field | text".
            var cleaned = sourceText?.Trim() ?? string.Empty;
            if (!ContainsChinese(cleaned) || !ContainsChinese(translator(cleaned)))
            {
                return;
            }

            entries.Add($"{parameterKey} | {fieldName} | {cleaned}");
        }

        private static string TranslateUnitForEnglish(string sourceText)
        {
            // Each line of a unit is looked up separately and the lines are rejoined. The unit
            // therefore counts as untranslated if any line still contains Chinese.
            return string.Join(Environment.NewLine,
                Regex.Split(sourceText, @"\r\n|\n").Select(TranslateExactForEnglish));
        }

        private static string TranslateOptionForEnglish(string sourceText)
        {
            // The whole text is looked up first; the prefix split is tried only when that lookup
            // returned the input unchanged.
            var translated = TranslateExactForEnglish(sourceText);
            if (!string.Equals(translated, sourceText, StringComparison.Ordinal))
            {
                return translated;
            }

            // The prefix is a signed decimal or 0x hex value followed by an ASCII or fullwidth
            // colon. For example, "0x1F: X" keeps "0x1F: " and looks up only "X".
            var match = OptionPrefixPattern.Match(sourceText);
            return !match.Success
                ? translated
                : match.Groups["prefix"].Value + TranslateExactForEnglish(match.Groups["label"].Value.Trim());
        }

        private static string TranslateDescriptionForEnglish(string sourceText)
        {
            var translated = TranslateExactForEnglish(sourceText);
            if (!string.Equals(translated, sourceText, StringComparison.Ordinal))
            {
                return translated;
            }

            // The capturing group makes Regex.Split keep the separators as their own elements. For
            // example, "A；B" gives ["A", "；", "B"], and Concat restores the separators after the
            // loop skips them.
            var segments = Regex.Split(sourceText, @"(\r\n|\n|；|;)");
            for (var index = 0; index < segments.Length; index++)
            {
                if (segments[index] == "\r\n" || segments[index] == "\n" || segments[index] == "；" || segments[index] == ";")
                {
                    continue;
                }

                // Segments come back trimmed, so the whitespace around a translated segment is
                // lost.
                segments[index] = TranslateDescriptionSegmentForEnglish(segments[index]);
            }

            return string.Concat(segments);
        }

        private static string TranslateDescriptionSegmentForEnglish(string sourceText)
        {
            var trimmed = sourceText.Trim();
            var translated = TranslateExactForEnglish(trimmed);
            if (!string.Equals(translated, trimmed, StringComparison.Ordinal))
            {
                return translated;
            }

            // Only the first colon of either width is used. An index of -1 (no colon) or 0 (a
            // leading colon) returns the text unchanged.
            var separatorIndex = trimmed.IndexOfAny(new[] { '：', ':' });
            if (separatorIndex <= 0)
            {
                return translated;
            }

            var prefix = trimmed.Substring(0, separatorIndex).Trim();
            var suffix = trimmed.Substring(separatorIndex + 1).Trim();

            // The two sides are looked up separately and rejoined with an ASCII colon, even when
            // the source used a fullwidth one. For example, "P:" yields the translation of P
            // followed by ":".
            return string.IsNullOrWhiteSpace(suffix)
                ? TranslateExactForEnglish(prefix) + ":"
                : TranslateExactForEnglish(prefix) + ": " + TranslateExactForEnglish(suffix);
        }

        private static string TranslateExactForEnglish(string sourceText)
        {
            // Falls back to the source text when the lookup fails, so callers detect failure by an
            // ordinal comparison with their input.
            return XmlLanguageTextProvider.Instance.TryTranslate(sourceText, "en-US", out var translated, false)
                ? translated
                : sourceText;
        }

        private static bool ContainsChinese(string text)
        {
            // Matches the CJK Unified Ideographs range U+4E00–U+9FFF; fullwidth punctuation alone
            // does not count.
            return !string.IsNullOrWhiteSpace(text) && ChineseCharacterPattern.IsMatch(text);
        }

        private static string ReadLatestLogLines(string filePath)
        {
            // Streams the file and keeps its last 5000 lines, reversed so the newest comes first,
            // which matches the prepend order of live lines.
            var latestLines = File.ReadLines(filePath).TakeLast(MaxDisplayLineCount).Reverse();
            return string.Join(Environment.NewLine, latestLines);
        }

        private static string TrimToLatestLines(string text)
        {
            // For example, 5003 lines keep the first 5000, which are the newest, and drop the 3
            // oldest.
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            var lines = text.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            return lines.Length <= MaxDisplayLineCount
                ? text
                : string.Join(Environment.NewLine, lines.Take(MaxDisplayLineCount));
        }

        private void RenderLogText()
        {
            var paragraph = new Paragraph
            {
                Margin = new Thickness(0)
            };

            // The whole document is rebuilt on every LogText change, with one Run per line for up
            // to 5000 lines.
            var lines = LogText.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            for (var index = 0; index < lines.Length; index++)
            {
                paragraph.Inlines.Add(new Run(lines[index])
                {
                    Foreground = ResolveLogLineBrush(lines[index])
                });

                // A LineBreak goes only between lines, so no trailing empty line is added.
                if (index < lines.Length - 1)
                {
                    paragraph.Inlines.Add(new LineBreak());
                }
            }

            LogRichTextBox.Document = new FlowDocument(paragraph)
            {
                PagePadding = new Thickness(0)
            };
            // Newest lines are at the top, so the view returns to the start after each render.
            LogRichTextBox.ScrollToHome();
        }

        private static Brush ResolveLogLineBrush(string line)
        {
            // The failure-frame marker is checked first, so it takes precedence over the ERR
            // marker.
            if (line.Contains("失败应答帧：", StringComparison.Ordinal))
            {
                return Brushes.IndianRed;
            }

            return line.Contains("| ERR |", StringComparison.Ordinal)
                ? Brushes.DodgerBlue
                : Brushes.Black;
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name; for example, the LogText setter
        /// raises "LogText".
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
