/*
 * Base for documents in the dock panes. It holds a fixed ID, region and close flag, plus
 * observable title, active and dirty state. It supplies default hooks that the dock manager calls:
 * ApplyNavigation after a document is opened or reused, BelongsToSession for session-wide closes
 * and title refreshes, PrepareCloseAsync before removal, and Dispose when DisposeOnClose is true.
 * By default no navigation is handled, no session is claimed and closing finishes immediately.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Inverter.UI.Base;
using Inverter.UI.Navigation;

namespace Inverter.UI.ViewModel
{
    /// <summary>
    /// 双窗口文档项基类，负责标题、关闭规则和唯一 ID。
    /// </summary>
    public abstract partial class DockDocumentViewModel : BaseViewModel
    {
        /// <summary>
        /// 文档标题。
        /// </summary>
        [ObservableProperty]
        private string _title;

        /// <summary>
        /// 标记当前文档是否为激活页。
        /// </summary>
        [ObservableProperty]
        private bool _isActive;

        /// <summary>
        /// 标记文档是否经历过需要保存的变更。
        /// </summary>
        [ObservableProperty]
        private bool _isDirty;

        /// <summary>
        /// 初始化文档基础属性。
        /// </summary>
        protected DockDocumentViewModel(string id, string title, DockDocumentRegion region, bool canClose = true)
        {
            // ID, region and close permission are fixed here; only Title can change later.
            Id = id;
            Title = title;
            Region = region;
            CanClose = canClose;
        }

        /// <summary>
        /// 文档唯一标识。
        /// </summary>
        public string Id { get; }

        /// <summary>
        /// 文档停靠区域。
        /// </summary>
        public DockDocumentRegion Region { get; }

        /// <summary>
        /// 是否允许关闭。
        /// </summary>
        public bool CanClose { get; }

        /// <summary>
        /// 关闭时是否销毁视图模型。
        /// </summary>
        public virtual bool DisposeOnClose => true;

        /// <summary>
        /// 根据页面键和可选作用域生成文档 ID。
        /// </summary>
        public static string ComposeId(string pageKey, string? scopeKey)
        {
            // Example: ComposeId("ParamConfig", "P0") gives "ParamConfig:P0"; a null or blank
            // scope gives plain "ParamConfig".
            return string.IsNullOrWhiteSpace(scopeKey)
                ? pageKey
                : $"{pageKey}:{scopeKey}";
        }

        /// <summary>
        /// 应用统一导航参数。
        /// 页面需要按当前 SessionId / DeviceName 更换上下文时在此处理。
        /// </summary>
        public virtual void ApplyNavigation(DocumentNavigationRequest request)
        {
        }

        /// <summary>
        /// Returning false by default makes session closes and title refreshes skip the document.
        /// </summary>
        public virtual bool BelongsToSession(string? sessionId)
        {
            return false;
        }

        /// <summary>
        /// 会话名称变更后刷新页面标题中的设备名称。
        /// </summary>
        public virtual void RefreshSessionDisplayName(Inverter.Core.Sessions.SessionDisplayNameChangedEventArgs e)
        {
            if (!BelongsToSession(e.SessionId) || string.IsNullOrWhiteSpace(e.PreviousDisplayName) || string.IsNullOrWhiteSpace(Title))
            {
                return;
            }

            // Replaces every ordinal occurrence of the old name. Example: "Param - Dev1" becomes
            // "Param - Dev2" when Dev1 is renamed to Dev2.
            Title = Title.Replace(e.PreviousDisplayName, e.DisplayName, StringComparison.Ordinal);
        }

        /// <summary>
        /// 关闭文档前异步等待页面释放资源。
        /// 旧的同步实现可以保持同步 Dispose，不需要改动。
        /// </summary>
        public virtual Task PrepareCloseAsync()
        {
            // A completed task lets the close continue without waiting.
            return Task.CompletedTask;
        }
    }
}
