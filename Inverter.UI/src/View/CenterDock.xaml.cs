/*
 * Keeps an AvalonDock layout in step with a CenterDockViewModel. The view model's center and right
 * document collections are mirrored into LayoutDocument and LayoutAnchorable items, tracked in two
 * maps keyed by view model. User actions in the dock (activating, closing, hiding the left pane)
 * are sent back to the view model through ActivateDocument, CloseDocumentAsync and HideLeftPane.
 * Separate chrome fixes run on layout updates, language changes and class-level Loaded handlers:
 * they force title font sizes, switch dock tooltips between two languages, hide the project pane's
 * window-position drop-down and widen the left pane's auto-hide anchor. A document full-screen
 * mode hides the left pane and collapses the document tab strips, and on exit restores the pane's
 * earlier hidden and auto-hide state.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using AvalonDock;
using AvalonDock.Controls;
using AvalonDock.Layout;
using Inverter.UI.ViewModel;
using Inverter.UI.Base;
using Inverter.UI.Localization;

namespace Inverter.UI.View
{
    public partial class CenterDock : BaseUserControl
    {
        /// <summary>
        /// True between EnterDocumentFullScreen and ExitDocumentFullScreen.
        /// ApplyDocumentFullScreenChrome checks it, so its LayoutUpdated subscription does nothing
        /// outside full screen.
        /// </summary>
        private bool _isDocumentFullScreen;
        /// <summary>
        /// Guards ApplyDocumentFullScreenChrome so it is not entered again while it is still
        /// collapsing tab panels.
        /// </summary>
        private bool _isApplyingDocumentFullScreen;
        /// <summary>
        /// Snapshot of the left pane taken on entering full screen. ExitDocumentFullScreen replays
        /// it so the pane comes back as the user had it.
        /// </summary>
        private bool _fullScreenLeftPaneWasHidden;
        private bool _fullScreenLeftPaneWasAutoHidden;
        /// <summary>
        /// Pixel width given to the right tool pane while it holds documents. It is also used as
        /// that pane's minimum width and as the anchorables' auto-hide width.
        /// </summary>
        private const double RightToolPaneDefaultWidth = 350.0;
        /// <summary>
        /// Font size forced on dock tab and pane titles. Sizes already within 0.01 of it are left
        /// alone, which avoids needless property writes on every layout pass.
        /// </summary>
        private const double DockTitleFontSize = 15.0;
        /// <summary>
        /// Static because class handlers apply to every instance of the target type in the process.
        /// Registering once keeps several CenterDock instances from adding duplicate handlers.
        /// </summary>
        private static bool _isDropDownButtonLoadedHandlerRegistered;
        private static bool _isDockTitleLoadedHandlerRegistered;
        /// <summary>
        /// Set only by AttachWorkspace. While it is null, the sync methods and dock event handlers
        /// return without doing anything.
        /// </summary>
        private CenterDockViewModel? _workspace;

        /// <summary>
        /// Returns false and changes nothing if full screen is already on, and true when it
        /// switches on. The left pane's handler is detached before Hide so the hide is not
        /// forwarded to the view model as a user close through HideLeftPane.
        /// </summary>
        internal bool EnterDocumentFullScreen()
        {
            if (_isDocumentFullScreen)
            {
                return false;
            }

            _isDocumentFullScreen = true;
            _fullScreenLeftPaneWasHidden = leftVwmenu.IsHidden;
            _fullScreenLeftPaneWasAutoHidden = leftVwmenu.IsAutoHidden;
            leftVwmenu.PropertyChanged -= LeftVwmenu_PropertyChanged;
            leftVwmenu.Hide();

            // AvalonDock can rebuild tab panels on later layout passes. Re-collapsing them after
            // every layout keeps the tab strips hidden for the whole full-screen period.
            dockManager.LayoutUpdated += DockManager_DocumentFullScreenLayoutUpdated;
            ApplyDocumentFullScreenChrome();
            return true;
        }

        /// <summary>
        /// Undoes EnterDocumentFullScreen and does nothing if full screen is off. LayoutUpdated is
        /// unsubscribed before the tab panels are made visible, otherwise the next layout pass
        /// would collapse them again.
        /// </summary>
        internal void ExitDocumentFullScreen()
        {
            if (!_isDocumentFullScreen)
            {
                return;
            }

            _isDocumentFullScreen = false;
            dockManager.LayoutUpdated -= DockManager_DocumentFullScreenLayoutUpdated;

            foreach (var tabPanel in FindVisualChildren<DocumentPaneTabPanel>(dockManager))
            {
                tabPanel.Visibility = Visibility.Visible;
            }

            // If the pane was hidden before full screen, it stays hidden. Otherwise it is shown
            // again and its auto-hide state is restored.
            if (_fullScreenLeftPaneWasHidden)
            {
                leftVwmenu.Hide();
            }
            else
            {
                leftVwmenu.Show();
                // ToggleAutoHide flips the state, so it is called only on a mismatch. For example,
                // a saved value of true with a docked pane (false) after Show gives exactly one
                // toggle.
                if (leftVwmenu.IsAutoHidden != _fullScreenLeftPaneWasAutoHidden)
                {
                    leftVwmenu.ToggleAutoHide();
                }
            }

            // Reattached only after the restore, so the Show or Hide above is not echoed into the
            // view model. Chrome fixes are then queued because the pane's title controls may have
            // been recreated.
            leftVwmenu.PropertyChanged += LeftVwmenu_PropertyChanged;
            ApplyLeftPaneDockChromeFixesAsync();
        }

        private void DockManager_DocumentFullScreenLayoutUpdated(object? sender, EventArgs e)
        {
            ApplyDocumentFullScreenChrome();
        }

        /// <summary>
        /// Finds tab panels by walking the visual tree on every call, because layout passes can
        /// replace them. The finally block resets the guard even if the walk throws.
        /// </summary>
        private void ApplyDocumentFullScreenChrome()
        {
            if (!_isDocumentFullScreen || _isApplyingDocumentFullScreen)
            {
                return;
            }

            _isApplyingDocumentFullScreen = true;
            try
            {
                foreach (var tabPanel in FindVisualChildren<DocumentPaneTabPanel>(dockManager))
                {
                    tabPanel.Visibility = Visibility.Collapsed;
                }
            }
            finally
            {
                _isApplyingDocumentFullScreen = false;
            }
        }

        private readonly Dictionary<DockDocumentViewModel, LayoutDocument> _documentMap = new();
        private readonly Dictionary<DockDocumentViewModel, LayoutAnchorable> _rightToolMap = new();

        /// <summary>
        /// Registers the static class handlers, builds the XAML, then wires dock and lifecycle
        /// events. The view model is linked only later, through DataContextChanged.
        /// </summary>
        public CenterDock()
        {
            RegisterDropDownButtonLoadedHandler();
            RegisterDockTitleLoadedHandlers();
            InitializeComponent();
            dockManager.DocumentClosing += DockManager_DocumentClosing;
            dockManager.AnchorableClosing += DockManager_AnchorableClosing;
            dockManager.LayoutUpdated += DockManager_LayoutUpdated;
            leftVwmenu.PropertyChanged += LeftVwmenu_PropertyChanged;
            Loaded += CenterDock_Loaded;
            Unloaded += CenterDock_Unloaded;
            DataContextChanged += CenterDock_DataContextChanged;
        }

        /// <summary>
        /// Passing true as handledEventsToo makes the handler run even when Loaded was already
        /// marked handled. It fires for every DropDownButton in the process, not just those inside
        /// this control.
        /// </summary>
        private static void RegisterDropDownButtonLoadedHandler()
        {
            if (_isDropDownButtonLoadedHandlerRegistered)
            {
                return;
            }

            EventManager.RegisterClassHandler(
                typeof(DropDownButton),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler(DropDownButton_Loaded),
                true);
            _isDropDownButtonLoadedHandlerRegistered = true;
        }

        private static void RegisterDockTitleLoadedHandlers()
        {
            if (_isDockTitleLoadedHandlerRegistered)
            {
                return;
            }

            // Three control types that draw dock titles: document tabs, anchorable tabs and
            // anchorable pane headers.
            Type[] titleTypes =
            {
                typeof(LayoutDocumentTabItem),
                typeof(LayoutAnchorableTabItem),
                typeof(AnchorablePaneTitle)
            };

            foreach (var titleType in titleTypes)
            {
                EventManager.RegisterClassHandler(
                    titleType,
                    FrameworkElement.LoadedEvent,
                    new RoutedEventHandler(DockTitleControl_Loaded),
                    true);
            }

            _isDockTitleLoadedHandlerRegistered = true;
        }

        /// <summary>
        /// The work is queued at Loaded priority rather than run inline, so it happens after the
        /// current load pass has produced the control's template children.
        /// </summary>
        private static void DockTitleControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not Control titleControl)
            {
                return;
            }

            titleControl.Dispatcher.BeginInvoke(() =>
            {
                ApplyDockTitleFontSize(titleControl);
                ApplyDockToolTipLanguage(titleControl);
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Runs for any DropDownButton. HideWindowPositionButtonIfProjectPane then decides, from
        /// the button's ancestors, whether this one is hidden.
        /// </summary>
        private static void DropDownButton_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not DropDownButton button)
            {
                return;
            }

            button.Dispatcher.BeginInvoke(
                () =>
                {
                    ApplyDockToolTipLanguage(button);
                    HideWindowPositionButtonIfProjectPane(button);
                },
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Removing the handler before adding it keeps a single subscription even if Loaded fires
        /// more than once, for example after the control is moved.
        /// </summary>
        private void CenterDock_Loaded(object sender, RoutedEventArgs e)
        {
            UiLanguageService.Instance.LanguageChanged -= UiLanguageService_LanguageChanged;
            UiLanguageService.Instance.LanguageChanged += UiLanguageService_LanguageChanged;
            ApplyLeftPaneDockChromeFixesAsync();
        }

        /// <summary>
        /// Unsubscribing here stops the service's event from keeping a reference to this unloaded
        /// control.
        /// </summary>
        private void CenterDock_Unloaded(object sender, RoutedEventArgs e)
        {
            UiLanguageService.Instance.LanguageChanged -= UiLanguageService_LanguageChanged;
        }

        /// <summary>
        /// The fixes are queued at Loaded priority instead of run inline, so they apply after
        /// pending layout has run.
        /// </summary>
        private void UiLanguageService_LanguageChanged(object? sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(ApplyLeftPaneDockChromeFixes, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Runs after every layout pass of the dock manager. The _isApplyingDockChromeFixes guard
        /// prevents nested runs.
        /// </summary>
        private void DockManager_LayoutUpdated(object? sender, EventArgs e)
        {
            ApplyLeftPaneDockChromeFixes();
        }

        /// <summary>
        /// A change that keeps the same instance is ignored. Otherwise the old workspace is
        /// detached before the new one is attached, so the handlers and maps never cover two
        /// workspaces at once.
        /// </summary>
        private void CenterDock_DataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            if (ReferenceEquals(e.OldValue, e.NewValue))
            {
                return;
            }

            if (e.OldValue is CenterDockViewModel oldWorkspace)
            {
                DetachWorkspace(oldWorkspace);
            }

            if (e.NewValue is CenterDockViewModel newWorkspace)
            {
                AttachWorkspace(newWorkspace);
            }
        }

        /// <summary>
        /// Both collections share one handler, so any change to either one resyncs everything. The
        /// initial sync order is documents, then the left pane, then the active document.
        /// </summary>
        private void AttachWorkspace(CenterDockViewModel workspace)
        {
            _workspace = workspace;
            workspace.CenterDocuments.CollectionChanged += Documents_CollectionChanged;
            workspace.RightDocuments.CollectionChanged += Documents_CollectionChanged;
            workspace.PropertyChanged += Workspace_PropertyChanged;
            SyncAllDocuments();
            SyncLeftPaneVisibility();
            SyncActiveDocument();
        }

        /// <summary>
        /// Unsubscribes every event added through AttachWorkspace and the GetOrCreate methods,
        /// empties both panes, then empties the maps.
        /// </summary>
        private void DetachWorkspace(CenterDockViewModel workspace)
        {
            workspace.CenterDocuments.CollectionChanged -= Documents_CollectionChanged;
            workspace.RightDocuments.CollectionChanged -= Documents_CollectionChanged;
            workspace.PropertyChanged -= Workspace_PropertyChanged;

            docPanelCenter.Children.Clear();
            docPanelRight.Children.Clear();

            foreach (var layoutDocument in _documentMap.Values)
            {
                layoutDocument.PropertyChanged -= LayoutDocument_PropertyChanged;
            }

            foreach (var layoutAnchorable in _rightToolMap.Values)
            {
                layoutAnchorable.PropertyChanged -= LayoutAnchorable_PropertyChanged;
            }

            // A view model can appear in both maps. Distinct gives it a single unsubscribe call,
            // and ToArray materialises the keys before the maps are cleared.
            foreach (var document in _documentMap.Keys.Concat(_rightToolMap.Keys).Distinct().ToArray())
            {
                document.PropertyChanged -= DockDocumentViewModel_PropertyChanged;
            }

            _documentMap.Clear();
            _rightToolMap.Clear();
            _workspace = null;
        }

        private void Documents_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            SyncAllDocuments();
        }

        /// <summary>
        /// Only IsLeftPaneVisible and ActiveDocument are mirrored. Any other workspace property is
        /// ignored.
        /// </summary>
        private void Workspace_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CenterDockViewModel.IsLeftPaneVisible))
            {
                SyncLeftPaneVisibility();
                return;
            }

            if (e.PropertyName == nameof(CenterDockViewModel.ActiveDocument))
            {
                SyncActiveDocument();
            }
        }

        /// <summary>
        /// While _isSynchronizingDocuments is set, the two closing handlers return at once, so
        /// closings that happen during the sync are not turned into CloseDocumentAsync calls.
        /// Widths are applied after the right pane is synced because they depend on
        /// RightDocuments.Count.
        /// </summary>
        private void SyncAllDocuments()
        {
            if (_workspace == null)
            {
                return;
            }

            _isSynchronizingDocuments = true;

            try
            {
                SyncPaneDocuments(_workspace.CenterDocuments, docPanelCenter);
                SyncRightToolDocuments(_workspace.RightDocuments);
                ApplyRightToolPaneWidth();
                SyncActiveDocument();
            }
            finally
            {
                _isSynchronizingDocuments = false;
            }
        }

        /// <summary>
        /// Works in three passes: remove target-pane children whose view model is no longer in the
        /// list, drop map entries for view models no longer in the list wherever they now sit, then
        /// place each listed document at its list index. Example: list [C, A] and pane [A, B, C]. B
        /// is removed, giving [A, C]. Then C is moved from index 1 to index 0, giving [C, A], and A
        /// is already at index 1.
        /// </summary>
        private void SyncPaneDocuments(IEnumerable<DockDocumentViewModel> documents, LayoutDocumentPane targetPane)
        {
            var documentList = documents.ToList();
            var documentSet = new HashSet<DockDocumentViewModel>(documentList);

            // The loop runs backwards so that RemoveAt does not shift the indices still to be
            // visited.
            for (int i = targetPane.Children.Count - 1; i >= 0; i--)
            {
                if (targetPane.Children[i] is not LayoutDocument layoutDocument)
                {
                    continue;
                }

                // Children whose content is not a DockDocumentViewModel are not managed here and
                // are left alone.
                if (layoutDocument.Content is not DockDocumentViewModel documentViewModel || documentSet.Contains(documentViewModel))
                {
                    continue;
                }

                layoutDocument.PropertyChanged -= LayoutDocument_PropertyChanged;
                documentViewModel.PropertyChanged -= DockDocumentViewModel_PropertyChanged;
                targetPane.Children.RemoveAt(i);
                _documentMap.Remove(documentViewModel);
            }

            // Documents that the user dragged into another document pane are not children of the
            // target pane, so they are removed here through the map.
            foreach (var staleEntry in _documentMap.Where(entry => !documentSet.Contains(entry.Key)).ToList())
            {
                staleEntry.Value.PropertyChanged -= LayoutDocument_PropertyChanged;
                staleEntry.Key.PropertyChanged -= DockDocumentViewModel_PropertyChanged;
                (staleEntry.Value.Parent as LayoutDocumentPane)?.Children.Remove(staleEntry.Value);
                _documentMap.Remove(staleEntry.Key);
            }

            for (int index = 0; index < documentList.Count; index++)
            {
                var document = documentList[index];
                var layoutDocument = GetOrCreateLayoutDocument(document);

                // A document found in another pane, for example one the user dragged, is pulled
                // back into the target pane at its list position.
                if (!ReferenceEquals(layoutDocument.Parent, targetPane))
                {
                    if (layoutDocument.Parent is LayoutDocumentPane currentParent)
                    {
                        currentParent.Children.Remove(layoutDocument);
                    }

                    targetPane.Children.Insert(index, layoutDocument);
                    continue;
                }

                // An item already in the target pane but at the wrong index is moved by removing
                // it and inserting it again.
                var currentIndex = targetPane.Children.IndexOf(layoutDocument);
                if (currentIndex != index)
                {
                    targetPane.Children.Remove(layoutDocument);
                    targetPane.Children.Insert(index, layoutDocument);
                }
            }
        }

        /// <summary>
        /// Same placement logic as SyncPaneDocuments, but for the right anchorable pane. There is
        /// no map sweep, so only anchorables that are children of docPanelRight are removed.
        /// </summary>
        private void SyncRightToolDocuments(IEnumerable<DockDocumentViewModel> documents)
        {
            var documentList = documents.ToList();
            var documentSet = new HashSet<DockDocumentViewModel>(documentList);

            for (int i = docPanelRight.Children.Count - 1; i >= 0; i--)
            {
                // Children of an anchorable pane are typed as LayoutAnchorable, so no type check
                // is needed before reading Content.
                var layoutAnchorable = docPanelRight.Children[i];
                if (layoutAnchorable.Content is not DockDocumentViewModel documentViewModel || documentSet.Contains(documentViewModel))
                {
                    continue;
                }

                layoutAnchorable.PropertyChanged -= LayoutAnchorable_PropertyChanged;
                documentViewModel.PropertyChanged -= DockDocumentViewModel_PropertyChanged;
                docPanelRight.Children.RemoveAt(i);
                _rightToolMap.Remove(documentViewModel);
            }

            for (int index = 0; index < documentList.Count; index++)
            {
                var document = documentList[index];
                var layoutAnchorable = GetOrCreateLayoutAnchorable(document);

                if (!ReferenceEquals(layoutAnchorable.Parent, docPanelRight))
                {
                    if (layoutAnchorable.Parent is LayoutAnchorablePane currentParent)
                    {
                        currentParent.Children.Remove(layoutAnchorable);
                    }

                    docPanelRight.Children.Insert(index, layoutAnchorable);
                    continue;
                }

                var currentIndex = docPanelRight.Children.IndexOf(layoutAnchorable);
                if (currentIndex != index)
                {
                    docPanelRight.Children.Remove(layoutAnchorable);
                    docPanelRight.Children.Insert(index, layoutAnchorable);
                }
            }
        }

        /// <summary>
        /// With right documents present, the center pane takes the remaining star space and the
        /// right pane gets a fixed 350 px with the same minimum. Otherwise both width and minimum
        /// drop to 0 so the pane takes no space. A null workspace makes the lifted comparison false
        /// and takes the else branch.
        /// </summary>
        private void ApplyRightToolPaneWidth()
        {
            if (_workspace?.RightDocuments.Count > 0)
            {
                docPanelCenter.DockWidth = new GridLength(1, GridUnitType.Star);
                docPanelRight.DockWidth = new GridLength(RightToolPaneDefaultWidth, GridUnitType.Pixel);
                docPanelRight.DockMinWidth = RightToolPaneDefaultWidth;
            }
            else
            {
                docPanelRight.DockMinWidth = 0;
                docPanelRight.DockWidth = new GridLength(0, GridUnitType.Pixel);
            }
        }

        /// <summary>
        /// One LayoutDocument per view model, reused across syncs so its placement and
        /// subscriptions persist. Title and CanClose are refreshed on every sync, and floating is
        /// disabled on creation.
        /// </summary>
        private LayoutDocument GetOrCreateLayoutDocument(DockDocumentViewModel document)
        {
            if (_documentMap.TryGetValue(document, out var existing))
            {
                existing.Title = document.Title;
                existing.CanClose = document.CanClose;
                return existing;
            }

            var layoutDocument = new LayoutDocument
            {
                Title = document.Title,
                ContentId = document.Id,
                Content = document,
                CanClose = document.CanClose,
                CanFloat = false
            };

            // Removing the handler before adding it keeps a single subscription even when the same
            // view model is also held in the right-tool map.
            document.PropertyChanged -= DockDocumentViewModel_PropertyChanged;
            document.PropertyChanged += DockDocumentViewModel_PropertyChanged;
            layoutDocument.PropertyChanged += LayoutDocument_PropertyChanged;
            _documentMap[document] = layoutDocument;
            return layoutDocument;
        }

        /// <summary>
        /// Like GetOrCreateLayoutDocument, but the anchorable also cannot be hidden or auto-hidden.
        /// Its auto-hide sizes are fixed at the pane default width.
        /// </summary>
        private LayoutAnchorable GetOrCreateLayoutAnchorable(DockDocumentViewModel document)
        {
            if (_rightToolMap.TryGetValue(document, out var existing))
            {
                existing.Title = document.Title;
                existing.CanClose = document.CanClose;
                return existing;
            }

            var layoutAnchorable = new LayoutAnchorable
            {
                Title = document.Title,
                ContentId = document.Id,
                Content = document,
                CanClose = document.CanClose,
                CanFloat = false,
                CanHide = false,
                CanAutoHide = false,
                AutoHideWidth = RightToolPaneDefaultWidth,
                AutoHideMinWidth = RightToolPaneDefaultWidth
            };

            document.PropertyChanged -= DockDocumentViewModel_PropertyChanged;
            document.PropertyChanged += DockDocumentViewModel_PropertyChanged;
            layoutAnchorable.PropertyChanged += LayoutAnchorable_PropertyChanged;
            _rightToolMap[document] = layoutAnchorable;
            return layoutAnchorable;
        }

        /// <summary>
        /// Only Title is forwarded live, to whichever maps hold the view model. A CanClose change
        /// is picked up on the next sync through GetOrCreate.
        /// </summary>
        private void DockDocumentViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(DockDocumentViewModel.Title) || sender is not DockDocumentViewModel documentViewModel)
            {
                return;
            }

            if (_documentMap.TryGetValue(documentViewModel, out var layoutDocument))
            {
                layoutDocument.Title = documentViewModel.Title;
            }

            if (_rightToolMap.TryGetValue(documentViewModel, out var layoutAnchorable))
            {
                layoutAnchorable.Title = documentViewModel.Title;
            }
        }

        /// <summary>
        /// An async void event handler. e.Cancel is set before the first await, so AvalonDock never
        /// closes the item itself. The view model decides, and any removal comes back through
        /// CollectionChanged and SyncAllDocuments. Items that do not resolve to a view model close
        /// normally.
        /// </summary>
        private async void DockManager_DocumentClosing(object? sender, DocumentClosingEventArgs e)
        {
            if (_workspace == null || _isSynchronizingDocuments)
            {
                return;
            }

            var document = ResolveDocumentViewModel(e.Document);
            if (document == null)
            {
                return;
            }

            e.Cancel = true;
            await _workspace.CloseDocumentAsync(document);
        }

        private async void DockManager_AnchorableClosing(object? sender, AnchorableClosingEventArgs e)
        {
            if (_workspace == null || _isSynchronizingDocuments)
            {
                return;
            }

            // Closing the left pane is turned into HideLeftPane. The pane's visibility then
            // follows IsLeftPaneVisible through SyncLeftPaneVisibility.
            if (ReferenceEquals(e.Anchorable, leftVwmenu))
            {
                e.Cancel = true;
                _workspace.HideLeftPane();
                return;
            }

            var document = ResolveDocumentViewModel(e.Anchorable);
            if (document == null)
            {
                return;
            }

            e.Cancel = true;
            await _workspace.CloseDocumentAsync(document);
        }

        /// <summary>
        /// Searches the map by reference with a linear scan. If nothing matches, the default pair's
        /// Key is null and the layout item's Content is used instead.
        /// </summary>
        private DockDocumentViewModel? ResolveDocumentViewModel(LayoutDocument layoutDocument)
        {
            var pair = _documentMap.FirstOrDefault(entry => ReferenceEquals(entry.Value, layoutDocument));
            return pair.Key ?? layoutDocument.Content as DockDocumentViewModel;
        }

        private DockDocumentViewModel? ResolveDocumentViewModel(LayoutAnchorable layoutAnchorable)
        {
            var pair = _rightToolMap.FirstOrDefault(entry => ReferenceEquals(entry.Value, layoutAnchorable));
            return pair.Key ?? layoutAnchorable.Content as DockDocumentViewModel;
        }

        /// <summary>
        /// Only a change to IsActive that ends with the item active is forwarded. The call is
        /// skipped when the workspace already has that document active, so activation set by
        /// SyncActiveDocument is not sent back.
        /// </summary>
        private void LayoutDocument_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (_workspace == null || e.PropertyName != nameof(LayoutDocument.IsActive))
            {
                return;
            }

            if (sender is LayoutDocument layoutDocument && layoutDocument.IsActive && layoutDocument.Content is DockDocumentViewModel documentViewModel)
            {
                if (!ReferenceEquals(_workspace.ActiveDocument, documentViewModel))
                {
                    _workspace.ActivateDocument(documentViewModel);
                }
            }
        }

        private void LayoutAnchorable_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (_workspace == null || e.PropertyName != nameof(LayoutAnchorable.IsActive))
            {
                return;
            }

            if (sender is LayoutAnchorable layoutAnchorable && layoutAnchorable.IsActive && layoutAnchorable.Content is DockDocumentViewModel documentViewModel)
            {
                if (!ReferenceEquals(_workspace.ActiveDocument, documentViewModel))
                {
                    _workspace.ActivateDocument(documentViewModel);
                }
            }
        }

        /// <summary>
        /// Only a change to hidden is forwarded; showing the pane is not. The IsLeftPaneVisible
        /// check skips hides that SyncLeftPaneVisibility made after the view model had already set
        /// the pane invisible.
        /// </summary>
        private void LeftVwmenu_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (_workspace == null || e.PropertyName != nameof(LayoutAnchorable.IsHidden))
            {
                return;
            }

            if (leftVwmenu.IsHidden && _workspace.IsLeftPaneVisible)
            {
                _workspace.HideLeftPane();
            }
        }

        /// <summary>
        /// When visible, the pane is shown and forced out of auto-hide so it appears docked, and
        /// chrome fixes are queued for its rebuilt title. When not visible, it is simply hidden.
        /// </summary>
        private void SyncLeftPaneVisibility()
        {
            if (_workspace == null)
            {
                return;
            }

            if (_workspace.IsLeftPaneVisible)
            {
                leftVwmenu.Show();
                if (leftVwmenu.IsAutoHidden)
                {
                    leftVwmenu.ToggleAutoHide();
                }

                ApplyLeftPaneDockChromeFixesAsync();
            }
            else
            {
                leftVwmenu.Hide();
            }
        }

        /// <summary>
        /// Set by SyncAllDocuments and read by the two closing handlers.
        /// </summary>
        private bool _isSynchronizingDocuments;
        /// <summary>
        /// Not async despite its name. It queues ApplyLeftPaneDockChromeFixes at Loaded priority so
        /// the fixes run after pending layout.
        /// </summary>
        private void ApplyLeftPaneDockChromeFixesAsync()
        {
            Dispatcher.BeginInvoke(ApplyLeftPaneDockChromeFixes, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private bool _isApplyingDockChromeFixes;

        /// <summary>
        /// Runs from LayoutUpdated as well as queued calls. The guard drops nested calls, and the
        /// finally block resets it even if a step throws.
        /// </summary>
        private void ApplyLeftPaneDockChromeFixes()
        {
            if (_isApplyingDockChromeFixes)
            {
                return;
            }

            _isApplyingDockChromeFixes = true;
            try
            {
                ApplyDockTitleFontSize();
                ApplyDockToolTipLanguage(dockManager);
                HideLeftPaneWindowPositionButton();
                ExpandLeftPaneAutoHideHotArea();
            }
            finally
            {
                _isApplyingDockChromeFixes = false;
            }
        }

        /// <summary>
        /// Walks the dock manager's visual tree once for each of the three title control types.
        /// </summary>
        private void ApplyDockTitleFontSize()
        {
            foreach (var title in FindVisualChildren<LayoutDocumentTabItem>(dockManager))
            {
                ApplyDockTitleFontSize(title);
            }

            foreach (var title in FindVisualChildren<LayoutAnchorableTabItem>(dockManager))
            {
                ApplyDockTitleFontSize(title);
            }

            foreach (var title in FindVisualChildren<AnchorablePaneTitle>(dockManager))
            {
                ApplyDockTitleFontSize(title);
            }
        }

        /// <summary>
        /// Also sets the size on every TextBlock and AccessText inside the control, because a child
        /// with its own FontSize does not inherit the control's value.
        /// </summary>
        private static void ApplyDockTitleFontSize(Control titleControl)
        {
            if (Math.Abs(titleControl.FontSize - DockTitleFontSize) > 0.01)
            {
                titleControl.FontSize = DockTitleFontSize;
            }

            foreach (var textBlock in FindVisualChildren<TextBlock>(titleControl))
            {
                if (Math.Abs(textBlock.FontSize - DockTitleFontSize) > 0.01)
                {
                    textBlock.FontSize = DockTitleFontSize;
                }
            }

            foreach (var accessText in FindVisualChildren<AccessText>(titleControl))
            {
                if (Math.Abs(accessText.FontSize - DockTitleFontSize) > 0.01)
                {
                    accessText.FontSize = DockTitleFontSize;
                }
            }
        }

        /// <summary>
        /// Checks the root and all of its visual descendants, but only tooltips that are plain
        /// strings. A tooltip is written only when its translation differs from the current text.
        /// </summary>
        private static void ApplyDockToolTipLanguage(DependencyObject root)
        {
            if (root is FrameworkElement rootElement &&
                rootElement.ToolTip is string rootTooltip)
            {
                var localizedRootTooltip = GetLocalizedDockToolTip(rootTooltip);
                if (localizedRootTooltip != null && !string.Equals(rootTooltip, localizedRootTooltip, StringComparison.Ordinal))
                {
                    rootElement.ToolTip = localizedRootTooltip;
                }
            }

            foreach (var element in FindVisualChildren<FrameworkElement>(root))
            {
                if (element.ToolTip is not string tooltip)
                {
                    continue;
                }

                var localizedTooltip = GetLocalizedDockToolTip(tooltip);
                if (localizedTooltip != null && !string.Equals(tooltip, localizedTooltip, StringComparison.Ordinal))
                {
                    element.ToolTip = localizedTooltip;
                }
            }
        }

        /// <summary>
        /// Maps a known dock tooltip, given in either language, to its form in the current
        /// language. Unknown text returns null and is left unchanged, so translation works in both
        /// directions after each language switch.
        /// </summary>
        private static string? GetLocalizedDockToolTip(string tooltip)
        {
            var isEnglish = UiLanguageService.Instance.IsEnglish;

            return tooltip switch
            {
                "自动隐藏" or "Auto Hide" => isEnglish ? "Auto Hide" : "自动隐藏",
                "Hide" or "隐藏" => isEnglish ? "Hide" : "隐藏",
                "关闭" or "Close" => isEnglish ? "Close" : "关闭",
                "窗口位置" or "Window Position" => isEnglish ? "Window Position" : "窗口位置",
                "浮动" or "Float" => isEnglish ? "Float" : "浮动",
                "Dock" or "停靠" => isEnglish ? "Dock" : "停靠",
                _ => null
            };
        }

        /// <summary>
        /// Only the pane title whose Model is the left pane is searched for window-position
        /// buttons.
        /// </summary>
        private void HideLeftPaneWindowPositionButton()
        {
            foreach (var title in FindVisualChildren<AnchorablePaneTitle>(dockManager))
            {
                if (!ReferenceEquals(title.Model, leftVwmenu))
                {
                    continue;
                }

                foreach (var button in FindVisualChildren<DropDownButton>(title))
                {
                    HideWindowPositionButtonIfProjectPane(button);
                }
            }
        }

        /// <summary>
        /// Static so the class-level Loaded handler can call it. The button is hidden only when it
        /// is a window-position button and its nearest pane title is one of the two project-pane
        /// titles. Collapsing it and turning off hit testing keeps it from both showing and taking
        /// clicks.
        /// </summary>
        private static void HideWindowPositionButtonIfProjectPane(DropDownButton button)
        {
            if (!IsWindowPositionButton(button))
            {
                return;
            }

            var title = FindVisualParent<AnchorablePaneTitle>(button)?.Model?.Title;
            if (title != "工程窗口" && title != "Project Tree")
            {
                return;
            }

            button.Visibility = Visibility.Collapsed;
            button.IsHitTestVisible = false;
        }

        /// <summary>
        /// Width is max(220, dock height), with 220 used while the dock has no height yet. For
        /// example, a height of 600 gives 600 and a height of 150 gives 220. Explicit Height and
        /// MinHeight are cleared so the vertical size comes from layout.
        /// </summary>
        private void ExpandLeftPaneAutoHideHotArea()
        {
            foreach (var control in FindVisualChildren<LayoutAnchorControl>(dockManager))
            {
                if (!ReferenceEquals(control.Model, leftVwmenu))
                {
                    continue;
                }

                var dockHeight = dockManager.ActualHeight > 0 ? dockManager.ActualHeight : 220;
                var hotWidth = Math.Max(220, dockHeight);
                control.MinWidth = hotWidth;
                control.Width = hotWidth;
                control.ClearValue(FrameworkElement.HeightProperty);
                control.ClearValue(FrameworkElement.MinHeightProperty);
                control.VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch;
            }
        }

        /// <summary>
        /// Matches by the element name, or by tooltip text in either language, because the tooltip
        /// may already have been translated.
        /// </summary>
        private static bool IsWindowPositionButton(DropDownButton button)
        {
            if (button.Name == "MenuDropDownButton")
            {
                return true;
            }

            var tooltip = button.ToolTip?.ToString();
            return tooltip == "窗口位置" || tooltip == "Window Position";
        }

        /// <summary>
        /// Lazy, recursive, depth-first, pre-order walk. The root itself is never yielded, and each
        /// match is yielded before its own descendants.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject root) where T : DependencyObject
        {
            var childCount = VisualTreeHelper.GetChildrenCount(root);
            for (var childIndex = 0; childIndex < childCount; childIndex++)
            {
                var child = VisualTreeHelper.GetChild(root, childIndex);
                if (child is T match)
                {
                    yield return match;
                }

                foreach (var descendant in FindVisualChildren<T>(child))
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// Returns the nearest ancestor of type T, excluding the child itself, or null once the top
        /// of the visual tree is reached.
        /// </summary>
        private static T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            var parent = VisualTreeHelper.GetParent(child);
            while (parent != null)
            {
                if (parent is T match)
                {
                    return match;
                }

                parent = VisualTreeHelper.GetParent(parent);
            }

            return null;
        }

        /// <summary>
        /// The center map is checked first, so a view model found there is activated as a document
        /// even if the right map also holds it. A right-side anchorable is shown and taken out of
        /// auto-hide before it is activated, so the active tool ends up visible.
        /// </summary>
        private void SyncActiveDocument()
        {
            if (_workspace?.ActiveDocument == null)
            {
                return;
            }

            if (_documentMap.TryGetValue(_workspace.ActiveDocument, out var layoutDocument))
            {
                layoutDocument.IsActive = true;
                layoutDocument.IsSelected = true;
                return;
            }

            if (_rightToolMap.TryGetValue(_workspace.ActiveDocument, out var layoutAnchorable))
            {
                if (layoutAnchorable.IsHidden)
                {
                    layoutAnchorable.Show();
                }

                if (layoutAnchorable.IsAutoHidden)
                {
                    layoutAnchorable.ToggleAutoHide();
                }

                layoutAnchorable.IsActive = true;
                layoutAnchorable.IsSelected = true;
            }
        }
    }
}
