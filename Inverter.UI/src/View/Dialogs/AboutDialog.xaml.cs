/*
 * Shows an about window whose version and build-date lines come from the AboutForm section of
 * config/setup.ini under the application's base directory, with built-in defaults used when the
 * file or a key is missing. The constructor reads the file once, passes each labelled line through
 * the UI language service, and then makes the window its own data context so the XAML can bind to
 * the two text properties. A hyperlink opens its target with the shell, and the confirm button
 * closes the window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Navigation;

namespace Inverter.UI.View.Dialogs
{
    public partial class AboutDialog : Window
    {
        public AboutDialog()
        {
            InitializeComponent();
            // The two get-only properties raise no change notification, so they are filled before
            // DataContext is assigned below.
            var (version, buildDate) = ReadVersionInfoFromIni();
            // The whole interpolated line, label and value together, is what gets passed to
            // Translate, not only the label.
            VersionText = Inverter.UI.Localization.UiLanguageService.Instance.Translate(
                $"版本信息：{version}");
            BuildDateText = Inverter.UI.Localization.UiLanguageService.Instance.Translate(
                $"生成日期：{buildDate}");
            DataContext = this;
        }

        public string VersionText { get; }

        public string BuildDateText { get; }

        /// <summary>
        /// Minimal INI reader: a bracketed line starts a section, lines starting with ';' or '#'
        /// are skipped, and only key=value lines inside AboutForm (matched in any case) are used.
        /// The keys "ver" and "date" also match in any case, a blank value keeps the default, and a
        /// later duplicate key overwrites an earlier one. For example, "[aboutform]" followed by "
        /// Ver = V2 " gives the version "V2".
        /// </summary>
        private static (string Version, string BuildDate) ReadVersionInfoFromIni()
        {
            string iniPath = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "config",
                "setup.ini");

            if (!File.Exists(iniPath))
            {
                return ("V1.0.5", "2026.08.18");
            }

            string currentSection = string.Empty;
            string version = "V1.0.5";
            string buildDate = "2026.08.18";

            foreach (string rawLine in File.ReadLines(iniPath))
            {
                string line = rawLine.Trim();
                if (string.IsNullOrWhiteSpace(line) ||
                    line.StartsWith(';') ||
                    line.StartsWith('#'))
                {
                    continue;
                }

                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    // The range 1..^1 strips both brackets and Trim then removes inner spaces, so
                    // "[ AboutForm ]" becomes "AboutForm".
                    currentSection = line[1..^1].Trim();
                    continue;
                }

                if (!string.Equals(
                        currentSection,
                        "AboutForm",
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The split happens at the first '=', so a value may itself contain '=':
                // "date=a=b" yields the value "a=b".
                int separatorIndex = line.IndexOf('=');
                if (separatorIndex < 0)
                {
                    continue;
                }

                string key = line[..separatorIndex].Trim();
                string value = line[(separatorIndex + 1)..].Trim();
                if (string.Equals(key, "ver", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(value))
                {
                    version = value;
                }
                else if (string.Equals(key, "date", StringComparison.OrdinalIgnoreCase) &&
                         !string.IsNullOrWhiteSpace(value))
                {
                    buildDate = value;
                }
            }

            return (version, buildDate);
        }

        private void WebsiteHyperlink_RequestNavigate(
            object sender,
            RequestNavigateEventArgs e)
        {
            // UseShellExecute hands the URI to the OS default handler, and setting Handled stops
            // the navigation from routing any further.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
            {
                UseShellExecute = true
            });
            e.Handled = true;
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
