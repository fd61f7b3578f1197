/*
 * Freezable holding one Data dependency property, default null; as a Freezable placed in resources
 * it can inherit a DataContext, letting bindings reach data outside the visual tree.
 */
using System.Windows;

namespace Inverter.UI.Base;

/// <summary>
/// 数据绑定代理
/// </summary>
public sealed class BindingProxy : Freezable
{
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register("Data", typeof(object), typeof(BindingProxy), new UIPropertyMetadata(null));

    /// <summary>
    /// 数据
    /// </summary>
    public object Data
    {
        get => GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    protected override Freezable CreateInstanceCore()
    {
        return new BindingProxy();
    }
}
