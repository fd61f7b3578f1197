using System.Windows.Data;
using System.Windows.Markup;

namespace Inverter.UI.Localization;

/// <summary>
/// 静态界面文本标记扩展：优先按 key（或带兜底文本的 key 串）解析资源文本。
/// </summary>
[MarkupExtensionReturnType(typeof(object))]
public sealed class UiTextExtension : MarkupExtension
{
    /// <summary>
    /// 文本 Key。
    /// </summary>
    [ConstructorArgument("key")]
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// 无参构造（XAML 标签形式：{loc:UiText Key=xxx} 或 Key="xxx|中文"）。
    /// </summary>
    public UiTextExtension()
    {
    }

    /// <summary>
    /// 构造扩展。
    /// </summary>
    public UiTextExtension(string key)
    {
        Key = key;
    }

    /// <summary>
    /// 绑定到全局语言版本 + UiText 转换器，转换器返回 UiLanguageService.Translate 结果（资源文件优先）。
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // Binding to the language version instead of computing a string once makes the text
        // re-translate whenever that property raises a change notification.
        var binding = new Binding(nameof(UiLanguageService.LanguageVersion))
        {
            Source = UiLanguageService.Instance,
            Mode = BindingMode.OneWay,
            Converter = UiTextBindingConverter.Instance,
            ConverterParameter = Key
        };

        // Letting the Binding provide its own value keeps the expression live on a
        // dependency-property target; inside a template it returns the extension itself for later
        // application.
        return binding.ProvideValue(serviceProvider);
    }
}

/// <summary>
/// 静态文本绑定转换器：参数为原始 key/中文文本，返回当前界面语言的翻译结果（资源文件优先）。
/// </summary>
public sealed class UiTextBindingConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// 共享实例。
    /// </summary>
    public static UiTextBindingConverter Instance { get; } = new();

    /// <summary>
    /// 将转换器参数（原始文本/key）通过 Translate 翻译为当前语言文本。
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // The bound value is only a change trigger; the text to translate is carried in the
        // converter parameter, so null or an empty key reaches Translate unchanged.
        var sourceText = parameter?.ToString();
        return UiLanguageService.Instance.Translate(sourceText);
    }

    /// <summary>
    /// 不支持回写。
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // The binding is one-way, so converting back is never needed.
        throw new NotSupportedException();
    }
}
