/*
 * Models one node of a navigation tree as a bindable view model, with a parent link and an
 * observable child collection. Its visible text, DisplayHeader, is computed from Header and
 * ConnectionText through the UI language service. Change hooks on both fields and on language
 * switches re-raise its notification.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Inverter.UI.ViewModel;
using Inverter.UI.Base;
using Inverter.UI.Localization;

namespace Inverter.UI.Models
{
    /// <summary>
    /// 树节点模型
    /// </summary>
    public partial class TreeNodeModel : BaseViewModel
    {
        /// <summary>
        /// 父节点
        /// </summary>
        public TreeNodeModel? ParentNode { get; set; }

        [ObservableProperty]
        private string _header = string.Empty;

        /// <summary>
        /// When empty or whitespace, DisplayHeader shows only the translated Header. Otherwise
        /// Header "A" and ConnectionText "B" give the translated A, then the translated B in
        /// full-width parentheses.
        /// </summary>
        [ObservableProperty]
        private string _connectionText = string.Empty;

        /// <summary>
        /// 树头
        /// </summary>
        public string DisplayHeader => string.IsNullOrWhiteSpace(ConnectionText)
            ? UiLanguageService.Instance.Translate(Header)
            : $"{UiLanguageService.Instance.Translate(Header)}（{UiLanguageService.Instance.Translate(ConnectionText)}）";

        /// <summary>
        /// DisplayHeader has no backing field, so without these hooks bound views would keep stale
        /// text.
        /// </summary>
        partial void OnHeaderChanged(string value) => OnPropertyChanged(nameof(DisplayHeader));
        partial void OnConnectionTextChanged(string value) => OnPropertyChanged(nameof(DisplayHeader));
        protected override void OnLanguageChangedInternal() => OnPropertyChanged(nameof(DisplayHeader));

        [ObservableProperty]
        private string _icon = string.Empty;

        [ObservableProperty]
        private string _nodeType = string.Empty;

        [ObservableProperty]
        private bool _isExpanded;

        [ObservableProperty]
        private bool _isSelected;

        [ObservableProperty]
        private bool _allowRepeatClick;

        [ObservableProperty]
        private bool _isDeviceNode;

        /// <summary>
        /// Holds a font weight despite the bool-like name, and defaults to Normal.
        /// </summary>
        [ObservableProperty]
        private FontWeight _isBold = FontWeights.Normal;

        [ObservableProperty]
        private string? _pageKey;

        [ObservableProperty]
        private string? _pageArgument;

        [ObservableProperty]
        private string? _sessionId;

        [ObservableProperty]
        private DockDocumentRegion _documentRegion;

        /// <summary>
        /// 子节点
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<TreeNodeModel> _children = [];
    }
}
