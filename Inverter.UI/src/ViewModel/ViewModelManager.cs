/*
 * Keeps a process-wide registry of view models keyed by their type's short name, which lets code
 * look them up by generic type or by a name string. OpenDocument works through a registered
 * CenterDockViewModel and does nothing if none is registered.
 */
using Inverter.UI.Base;

namespace Inverter.UI.ViewModel;

/// <summary>
/// 保存主窗口会话内仍属于当前应用实例的全局单例窗口 ViewModel。
/// </summary>
public sealed class ViewModelManager
{
    public static ViewModelManager Instance { get; } = new();

    private readonly Dictionary<string, BaseViewModel> _viewModels = new();

    private ViewModelManager() { }

    /// <summary>
    /// 登记已创建的单例窗口 ViewModel。
    /// </summary>
    public void Register<T>(T viewModel) where T : BaseViewModel
    {
        // Keys use Type.Name without the namespace. Registering again under the same name replaces
        // the earlier instance.
        var typeName = typeof(T).Name;

        _viewModels[typeName] = viewModel;
    }

    public void OpenDocument(
        string pageKey,
        string? deviceName = null,
        DockDocumentRegion region = DockDocumentRegion.Center)
    {
        if (TryGet<CenterDockViewModel>(out var centerDockViewModel))
        {
            centerDockViewModel!.OpenDocument(pageKey, deviceName, region, null, null);
        }
    }

    public T Get<T>() where T : BaseViewModel
    {
        var typeName = typeof(T).Name;

        if (_viewModels.TryGetValue(typeName, out var viewModel))
        {
            return (T)viewModel;
        }

        throw new InvalidOperationException($"VM {typeName} 未注册");
    }

    public bool TryGet<T>(out T? viewModel) where T : BaseViewModel
    {
        var typeName = typeof(T).Name;

        if (_viewModels.TryGetValue(typeName, out var registeredViewModel))
        {
            viewModel = (T)registeredViewModel;
            return true;
        }

        viewModel = default;
        return false;
    }

    /// <summary>
    /// Looks up by the raw string key, such as "CenterDockViewModel". It returns null when the key
    /// is absent, where Get&lt;T&gt; would throw.
    /// </summary>
    public BaseViewModel? Get(string vmName)
    {
        _viewModels.TryGetValue(vmName, out var viewModel);
        return viewModel;
    }

    public void Clear()
    {
        _viewModels.Clear();
    }
}
