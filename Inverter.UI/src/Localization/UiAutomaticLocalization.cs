/*
 * Translates the user-visible strings of WPF elements into the current UI language, both when each
 * element loads and again for every open window when the language changes. Load events and
 * language changes both lead to ApplyToObject, which chooses the string properties for the element
 * type and hands each to ApplyStringProperty. Per-object, per-property state remembers the
 * untranslated text, so a later language switch translates from the source text rather than from
 * an earlier translation. Bound properties also get a value-changed subscription, which is removed
 * when the element or its owning grid unloads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Inverter.UI.Localization;

namespace Inverter.UI.Localization;

internal static class UiAutomaticLocalization
{
    /// <summary>
    /// Makes Enable idempotent, so the class handlers and the language subscription are registered
    /// only once.
    /// </summary>
    private static bool _isEnabled;

    /// <summary>
    /// ConditionalWeakTable does not keep its keys alive, so this state does not prevent elements
    /// from being garbage collected.
    /// </summary>
    private static readonly ConditionalWeakTable<DependencyObject, Dictionary<DependencyProperty, PropertyTranslationState>> TranslationStates = new();

    public static void Enable()
    {
        if (_isEnabled)
        {
            return;
        }

        _isEnabled = true;

        // A class handler with handledEventsToo still runs when another handler has marked Loaded
        // as handled, so every loaded element in the application is covered.
        EventManager.RegisterClassHandler(
            typeof(FrameworkElement),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler(Element_Loaded),
            handledEventsToo: true);

        EventManager.RegisterClassHandler(
            typeof(FrameworkContentElement),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler(Element_Loaded),
            handledEventsToo: true);

        UiLanguageService.Instance.LanguageChanged += LanguageService_LanguageChanged;
    }

    private static void Element_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is DependencyObject dependencyObject)
        {
            ApplyToObject(dependencyObject);
        }
    }

    /// <summary>
    /// Only windows that are currently open are walked; elements loaded later are translated by
    /// Element_Loaded instead.
    /// </summary>
    private static void LanguageService_LanguageChanged(object? sender, EventArgs e)
    {
        if (Application.Current == null)
        {
            return;
        }

        foreach (Window window in Application.Current.Windows)
        {
            ApplyToTree(window);
        }
    }

    /// <summary>
    /// Walks the tree breadth-first over both logical and visual children. These trees overlap, so
    /// the same node can be queued twice; the reference-equality visited set processes each node
    /// once.
    /// </summary>
    private static void ApplyToTree(DependencyObject root)
    {
        Queue<DependencyObject> queue = [];
        HashSet<DependencyObject> visited = new(ReferenceEqualityComparer.Instance);
        queue.Enqueue(root);

        while (queue.Count > 0)
        {
            DependencyObject current = queue.Dequeue();
            if (!visited.Add(current))
            {
                continue;
            }

            ApplyToObject(current);

            foreach (object child in LogicalTreeHelper.GetChildren(current))
            {
                if (child is DependencyObject dependencyChild)
                {
                    queue.Enqueue(dependencyChild);
                }
            }

            if (current is Visual || current is Visual3D)
            {
                int childCount = VisualTreeHelper.GetChildrenCount(current);
                for (int i = 0; i < childCount; i++)
                {
                    queue.Enqueue(VisualTreeHelper.GetChild(current, i));
                }
            }
        }
    }

    /// <summary>
    /// A target can match several checks. A Window is also a ContentControl, so both its Title and
    /// its Content are passed on. Properties whose value is not a string, such as element content
    /// or tooltips, are left unchanged by ApplyStringProperty.
    /// </summary>
    private static void ApplyToObject(DependencyObject target)
    {
        switch (target)
        {
            case Window:
                ApplyStringProperty(target, Window.TitleProperty);
                break;
            case TextBlock:
                ApplyStringProperty(target, TextBlock.TextProperty);
                break;
            case Run:
                ApplyStringProperty(target, Run.TextProperty);
                break;
        }

        if (target is ContentControl)
        {
            ApplyStringProperty(target, ContentControl.ContentProperty);
        }

        if (target is HeaderedContentControl)
        {
            ApplyStringProperty(target, HeaderedContentControl.HeaderProperty);
        }

        if (target is HeaderedItemsControl)
        {
            ApplyStringProperty(target, HeaderedItemsControl.HeaderProperty);
        }

        if (target is FrameworkElement)
        {
            ApplyStringProperty(target, ToolTipService.ToolTipProperty);
        }

        // Columns are handled through their grid because they are not reached by the tree walk.
        // The column list is copied as it is now, so columns added later are not covered by this
        // unload cleanup.
        if (target is DataGrid dataGrid)
        {
            foreach (DataGridColumn column in dataGrid.Columns)
            {
                ApplyStringProperty(column, DataGridColumn.HeaderProperty);
            }

            RemoveMonitoringOnOwnerUnloaded(dataGrid, new List<DependencyObject>(dataGrid.Columns), DataGridColumn.HeaderProperty);
        }

        if (target is ListView listView && listView.View is GridView gridView)
        {
            foreach (GridViewColumn column in gridView.Columns)
            {
                ApplyStringProperty(column, GridViewColumn.HeaderProperty);
            }

            RemoveMonitoringOnOwnerUnloaded(listView, new List<DependencyObject>(gridView.Columns), GridViewColumn.HeaderProperty);
        }
    }

    /// <summary>
    /// On first use, the current value is recorded as the original text, or an empty string when
    /// the value is not a string. The two flags make the call return early when it re-enters from
    /// its own UpdateTarget or SetCurrentValue through the value-changed handler.
    /// </summary>
    private static void ApplyStringProperty(DependencyObject target, DependencyProperty property)
    {
        Dictionary<DependencyProperty, PropertyTranslationState> states = TranslationStates.GetOrCreateValue(target);

        if (!states.TryGetValue(property, out PropertyTranslationState? state))
        {
            state = new PropertyTranslationState(target.GetValue(property) as string ?? string.Empty);
            states[property] = state;
        }

        if (state.IsApplying || state.IsRefreshingBinding)
        {
            return;
        }

        // For a bound property, UpdateTarget pulls the source value back into the target first, so
        // translation starts from the binding's text rather than from a previously translated
        // value.
        bool hasBinding = BindingOperations.IsDataBound(target, property);
        if (hasBinding)
        {
            state.IsRefreshingBinding = true;
            try
            {
                BindingOperations.GetBindingExpression(target, property)?.UpdateTarget();
            }
            finally
            {
                state.IsRefreshingBinding = false;
            }
        }

        if (hasBinding)
        {
            EnsureValueChangeMonitoring(target, property, state);
        }

        if (target.GetValue(property) is not string currentValue)
        {
            return;
        }

        // A value that differs from the last translation is treated as new source text. For
        // example, "Save" is translated to "X", and X is stored as LastAppliedText. On a language
        // change the property still reads "X", so OriginalText stays "Save" and "Save" is
        // translated again.
        if (!string.Equals(currentValue, state.LastAppliedText, StringComparison.Ordinal))
        {
            state.OriginalText = currentValue;
        }

        string translatedValue = UiLanguageService.Instance.Translate(state.OriginalText);
        state.IsApplying = true;
        try
        {
            // SetCurrentValue changes the effective value without replacing an existing binding,
            // so later updates from the source keep arriving.
            target.SetCurrentValue(property, translatedValue);
            state.LastAppliedText = translatedValue;
        }
        finally
        {
            state.IsApplying = false;
        }
    }

    /// <summary>
    /// Subscribes at most once per state. The descriptor and handler are stored so the subscription
    /// can be removed later. After removal both are null again, so the next Loaded event subscribes
    /// again.
    /// </summary>
    private static void EnsureValueChangeMonitoring(
        DependencyObject target,
        DependencyProperty property,
        PropertyTranslationState state)
    {
        if (state.ValueChangeDescriptor != null)
        {
            return;
        }

        // The descriptor can be null, and in that case the property is translated now but not
        // followed for later changes.
        DependencyPropertyDescriptor? descriptor = DependencyPropertyDescriptor.FromProperty(property, target.GetType());
        if (descriptor == null)
        {
            return;
        }

        EventHandler valueChangedHandler = (_, _) => ApplyStringProperty(target, property);
        descriptor.AddValueChanged(target, valueChangedHandler);
        state.ValueChangeDescriptor = descriptor;
        state.ValueChangeHandler = valueChangedHandler;

        if (target is FrameworkElement element)
        {
            RoutedEventHandler? elementUnloaded = null;
            // The handler removes itself after cleaning up, so it runs only for the first Unloaded
            // event after the subscription.
            elementUnloaded = (_, _) =>
            {
                RemoveValueChangeMonitoring(target, state);
                element.Unloaded -= elementUnloaded;
            };
            element.Unloaded += elementUnloaded;
            return;
        }

        if (target is FrameworkContentElement contentElement)
        {
            RoutedEventHandler? contentUnloaded = null;
            contentUnloaded = (_, _) =>
            {
                RemoveValueChangeMonitoring(target, state);
                contentElement.Unloaded -= contentUnloaded;
            };
            contentElement.Unloaded += contentUnloaded;
        }
    }

    /// <summary>
    /// The column objects given here do not raise Unloaded themselves, so their subscriptions are
    /// removed when the owning control unloads. Each call adds one more self-removing handler.
    /// </summary>
    private static void RemoveMonitoringOnOwnerUnloaded(FrameworkElement owner, List<DependencyObject> items, DependencyProperty property)
    {
        RoutedEventHandler? ownerUnloaded = null;
        ownerUnloaded = (_, _) =>
        {
            foreach (DependencyObject item in items)
            {
                if (TranslationStates.TryGetValue(item, out Dictionary<DependencyProperty, PropertyTranslationState>? states)
                    && states.TryGetValue(property, out PropertyTranslationState? itemState))
                {
                    RemoveValueChangeMonitoring(item, itemState);
                }
            }

            owner.Unloaded -= ownerUnloaded;
        };
        owner.Unloaded += ownerUnloaded;
    }

    /// <summary>
    /// Does nothing when no subscription exists. Clearing both fields lets
    /// EnsureValueChangeMonitoring subscribe again.
    /// </summary>
    private static void RemoveValueChangeMonitoring(DependencyObject target, PropertyTranslationState state)
    {
        if (state.ValueChangeDescriptor == null || state.ValueChangeHandler == null)
        {
            return;
        }

        state.ValueChangeDescriptor.RemoveValueChanged(target, state.ValueChangeHandler);
        state.ValueChangeDescriptor = null;
        state.ValueChangeHandler = null;
    }

    /// <summary>
    /// OriginalText is the untranslated source text, and LastAppliedText is what this code last
    /// wrote to the property. The two flags guard against re-entry, and the descriptor and handler
    /// pair records the active value-changed subscription.
    /// </summary>
    private sealed class PropertyTranslationState(string originalText)
    {
        public string OriginalText { get; set; } = originalText;

        public string? LastAppliedText { get; set; }

        public bool IsApplying { get; set; }

        public bool IsRefreshingBinding { get; set; }

        public DependencyPropertyDescriptor? ValueChangeDescriptor { get; set; }

        public EventHandler? ValueChangeHandler { get; set; }
    }
}
