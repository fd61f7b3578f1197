/*
 * Translates Chinese source text into other languages using XML language packs, which are loaded
 * once into a dictionary keyed by the Chinese text. Each entry maps language codes to text.
 * Translate and TryTranslate trim the input and skip lookup when the language code is blank or
 * starts with "zh". Otherwise they call TryTranslateCore, which does an exact lookup and can
 * record text that still contains Chinese into a lock-guarded set. GetUntranslatedTexts and
 * ClearUntranslatedTexts read and reset that set.
 */
using System.IO;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Inverter.UI.Localization;

/// <summary>
/// 基于当前工程资源配置的语言翻译提供器。
/// 优先读取 ParameterLanguagePack.xml；在 Xaml/CS 中使用 UiText 扩展时优先按 key 读取资源文件文本。
/// </summary>
public sealed class XmlLanguageTextProvider
{
    /// <summary>
    /// 翻译语言包文件名顺序。
    /// </summary>
    private static readonly string[] LanguagePackFileNames =
    [
        "ParameterLanguagePack.xml",
        "LanguagePack.xml"
    ];

    /// <summary>
    /// 单例。
    /// </summary>
    public static XmlLanguageTextProvider Instance { get; } = new();

    /// <summary>
    /// The outer keys are Chinese source text and are compared ordinally. The inner keys are
    /// language codes and are compared case-insensitively.
    /// </summary>
    private readonly Lazy<IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>> _translations;
    private readonly object _untranslatedTextsLock = new();
    /// <summary>
    /// The set is ordinal, so texts that differ only in case or spacing are kept as separate
    /// entries. It is only touched while holding _untranslatedTextsLock.
    /// </summary>
    private readonly HashSet<string> _untranslatedTexts = new(StringComparer.Ordinal);

    /// <summary>
    /// 初始化语言包懒加载器。
    /// </summary>
    private XmlLanguageTextProvider()
    {
        // No file is read until the first lookup touches Value. The result is then kept, so edits
        // to the packs at runtime are not seen.
        _translations = new Lazy<IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>>(LoadTranslations);
    }

    /// <summary>
    /// 翻译文本；未命中时返回原文。
    /// </summary>
    public string Translate(string? sourceText, string languageCode)
    {
        if (string.IsNullOrWhiteSpace(sourceText))
        {
            return string.Empty;
        }

        var normalizedSource = sourceText.Trim();
        var normalizedLanguageCode = NormalizeLanguageCode(languageCode);
        // Codes such as "zh-CN", "zh-TW" or "ZH" return the source unchanged, because the packs
        // hold Chinese as the source side.
        if (string.IsNullOrWhiteSpace(normalizedLanguageCode) ||
            normalizedLanguageCode.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
        {
            return normalizedSource;
        }

        return TryTranslateCore(normalizedSource, normalizedLanguageCode, out var translatedText, true)
            ? translatedText
            : normalizedSource;
    }

    /// <summary>
    /// 尝试翻译文本，并告知是否已命中翻译。
    /// </summary>
    public bool TryTranslate(string? sourceText, string languageCode, out string translatedText)
    {
        return TryTranslate(sourceText, languageCode, out translatedText, true);
    }

    /// <summary>
    /// 尝试翻译文本；trackUntranslated=false 时仅探测翻译，不计入未翻译清单（用于纯运行期状态值）。
    /// </summary>
    public bool TryTranslate(string? sourceText, string languageCode, out string translatedText, bool trackUntranslated)
    {
        if (string.IsNullOrWhiteSpace(sourceText))
        {
            translatedText = string.Empty;
            return false;
        }

        var normalizedSource = sourceText.Trim();
        var normalizedLanguageCode = NormalizeLanguageCode(languageCode);
        if (string.IsNullOrWhiteSpace(normalizedLanguageCode) ||
            normalizedLanguageCode.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
        {
            translatedText = normalizedSource;
            // For Chinese or blank codes this returns false with the source copied out, the same
            // result as a miss.
            return false;
        }

        return TryTranslateCore(normalizedSource, normalizedLanguageCode, out translatedText, trackUntranslated);
    }

    /// <summary>
    /// 返回最近运行时发现且仍未找到翻译的文本清单。
    /// </summary>
    public IReadOnlyList<string> GetUntranslatedTexts()
    {
        lock (_untranslatedTextsLock)
        {
            // Returns a sorted copy taken under the lock, so callers can enumerate it while other
            // threads keep adding.
            return _untranslatedTexts
                .OrderBy(static text => text, StringComparer.Ordinal)
                .ToArray();
        }
    }

    /// <summary>
    /// 清空运行时已收集的未翻译文本清单。
    /// </summary>
    public void ClearUntranslatedTexts()
    {
        lock (_untranslatedTextsLock)
        {
            _untranslatedTexts.Clear();
        }
    }

    /// <summary>
    /// 统一执行直接命中的翻译查找，并在开启统计时记录漏网文本。
    /// </summary>
    private bool TryTranslateCore(string sourceText, string languageCode, out string translatedText, bool trackUntranslated)
    {
        if (TryGetDirectTranslation(sourceText, languageCode, out translatedText))
        {
            // On a hit, tracking still runs; it records the text only when the stored translation
            // itself still contains Chinese.
            if (trackUntranslated)
            {
                TrackUntranslatedText(sourceText, translatedText);
            }
            return true;
        }

        // On a miss, the trimmed source is returned as the translation.
        translatedText = sourceText;
        if (trackUntranslated)
        {
            TrackUntranslatedText(sourceText, translatedText);
        }
        return false;
    }

    /// <summary>
    /// 统计漏网翻译文本；仅收集“原始文本包含中文且最终仍包含中文”的条目。
    /// </summary>
    private void TrackUntranslatedText(string sourceText, string translatedText)
    {
        // Source "OK" is never recorded. A Chinese source translated to "Start" is not recorded
        // either.
        if (!ContainsChinese(sourceText) || !ContainsChinese(translatedText))
        {
            return;
        }

        lock (_untranslatedTextsLock)
        {
            _untranslatedTexts.Add(sourceText);
        }
    }

    /// <summary>
    /// 判断文本是否包含中文字符；只在存在中文时才认为它可能是漏翻译。
    /// </summary>
    private static bool ContainsChinese(string text)
    {
        // Only U+3400 to U+9FFF count, so text containing only Chinese punctuation or characters
        // outside this range is not treated as Chinese.
        return text.Any(static character => character is >= '\u3400' and <= '\u9fff');
    }

    /// <summary>
    /// 直接在翻译字典中查找完整句子译文。
    /// </summary>
    private bool TryGetDirectTranslation(string sourceText, string languageCode, out string translatedText)
    {
        // The match is exact and case-sensitive on the whole trimmed text; there is no partial or
        // word-level matching.
        if (_translations.Value.TryGetValue(sourceText, out var translationPair) &&
            translationPair.TryGetValue(languageCode, out var directTranslatedText) &&
            !string.IsNullOrWhiteSpace(directTranslatedText))
        {
            translatedText = directTranslatedText;
            return true;
        }

        translatedText = sourceText;
        return false;
    }

    /// <summary>
    /// 从项目资源配置中加载中文到其他语言的翻译字典。
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> LoadTranslations()
    {
        var result = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);

        try
        {
            // Every pack that exists is loaded in this order. A later file overwrites earlier
            // entries for the same Chinese text, so LanguagePack.xml wins on duplicates.
            foreach (var configFile in LanguagePackFileNames)
            {
                var configPath = ResolveConfigFilePath(configFile);
                if (string.IsNullOrWhiteSpace(configPath) || !File.Exists(configPath))
                {
                    continue;
                }

                var document = XDocument.Load(configPath);
                var packages = document.Root?.Elements("LanguagePackage") ?? Enumerable.Empty<XElement>();
                foreach (var package in packages)
                {
                    // A package missing either element, or with a blank value, is skipped.
                    var sourceText = package.Element("CH_String")?.Value?.Trim();
                    var englishText = package.Element("EN_String")?.Value?.Trim();
                    if (string.IsNullOrWhiteSpace(sourceText) ||
                        string.IsNullOrWhiteSpace(englishText))
                    {
                        continue;
                    }

                    // Only zh-CN, zh-CHS and en-US are stored. "EN-us" matches, but "en" or
                    // "en-GB" always misses.
                    result[sourceText] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["zh-CN"] = sourceText,
                        ["zh-CHS"] = sourceText,
                        ["en-US"] = englishText
                    };
                }
            }

            return result;
        }
        catch
        {
            // Any failure, such as malformed XML, discards every entry, including those from a
            // file that loaded earlier. Lazy then keeps this empty dictionary.
            return new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// 查找运行目录下的翻译配置文件，兼容当前仓库的输出目录结构。
    /// </summary>
    private static string? ResolveConfigFilePath(string fileName)
    {
        // 优先查找基础目录下的约定路径。
        var primaryPath = Path.Combine(AppContext.BaseDirectory, "config", fileName);
        if (File.Exists(primaryPath))
        {
            return primaryPath;
        }

        // Walks up from the base directory to the root, so the nearest ancestor holding
        // ResConfig/config wins.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory is not null)
        {
            var candidate = Path.Combine(directory.FullName, "ResConfig", "config", fileName);
            if (File.Exists(candidate))
            {
                return candidate;
            }

            directory = directory.Parent;
        }

        return null;
    }

    /// <summary>
    /// 规范化语言代码。
    /// </summary>
    private static string NormalizeLanguageCode(string? languageCode)
    {
        // Only trims the code; case and regional form are left as given.
        return string.IsNullOrWhiteSpace(languageCode) ? string.Empty : languageCode.Trim();
    }
}
