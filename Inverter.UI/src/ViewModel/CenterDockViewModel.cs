/*
 * Manages the documents shown in the center and right dock panes, plus the left drawer's
 * visibility. An open request is first normalized with session context, then checked against the
 * mutually exclusive pages and resolved to a document ID by the page registry. It is then matched
 * against open documents: ParamConfig and FaultRecord share one slot across both panes. A match is
 * reused or replaced; otherwise a new document is created, added to its pane and activated. The
 * active document's status messages are copied into this StatusMessage through PropertyChanged
 * handlers, which are attached on open and detached on removal. Closing is async, guarded by a set
 * of in-flight closes, and then picks the next active document.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Inverter.Project.Host;
using Inverter.UI.Base;
using Inverter.UI.Navigation;
using Inverter.UI.View.Dialogs;
using Inverter.UI.ViewModel.ControlPanel;
using Inverter.UI.ViewModel.FaultRecord;
using Inverter.UI.ViewModel.OscillogramConfig;
using Inverter.UI.ViewModel.ParamConfig;
using Inverter.UI.ViewModel.StatusParam;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace Inverter.UI.ViewModel
{
    /// <summary>
    /// 中央停靠区 ViewModel，只开放左侧菜单与双窗口文档区。
    /// </summary>
    public partial class CenterDockViewModel : BaseViewModel
    {
        /// <summary>
        /// 应用全局宿主，负责串口、设备与数据库资源。
        /// </summary>
        private readonly InverterApplicationHost _applicationHost;

        /// <summary>
        /// 页面注册表，负责按页面键反查目标工厂。
        /// </summary>
        private readonly DockPageRegistry _pageRegistry;

        /// <summary>
        /// 最近一次真正被激活的中间区文档。
        /// </summary>
        private DockDocumentViewModel? _lastActiveCenterDocument;

        /// <summary>
        /// 当前标记为关闭中的文档集合，避免同一文档被并发关闭两次。
        /// </summary>
        private readonly HashSet<DockDocumentViewModel> _closingDocuments = new();

        /// <summary>
        /// 中间文档集合。
        /// </summary>
        public ObservableCollection<DockDocumentViewModel> CenterDocuments { get; } = new();

        /// <summary>
        /// 右侧文档集合。
        /// </summary>
        public ObservableCollection<DockDocumentViewModel> RightDocuments { get; } = new();

        /// <summary>
        /// 当前激活文档。
        /// </summary>
        [ObservableProperty]
        private DockDocumentViewModel? _activeDocument;

        /// <summary>
        /// 当前激活文档切换是否来自关闭流程。
        /// </summary>
        public bool IsActiveDocumentChangeFromClose { get; private set; }

        /// <summary>
        /// 左侧抽屉是否展开。
        /// </summary>
        [ObservableProperty]
        private bool _isLeftPaneVisible = true;

        /// <summary>
        /// 创建中央停靠区。
        /// </summary>
        public CenterDockViewModel(
            InverterApplicationHost applicationHost,
            DockPageRegistry pageRegistry)
        {
            _applicationHost = applicationHost;
            _pageRegistry = pageRegistry;
            // Display name changes for any session are pushed to every open document, so titles
            // containing the old device name can be rewritten.
            _applicationHost.Sessions.SessionDisplayNameChanged += Sessions_SessionDisplayNameChanged;
        }

        /// <summary>
        /// 左侧菜单。
        /// </summary>
        public LeftMenuViewModel? LeftMenu { get; set; }

        /// <summary>
        /// 全局宿主。
        /// </summary>
        public InverterApplicationHost ApplicationHost => _applicationHost;

        private void Sessions_SessionDisplayNameChanged(object? sender, Inverter.Core.Sessions.SessionDisplayNameChangedEventArgs e)
        {
            // Iterates a snapshot, so a document that changes CenterDocuments or RightDocuments
            // while refreshing does not break the enumeration.
            foreach (var document in CenterDocuments.Concat(RightDocuments).ToArray())
            {
                document.RefreshSessionDisplayName(e);
            }
        }

        /// <summary>
        /// 切换左侧抽屉展开状态。
        /// </summary>
        [RelayCommand]
        public void ToggleLeftPane()
        {
            IsLeftPaneVisible = !IsLeftPaneVisible;
        }

        /// <summary>
        /// 展开左侧抽屉。
        /// </summary>
        [RelayCommand]
        public void ShowLeftPane()
        {
            IsLeftPaneVisible = true;
        }

        /// <summary>
        /// 收起左侧抽屉。
        /// </summary>
        [RelayCommand]
        public void HideLeftPane()
        {
            IsLeftPaneVisible = false;
        }

        /// <summary>
        /// 打开指定页面文档。
        /// preferredRegion 允许调用方明确要求左/中/右区域；为空时按注册表默认值。
        /// </summary>
        public void OpenDocument(
            string pageKey,
            string? deviceName = null,
            DockDocumentRegion? preferredRegion = null,
            string? sessionId = null,
            string? pageArgument = null)
        {
            // Packs the loose arguments into a request; the record takes the region last, unlike
            // this method's parameter order.
            OpenDocument(new DocumentNavigationRequest(
                pageKey,
                deviceName,
                sessionId,
                pageArgument,
                preferredRegion));
        }

        /// <summary>
        /// 使用统一导航请求打开或激活页面文档。
        /// </summary>
        public void OpenDocument(DocumentNavigationRequest request)
        {
            // Normalizing first means the exclusion check, the registry lookup and ApplyNavigation
            // all see the same filled-in session and device.
            var normalizedRequest = NormalizeRequest(request);
            // A blocked page shows a dialog and returns before any lookup, so an open document of
            // that page is neither reused nor replaced.
            if (TryGetMutuallyExclusiveMessage(normalizedRequest.PageKey, out var mutuallyExclusiveMessage))
            {
                StatusMessage = mutuallyExclusiveMessage;
                AppMessageBox.ShowInfo(mutuallyExclusiveMessage, "操作提示", null);
                return;
            }

            // Unknown page keys stop here with a status message and never reach creation.
            if (!_pageRegistry.TryResolveDocumentId(normalizedRequest, out var documentId))
            {
                StatusMessage = $"未注册页面: {normalizedRequest.PageKey}";
                return;
            }

            // For ParamConfig or FaultRecord, any open document of either type occupies the single
            // shared slot.
            var sharedSlotDocuments = FindSharedSlotDocuments(normalizedRequest.PageKey);
            if (sharedSlotDocuments.Count > 0)
            {
                // Priority is a document of the requested type, then the active one, then the
                // first found. Example: ParamConfig is requested and only an active FaultRecord is
                // open, so FaultRecord is chosen and later replaced in place.
                var existing = sharedSlotDocuments.FirstOrDefault(document => CanReuseDocumentForRequest(document, normalizedRequest.PageKey))
                    ?? sharedSlotDocuments.FirstOrDefault(document => ReferenceEquals(document, ActiveDocument))
                    ?? sharedSlotDocuments[0];
                // Extra slot documents are removed and disposed, so at most one remains.
                RemoveDuplicateSharedSlotDocuments(existing);

                // A slot document of the wrong type is swapped for a new one at the same position
                // instead of being reused.
                if (!CanReuseDocumentForRequest(existing, normalizedRequest.PageKey))
                {
                    ReplaceDocument(existing, normalizedRequest);
                    return;
                }

                // Attaching again is harmless because the handler is removed before it is added.
                AttachDocumentStatusForwarding(existing);
                existing.ApplyNavigation(normalizedRequest);
                ActivateDocument(existing);
                return;
            }

            // Non-shared pages are matched by the exact document ID from the registry, so
            // different scopes give separate documents.
            var existingDocument = FindOpenDocument(normalizedRequest.PageKey, documentId);
            if (existingDocument is not null)
            {
                // CanReuseDocumentForRequest returns true for unlisted keys, so only the listed
                // page keys can trigger a replacement here.
                if (!CanReuseDocumentForRequest(existingDocument, normalizedRequest.PageKey))
                {
                    ReplaceDocument(existingDocument, normalizedRequest);
                    return;
                }

                AttachDocumentStatusForwarding(existingDocument);
                existingDocument.ApplyNavigation(normalizedRequest);
                ActivateDocument(existingDocument);
                return;
            }

            // Creation can still fail after the ID resolved; nothing is added in that case.
            if (!_pageRegistry.TryCreate(normalizedRequest, out var document) || document is null)
            {
                StatusMessage = $"未注册页面: {normalizedRequest.PageKey}";
                return;
            }

            AttachDocumentStatusForwarding(document);
            // The pane comes from the created document's own Region, not straight from the
            // request.
            var collection = GetCollection(document.Region);
            collection.Add(document);
            // The document is in its collection before it receives navigation and activation.
            document.ApplyNavigation(normalizedRequest);
            ActivateDocument(document);
        }

        /// <summary>
        /// 切换指定页面文档的打开状态。
        /// 第一次点击打开页面，再次点击关闭当前实例。
        /// </summary>
        public void ToggleDocument(
            string pageKey,
            string? deviceName = null,
            DockDocumentRegion? preferredRegion = null,
            string? sessionId = null,
            string? pageArgument = null)
        {
            // Closing skips the mutual-exclusion check; the open path goes through OpenDocument,
            // which does check.
            var normalizedRequest = NormalizeRequest(new DocumentNavigationRequest(
                pageKey,
                deviceName,
                sessionId,
                pageArgument,
                preferredRegion));

            if (!_pageRegistry.TryResolveDocumentId(normalizedRequest, out var documentId))
            {
                StatusMessage = $"未注册页面: {normalizedRequest.PageKey}";
                return;
            }

            var existingDocument = FindOpenDocument(normalizedRequest.PageKey, documentId);
            if (existingDocument is not null)
            {
                // A second toggle while PrepareCloseAsync is still pending does nothing, instead
                // of starting another close.
                if (_closingDocuments.Contains(existingDocument))
                {
                    return;
                }

                // For the shared keys, FindOpenDocument returns whichever slot document is open.
                // Toggling FaultRecord while ParamConfig occupies the slot therefore closes
                // ParamConfig.
                CloseDocument(existingDocument);
                return;
            }

            OpenDocument(normalizedRequest);
        }

        /// <summary>
        /// Returns an empty list for non-shared keys. Otherwise it returns every ParamConfig and
        /// FaultRecord document, center pane first, as an array snapshot.
        /// </summary>
        private IReadOnlyList<DockDocumentViewModel> FindSharedSlotDocuments(string pageKey)
        {
            if (!IsSharedSlotPageKey(pageKey))
            {
                return Array.Empty<DockDocumentViewModel>();
            }

            return CenterDocuments.Concat(RightDocuments)
                .Where(document => document is ParamConfigViewModel or FaultRecordViewModel)
                .ToArray();
        }

        private void RemoveDuplicateSharedSlotDocuments(DockDocumentViewModel keepDocument)
        {
            foreach (var document in FindSharedSlotDocuments(keepDocument.Id)
                .Where(document => !ReferenceEquals(document, keepDocument))
                .ToArray())
            {
                // Only documents actually removed from their pane are detached and disposed.
                if (GetCollection(document.Region).Remove(document))
                {
                    DetachDocumentStatusForwarding(document);
                    if (document.DisposeOnClose)
                    {
                        document.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Shared keys ignore documentId and return the first slot document of either type.
        /// </summary>
        private DockDocumentViewModel? FindOpenDocument(string pageKey, string documentId)
        {
            if (IsSharedSlotPageKey(pageKey))
            {
                return FindSharedSlotDocuments(pageKey).FirstOrDefault();
            }

            return FindDocument(documentId);
        }

        private static bool IsSharedSlotPageKey(string pageKey)
        {
            return string.Equals(pageKey, "ParamConfig", StringComparison.OrdinalIgnoreCase)
                || string.Equals(pageKey, "FaultRecord", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// String switch arms compare case-sensitively; any key not listed falls to true, so such
        /// documents are always reusable.
        /// </summary>
        private static bool CanReuseDocumentForRequest(DockDocumentViewModel document, string pageKey)
        {
            return pageKey switch
            {
                "ParamConfig" => document is ParamConfigViewModel,
                "FaultRecord" => document is FaultRecordViewModel,
                "ControlPanel" => document is ControlPanelViewModel,
                "OscillogramConfig" => document is OscillogramConfigViewModel,
                "CurveAcquisitionConfig" => document is CurveAcquisitionConfigViewModel,
                "StatusParam" => document is StatusParamViewModel,
                _ => true
            };
        }

        private void ReplaceDocument(
            DockDocumentViewModel existingDocument,
            DocumentNavigationRequest request)
        {
            // Remembers the old position so the replacement takes the same tab slot; an untracked
            // document gives an append position.
            var collection = GetCollection(existingDocument.Region);
            var index = collection.IndexOf(existingDocument);
            if (index < 0)
            {
                index = collection.Count;
            }

            // The old document is detached, removed and disposed before the registry creates its
            // successor. If creation fails, the pane is left one document shorter and nothing is
            // activated.
            DetachDocumentStatusForwarding(existingDocument);
            collection.Remove(existingDocument);
            if (existingDocument.DisposeOnClose)
            {
                existingDocument.Dispose();
            }

            if (!_pageRegistry.TryCreate(request, out var replacement) || replacement is null)
            {
                StatusMessage = $"未注册页面: {request.PageKey}";
                return;
            }

            AttachDocumentStatusForwarding(replacement);
            replacement.ApplyNavigation(request);
            // Min clamps the index after the removal shrank the collection. Example: old at index
            // 2 of 3 leaves 2 items, and min(2, 2) = 2 appends at the end, the same visual spot.
            collection.Insert(Math.Min(index, collection.Count), replacement);
            ActivateDocument(replacement);
        }

        /// <summary>
        /// 判断指定页面文档当前是否处于打开状态。
        /// </summary>
        public bool IsDocumentOpen(
            string pageKey,
            string? deviceName = null,
            DockDocumentRegion? preferredRegion = null,
            string? sessionId = null,
            string? pageArgument = null)
        {
            // Uses the same normalization and lookup as ToggleDocument. For the shared keys it
            // reports true whenever either slot type is open.
            var normalizedRequest = NormalizeRequest(new DocumentNavigationRequest(
                pageKey,
                deviceName,
                sessionId,
                pageArgument,
                preferredRegion));

            if (!_pageRegistry.TryResolveDocumentId(normalizedRequest, out var documentId))
            {
                return false;
            }

            return FindOpenDocument(normalizedRequest.PageKey, documentId) is not null;
        }

        /// <summary>
        /// 显式激活指定文档。
        /// </summary>
        public void ActivateDocument(DockDocumentViewModel document)
        {
            // Captured before assignment: the toolkit setter raises no change when the value is
            // unchanged, so a re-activation raises it by hand below.
            var wasActive = ReferenceEquals(ActiveDocument, document);
            foreach (var existing in CenterDocuments.Concat(RightDocuments))
            {
                // Leaves exactly one IsActive flag set when the document is in either pane.
                existing.IsActive = ReferenceEquals(existing, document);
            }

            ActiveDocument = document;
            // Right-pane documents never overwrite the remembered center document;
            // ResolveNextDocumentAfterClose falls back to it.
            if (document.Region != DockDocumentRegion.Right)
            {
                _lastActiveCenterDocument = document;
            }
            LeftMenu?.SyncSelectionFromDocument(document);
            if (wasActive)
            {
                OnPropertyChanged(nameof(ActiveDocument));
            }
            // Shows the newly active document's status; a blank message keeps the current
            // StatusMessage.
            ForwardDocumentStatusMessage(document);
        }

        /// <summary>
        /// 关闭指定文档。
        /// </summary>
        public void CloseDocument(DockDocumentViewModel document)
        {
            // Starts the close without awaiting it; callers that need completion use
            // CloseDocumentAsync.
            _ = CloseDocumentAsync(document);
        }
        public async Task CloseDocumentAsync(DockDocumentViewModel document)
        {
            // The pane is chosen by the document's Region; a document not in that pane is ignored.
            var collection = GetCollection(document.Region);
            if (!collection.Contains(document))
            {
                return;
            }

            // HashSet.Add returns false while a close of the same document is already in flight,
            // so repeat requests return immediately.
            if (!_closingDocuments.Add(document))
            {
                return;
            }

            try
            {
                // During this await the document can be removed elsewhere, for example by
                // ReplaceDocument. The result of Remove is therefore checked.
                await document.PrepareCloseAsync();

                if (!collection.Remove(document))
                {
                    return;
                }

                DetachDocumentStatusForwarding(document);
                if (document.DisposeOnClose)
                {
                    document.Dispose();
                }
                // Only oscillogram documents clear the left menu's selection by ID.
                if (document is OscillogramConfigViewModel)
                {
                    LeftMenu?.ClearSingleDocumentSelectionIfClosed(document.Id);
                }

                // Closing an inactive document leaves the current active document untouched.
                if (!ReferenceEquals(ActiveDocument, document))
                {
                    return;
                }

                var nextActiveDocument = ResolveNextDocumentAfterClose(document, collection);

                if (nextActiveDocument is null)
                {
                    ActiveDocument = null;
                    return;
                }

                // The flag is true only for the synchronous run of ActivateDocument, so change
                // handlers can tell close-driven switches from user ones. The finally resets it
                // even if activation throws.
                IsActiveDocumentChangeFromClose = true;
                try
                {
                    ActivateDocument(nextActiveDocument);
                }
                finally
                {
                    IsActiveDocumentChangeFromClose = false;
                }
            }
            finally
            {
                // Removed in finally, so a failing PrepareCloseAsync does not leave the document
                // marked as closing for good.
                _closingDocuments.Remove(document);
            }
        }

        private DockDocumentViewModel? ResolveNextDocumentAfterClose(DockDocumentViewModel closedDocument, ObservableCollection<DockDocumentViewModel> closedCollection)
        {
            // Example: center document A was last active and the user then activated right
            // document R. Closing R brings back A, even if A is not the last center document.
            if (closedDocument.Region == DockDocumentRegion.Right
                && _lastActiveCenterDocument is not null
                && CenterDocuments.Contains(_lastActiveCenterDocument))
            {
                return _lastActiveCenterDocument;
            }

            // Otherwise the choice falls to the last document left in the same pane, then the last
            // center document, then the last right document. The reference check returns null if
            // the closed document is still the candidate.
            var nextActiveDocument = closedCollection.LastOrDefault()
                ?? CenterDocuments.LastOrDefault()
                ?? RightDocuments.LastOrDefault();

            return ReferenceEquals(nextActiveDocument, closedDocument)
                ? null
                : nextActiveDocument;
        }

        public void CloseDocumentsForSessions(IEnumerable<string> sessionIds)
        {
            // Blank IDs are dropped and matching is case-insensitive; an empty set closes nothing.
            var sessionIdSet = sessionIds.Where(sessionId => !string.IsNullOrWhiteSpace(sessionId)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (sessionIdSet.Count == 0)
            {
                return;
            }

            // Snapshot first: with the default PrepareCloseAsync a close removes its document
            // synchronously inside the loop. Closes are started without waiting for each other.
            var documents = CenterDocuments.Concat(RightDocuments)
                .Where(document => sessionIdSet.Any(document.BelongsToSession))
                .ToArray();
            foreach (var document in documents)
            {
                CloseDocument(document);
            }
        }

        /// <summary>
        /// 关闭全部文档。
        /// </summary>
        public void CloseAllDocuments()
        {
            _ = CloseAllDocumentsAsync();
        }

        public async Task CloseAllDocumentsAsync()
        {
            // Awaits each close in turn, so PrepareCloseAsync calls run one after another rather
            // than overlapping.
            var documents = CenterDocuments.Concat(RightDocuments).ToArray();
            foreach (var document in documents)
            {
                await CloseDocumentAsync(document);
            }
        }

        /// <summary>
        /// 恢复默认布局。
        /// </summary>
        public Task RestoreDefaultLayoutAsync()
        {
            // Hiding then showing leaves the drawer visible and raises two visibility changes,
            // whatever the prior state.
            HideLeftPane();
            ShowLeftPane();
            // Goes through the normal open path, so a FaultRecord in the shared slot is replaced.
            // The message set next overwrites any status from the open.
            OpenDocument("ParamConfig", pageArgument: "P0");
            StatusMessage = "已恢复默认布局";
            return Task.CompletedTask;
        }

        private ObservableCollection<DockDocumentViewModel> GetCollection(DockDocumentRegion region)
        {
            // Only Right maps to RightDocuments; every other region value lands in
            // CenterDocuments.
            return region == DockDocumentRegion.Right
                ? RightDocuments
                : CenterDocuments;
        }

        private DockDocumentViewModel? FindDocument(string documentId)
        {
            // Exact, case-sensitive ID match, searching the center pane before the right.
            return CenterDocuments.Concat(RightDocuments)
                .FirstOrDefault(document => document.Id == documentId);
        }

        private void AttachDocumentStatusForwarding(DockDocumentViewModel document)
        {
            // Removing before adding keeps at most one handler per document, however often it is
            // attached.
            document.PropertyChanged -= Document_PropertyChanged;
            document.PropertyChanged += Document_PropertyChanged;
        }

        private void DetachDocumentStatusForwarding(DockDocumentViewModel document)
        {
            document.PropertyChanged -= Document_PropertyChanged;
        }

        private void Document_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Status changes from inactive documents are ignored; they surface on activation
            // through ForwardDocumentStatusMessage.
            if (e.PropertyName != nameof(DockDocumentViewModel.StatusMessage) || !ReferenceEquals(sender, ActiveDocument))
            {
                return;
            }

            if (sender is DockDocumentViewModel document)
            {
                ForwardDocumentStatusMessage(document);
            }
        }

        private void ForwardDocumentStatusMessage(DockDocumentViewModel document)
        {
            if (!string.IsNullOrWhiteSpace(document.StatusMessage))
            {
                StatusMessage = document.StatusMessage;
            }
        }
        /// <summary>
        /// StatusParam cannot open while OscillogramConfig or CurveAcquisitionConfig is open, and
        /// neither of those can open while StatusParam is. Open documents are looked up by exact
        /// ID.
        /// </summary>
        private bool TryGetMutuallyExclusiveMessage(string pageKey, out string message)
        {
            message = string.Empty;

            if (string.Equals(pageKey, "StatusParam", StringComparison.OrdinalIgnoreCase))
            {
                var hasSingle = FindDocument("OscillogramConfig") is not null;
                var hasBatch = FindDocument("CurveAcquisitionConfig") is not null;
                if (hasSingle || hasBatch)
                {
                    message = "示波器或曲线采集打开时，状态参数监控不能同时开启，请先关闭相关页面。";
                    return true;
                }
            }

            if (string.Equals(pageKey, "OscillogramConfig", StringComparison.OrdinalIgnoreCase)
                && FindDocument("StatusParam") is not null)
            {
                message = "状态参数监控打开时，示波器不能同时开启，请先关闭状态参数。";
                return true;
            }

            if (string.Equals(pageKey, "CurveAcquisitionConfig", StringComparison.OrdinalIgnoreCase)
                && FindDocument("StatusParam") is not null)
            {
                message = "状态参数监控打开时，曲线采集不能同时开启，请先关闭状态参数。";
                return true;
            }

            return false;
        }

        private DocumentNavigationRequest NormalizeRequest(DocumentNavigationRequest request)
        {
            var sessionId = request.SessionId;
            var deviceName = request.DeviceName;
            // Example: sessionId "S1" with no device takes S1's DisplayName, or null if the
            // session is unknown.
            if (!string.IsNullOrWhiteSpace(sessionId) && string.IsNullOrWhiteSpace(deviceName))
            {
                deviceName = _applicationHost.Sessions.GetSession(sessionId)?.DisplayName;
            }
            // With neither value given, both come from the current session; with no current
            // session they stay as passed.
            if (string.IsNullOrWhiteSpace(sessionId) && string.IsNullOrWhiteSpace(deviceName))
            {
                var currentSession = _applicationHost.Sessions.CurrentSession;
                if (currentSession is not null)
                {
                    sessionId = currentSession.SessionId;
                    deviceName = currentSession.DisplayName;
                }
            }

            // A missing PreferredRegion becomes the enum's zero value, so later code never sees
            // null.
            return request with
            {
                SessionId = sessionId,
                DeviceName = deviceName,
                PreferredRegion = request.PreferredRegion.GetValueOrDefault()
            };
        }
    }
}
