/*
 * Reads and writes two settings in the SystemSettings section of config/setup.ini beside the
 * application binaries. The load methods stream lines, track the current bracketed header, and
 * return the first matching key inside SystemSettings. They fall back to a default when the file,
 * key or value is missing or unparsable. The save methods load the whole file into a list, locate
 * the section and key with the Find helpers, replace or insert one line, and write every line
 * back. All four public methods lock SyncRoot, so reads and writes within the process do not
 * interleave.
 */
using System.IO;

namespace Inverter.UI.Services.Settings;

/// <summary>
/// 应用启动页面设置服务，配置文件位于 WPF 启动目录下 config/setup.ini 的 SystemSettings 分区。
/// </summary>
public static class StartupPageSettingsService
{
    private const string SectionName = "SystemSettings";
    private const string StartupPageKey = "startupPage";
    private const string ShowProjectNavigationKey = "showProjectNavigationOnStartup";
    /// <summary>
    /// This lock is process-local, so another process editing setup.ini is not coordinated with it.
    /// </summary>
    private static readonly object SyncRoot = new();

    /// <summary>
    /// The path is recomputed on each access from the application base directory, so it does not
    /// depend on the current working directory.
    /// </summary>
    private static string SetupIniFilePath =>
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", "setup.ini");

    /// <summary>
    /// 从 setup.ini 加载启动页设置。
    /// </summary>
    public static StartupPageKind Load()
    {
        lock (SyncRoot)
        {
            // A missing file, a missing key and an unparsable value all fall back to FunctionCode.
            if (!File.Exists(SetupIniFilePath))
            {
                return StartupPageKind.FunctionCode;
            }

            var currentSection = string.Empty;
            foreach (var rawLine in File.ReadLines(SetupIniFilePath))
            {
                var line = rawLine.Trim();
                // Any bracketed line switches sections, so keys count only between a
                // SystemSettings header, in any case with inner spaces trimmed, and the next
                // header.
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    currentSection = line[1..^1].Trim();
                    continue;
                }

                if (!string.Equals(currentSection, SectionName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var separatorIndex = line.IndexOf('=');
                // Blank lines and lines with no '=' or a leading '=' are skipped.
                if (separatorIndex <= 0)
                {
                    continue;
                }

                var key = line[..separatorIndex].Trim();
                if (!string.Equals(key, StartupPageKey, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The first matching key wins. Enum.TryParse ignores case here, and an unknown
                // name returns the default instead of scanning later lines.
                return Enum.TryParse<StartupPageKind>(line[(separatorIndex + 1)..].Trim(), ignoreCase: true, out var parsed)
                    ? parsed
                    : StartupPageKind.FunctionCode;
            }

            return StartupPageKind.FunctionCode;
        }
    }

    /// <summary>
    /// 从 setup.ini 加载启动时是否自动展示项目模块。
    /// </summary>
    public static bool LoadShowProjectNavigationOnStartup()
    {
        lock (SyncRoot)
        {
            if (!File.Exists(SetupIniFilePath))
            {
                return true;
            }

            var currentSection = string.Empty;
            foreach (var rawLine in File.ReadLines(SetupIniFilePath))
            {
                var line = rawLine.Trim();
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    currentSection = line[1..^1].Trim();
                    continue;
                }

                if (!string.Equals(currentSection, SectionName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var separatorIndex = line.IndexOf('=');
                if (separatorIndex <= 0)
                {
                    continue;
                }

                var key = line[..separatorIndex].Trim();
                if (!string.Equals(key, ShowProjectNavigationKey, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var value = line[(separatorIndex + 1)..].Trim();
                // The result is true unless the value parses as false. For example, "False" gives
                // false, while "no" or an empty value gives true.
                return !bool.TryParse(value, out var parsed) || parsed;
            }

            return true;
        }
    }

    /// <summary>
    /// 将启动页设置写入 setup.ini。
    /// </summary>
    public static void Save(StartupPageKind startupPage)
    {
        lock (SyncRoot)
        {
            var directory = Path.GetDirectoryName(SetupIniFilePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // When the file does not exist, the list starts empty, so the first save produces a
            // file holding only the new section.
            var lines = File.Exists(SetupIniFilePath)
                ? File.ReadAllLines(SetupIniFilePath).ToList()
                : [];

            var sectionStartIndex = FindSectionStart(lines, SectionName);
            if (sectionStartIndex < 0)
            {
                // A blank line separates the new section from existing content unless the file
                // already ends with one.
                if (lines.Count > 0 && !string.IsNullOrWhiteSpace(lines[^1]))
                {
                    lines.Add(string.Empty);
                }

                lines.Add($"[{SectionName}]");
                lines.Add($"{StartupPageKey}={startupPage}");
            }
            else
            {
                var sectionEndIndex = FindSectionEnd(lines, sectionStartIndex);
                var keyIndex = FindKey(lines, sectionStartIndex + 1, sectionEndIndex, StartupPageKey);
                if (keyIndex >= 0)
                {
                    lines[keyIndex] = $"{StartupPageKey}={startupPage}";
                }
                else
                {
                    // Inserting at the end index puts the key just before the next header, after
                    // any trailing blank lines. Example: "[SystemSettings]", "a=1", "", "[Other]"
                    // gives an end index of 3, so the key lands at index 3, ahead of "[Other]".
                    lines.Insert(sectionEndIndex, $"{StartupPageKey}={startupPage}");
                }
            }

            // The enum is written by name, which Load parses back case-insensitively.
            File.WriteAllLines(SetupIniFilePath, lines);
        }
    }

    /// <summary>
    /// 将启动时是否自动展示项目模块写入 setup.ini。
    /// </summary>
    public static void SaveShowProjectNavigationOnStartup(bool showNavigation)
    {
        lock (SyncRoot)
        {
            var directory = Path.GetDirectoryName(SetupIniFilePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var lines = File.Exists(SetupIniFilePath)
                ? File.ReadAllLines(SetupIniFilePath).ToList()
                : [];

            var sectionStartIndex = FindSectionStart(lines, SectionName);
            if (sectionStartIndex < 0)
            {
                if (lines.Count > 0 && !string.IsNullOrWhiteSpace(lines[^1]))
                {
                    lines.Add(string.Empty);
                }

                lines.Add($"[{SectionName}]");
                // A bool is written as True or False, which bool.TryParse reads back.
                lines.Add($"{ShowProjectNavigationKey}={showNavigation}");
            }
            else
            {
                var sectionEndIndex = FindSectionEnd(lines, sectionStartIndex);
                var keyIndex = FindKey(lines, sectionStartIndex + 1, sectionEndIndex, ShowProjectNavigationKey);
                if (keyIndex >= 0)
                {
                    lines[keyIndex] = $"{ShowProjectNavigationKey}={showNavigation}";
                }
                else
                {
                    lines.Insert(sectionEndIndex, $"{ShowProjectNavigationKey}={showNavigation}");
                }
            }

            File.WriteAllLines(SetupIniFilePath, lines);
        }
    }

    private static int FindSectionStart(IReadOnlyList<string> lines, string sectionName)
    {
        for (var index = 0; index < lines.Count; index++)
        {
            // Only the first matching header is used, compared after trimming and ignoring case.
            if (string.Equals(lines[index].Trim(), $"[{sectionName}]", StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return -1;
    }

    private static int FindSectionEnd(IReadOnlyList<string> lines, int sectionStart)
    {
        for (var index = sectionStart + 1; index < lines.Count; index++)
        {
            var line = lines[index].Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                return index;
            }
        }

        // Returning the count lets callers insert at the end of the list when the section is the
        // last one.
        return lines.Count;
    }

    private static int FindKey(
        IReadOnlyList<string> lines,
        int startIndex,
        int endIndex,
        string key)
    {
        for (var index = startIndex; index < endIndex; index++)
        {
            var line = lines[index].Trim();
            var separatorIndex = line.IndexOf('=');
            if (separatorIndex <= 0)
            {
                continue;
            }

            // Keys are compared trimmed and case-insensitively, and the first match within the
            // half-open range is returned.
            if (string.Equals(line[..separatorIndex].Trim(), key, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return -1;
    }
}
