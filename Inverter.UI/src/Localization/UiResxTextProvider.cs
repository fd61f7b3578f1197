/*
 * Reads localized strings from the assembly's embedded resources through one shared
 * ResourceManager, exposed as a single instance. The two-argument TryGetString looks up a trimmed
 * key in the requested culture and reports failure rather than throwing when the culture or the
 * resources cannot be found. The four-argument overload first splits a "key|fallback" string at
 * its first pipe, hands back the fallback part, and passes only the key part to the two-argument
 * overload.
 */
using System.Globalization;
using System.Resources;

namespace Inverter.UI.Localization;

/// <summary>
/// 统一管理 UI 资源文件文本提供器。
/// </summary>
public sealed class UiResxTextProvider
{
    private static readonly ResourceManager ResourceManager = new("Inverter.UI.Properties.Resources", typeof(UiResxTextProvider).Assembly);

    /// <summary>
    /// 获取资源文本提供器实例。
    /// </summary>
    public static UiResxTextProvider Instance { get; } = new();

    /// <summary>
    /// 私有构造，避免外部重复创建。
    /// </summary>
    private UiResxTextProvider()
    {
    }

    /// <summary>
    /// 从资源文件读取键值文本。
    /// </summary>
    public bool TryGetString(string key, string languageCode, out string value)
    {
        value = string.Empty;
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        try
        {
            // A blank language code falls back to the invariant culture; an unknown code makes the
            // CultureInfo constructor throw CultureNotFoundException, which is caught below.
            var culture = string.IsNullOrWhiteSpace(languageCode)
                ? CultureInfo.InvariantCulture
                : new CultureInfo(languageCode);

            var text = ResourceManager.GetString(key.Trim(), culture);
            // A resource that exists but is blank counts as missing, so the caller shows its
            // fallback instead of empty text.
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            value = text.Trim();
            return true;
        }
        catch (CultureNotFoundException)
        {
            return false;
        }
        catch (MissingManifestResourceException)
        {
            return false;
        }
    }

    /// <summary>
    /// 支持 key|中文兜底文本 格式，优先按 key 读取资源。
    /// </summary>
    public bool TryGetString(string keyOrText, string languageCode, out string value, out string fallbackText)
    {
        value = string.Empty;
        fallbackText = string.Empty;
        if (string.IsNullOrWhiteSpace(keyOrText))
        {
            return false;
        }

        var normalized = keyOrText.Trim();
        var separatorIndex = normalized.IndexOf('|');
        // The pipe needs text on both sides: "|Save" (index 0) and "Save|" (last character) are
        // used whole, both as key and as fallback.
        if (separatorIndex <= 0 || separatorIndex >= normalized.Length - 1)
        {
            fallbackText = normalized;
            return TryGetString(normalized, languageCode, out value);
        }

        // For "btnSave|Save", separatorIndex is 7, so the key is "btnSave" and the fallback is
        // "Save".
        var key = normalized[..separatorIndex].Trim();
        fallbackText = normalized[(separatorIndex + 1)..].Trim();

        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        return TryGetString(key, languageCode, out value);
    }
}
