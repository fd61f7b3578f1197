/*
 * Builds the view-model tree for one parameter wizard step. A module holds top, left and right
 * section lists, plus a second view that pairs left and right sections by index. Each section
 * holds field view-models, while step items and action buttons carry display titles. Text passed
 * in goes through UiLanguageService's Translate at construction, except field labels, which
 * DisplayName translates on each read. Field view-models follow an edit cycle: BeginEditSnapshot
 * records the current value, then CommitEditedValue or RestoreCommittedValue ends the edit, while
 * ApplyRuntimeValue pushes outside values under an IsSynchronizing flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Inverter.Core.Parameters;
using Inverter.UI.Localization;

namespace Inverter.UI.ViewModel.ParameterWizard;

public sealed partial class ParameterWizardStepItem : ObservableObject
{
    public ParameterWizardStepItem(int index, string title)
    {
        Index = index;
        Title = UiLanguageService.Instance.Translate(title);
    }

    public int Index { get; }

    public string Title { get; }

    /// <summary>
    /// The generated IsCompleted and IsCurrent properties raise change notifications, so a step
    /// list can restyle existing items as the current step moves, without rebuilding them.
    /// </summary>
    [ObservableProperty]
    private bool _isCompleted;

    [ObservableProperty]
    private bool _isCurrent;
}

public sealed class ParameterWizardActionButton
{
    public ParameterWizardActionButton(string title)
    {
        Title = UiLanguageService.Instance.Translate(title);
    }

    public string Title { get; }
}

/// <summary>
/// Keeps one step's sections in two shapes, the separate Left and Right collections and SectionRows
/// pairing them by index; UseSectionRowLayout is only stored here, and every collection is built
/// once in the constructor.
/// </summary>
public sealed class ParameterWizardModuleViewModel
{
    public ParameterWizardModuleViewModel(
        int stepIndex,
        string title,
        string description,
        IReadOnlyList<ParameterWizardSectionViewModel> topSections,
        IReadOnlyList<ParameterWizardSectionViewModel> leftSections,
        IReadOnlyList<ParameterWizardSectionViewModel> rightSections,
        bool useSectionRowLayout = false)
    {
        StepIndex = stepIndex;
        Title = UiLanguageService.Instance.Translate(title);
        Description = UiLanguageService.Instance.Translate(description);
        // A null topSections becomes an empty collection, so HasTopSections reads false instead of
        // failing; the left and right lists are copied as given.
        TopSections = topSections is null
            ? []
            : new ObservableCollection<ParameterWizardSectionViewModel>(topSections);
        LeftSections = new ObservableCollection<ParameterWizardSectionViewModel>(leftSections);
        RightSections = new ObservableCollection<ParameterWizardSectionViewModel>(rightSections);
        UseSectionRowLayout = useSectionRowLayout;
        // SectionRows is built from the original argument lists, not from the copied collections,
        // so later changes to LeftSections or RightSections do not show up in it.
        SectionRows = BuildSectionRows(leftSections, rightSections);
    }

    public int StepIndex { get; }

    public string Title { get; }

    public string Description { get; }

    public ObservableCollection<ParameterWizardSectionViewModel> TopSections { get; }

    public ObservableCollection<ParameterWizardSectionViewModel> LeftSections { get; }

    public ObservableCollection<ParameterWizardSectionViewModel> RightSections { get; }
    public bool UseSectionRowLayout { get; }

    public ObservableCollection<ParameterWizardSectionRowViewModel> SectionRows { get; }

    public bool HasTopSections => TopSections.Count > 0;

    public bool HasRightSections => RightSections.Count > 0;

    /// <summary>
    /// Pairs sections by position and pads the shorter side with null. Example: three left and one
    /// right section give three rows, (L0,R0), (L1,null), (L2,null); two empty lists give zero
    /// rows.
    /// </summary>
    private static ObservableCollection<ParameterWizardSectionRowViewModel> BuildSectionRows(
        IReadOnlyList<ParameterWizardSectionViewModel> leftSections,
        IReadOnlyList<ParameterWizardSectionViewModel> rightSections)
    {
        var rowCount = Math.Max(leftSections.Count, rightSections.Count);
        var rows = new List<ParameterWizardSectionRowViewModel>(rowCount);

        for (var index = 0; index < rowCount; index++)
        {
            rows.Add(new ParameterWizardSectionRowViewModel(
                index < leftSections.Count ? leftSections[index] : null,
                index < rightSections.Count ? rightSections[index] : null));
        }

        return new ObservableCollection<ParameterWizardSectionRowViewModel>(rows);
    }
}

/// <summary>
/// Either side is null where that column ran out of sections, so a view bound to a row must handle
/// a missing left or right section.
/// </summary>
public sealed class ParameterWizardSectionRowViewModel
{
    public ParameterWizardSectionRowViewModel(
        ParameterWizardSectionViewModel? leftSection,
        ParameterWizardSectionViewModel? rightSection)
    {
        LeftSection = leftSection;
        RightSection = rightSection;
    }

    public ParameterWizardSectionViewModel? LeftSection { get; }

    public ParameterWizardSectionViewModel? RightSection { get; }
}

public sealed class ParameterWizardSectionViewModel
{
    public ParameterWizardSectionViewModel(
        string title,
        IReadOnlyList<ParameterWizardFieldViewModel> fields,
        string note)
    {
        Title = UiLanguageService.Instance.Translate(title);
        Fields = new ObservableCollection<ParameterWizardFieldViewModel>(fields);
        Note = UiLanguageService.Instance.Translate(note);
    }

    public string Title { get; }

    public ObservableCollection<ParameterWizardFieldViewModel> Fields { get; }

    public string Note { get; }

    /// <summary>
    /// A note made only of whitespace counts as absent.
    /// </summary>
    public bool HasNote => !string.IsNullOrWhiteSpace(Note);
}

public sealed partial class ParameterWizardFieldViewModel : ObservableObject
{
    /// <summary>
    /// Writes _valueText and _committedValueText directly, so construction raises no change events,
    /// and the field starts with its committed value equal to its shown value. Label is stored
    /// untranslated; DisplayName translates it when read.
    /// </summary>
    public ParameterWizardFieldViewModel(
        string key,
        string label,
        string defaultValueText,
        string unitText,
        string rangeText,
        string hint,
        bool isHex,
        bool isReadOnly,
        bool isEnabled,
        string valueText,
        IReadOnlyList<ParameterOption> options,
        ParameterWizardFieldControlKind controlKind = ParameterWizardFieldControlKind.Editor,
        string actionButtonText = "",
        long actionValue = 0,
        ParameterDefinition? definition = null)
    {
        Key = key;
        Label = label;
        DefaultValueText = defaultValueText;
        UnitText = unitText;
        RangeText = rangeText;
        Hint = UiLanguageService.Instance.Translate(hint);
        IsHex = isHex;
        IsReadOnly = isReadOnly;
        IsEnabled = isEnabled;
        _valueText = valueText;
        Options = new ObservableCollection<ParameterOption>(options);
        ControlKind = controlKind;
        ActionButtonText = UiLanguageService.Instance.Translate(actionButtonText);
        ActionValue = actionValue;
        Definition = definition;
        _committedValueText = valueText;
    }

    public string Key { get; }

    public string Label { get; }

    public string DefaultValueText { get; }

    public string UnitText { get; }

    public string RangeText { get; }

    public bool IsHex { get; }

    public ParameterWizardFieldControlKind ControlKind { get; }
    public string ActionButtonText { get; }

    public long ActionValue { get; }

    public ParameterDefinition? Definition { get; }

    /// <summary>
    /// True only for the ActionButton control kind; ActionButtonText and ActionValue are the values
    /// set alongside it for such fields.
    /// </summary>
    public bool IsActionButton => ControlKind == ParameterWizardFieldControlKind.ActionButton;

    public ObservableCollection<ParameterOption> Options { get; }

    public bool HasOptions => Options.Count > 0;

    public bool HasDefaultValue => !string.IsNullOrWhiteSpace(DefaultValueText);

    public bool HasUnit => !string.IsNullOrWhiteSpace(UnitText);

    public bool HasRange => !string.IsNullOrWhiteSpace(RangeText);

    public bool HasHint => !string.IsNullOrWhiteSpace(Hint);

    /// <summary>
    /// Both descriptions translate their caption on every read and join it to the text with a
    /// full-width colon, so they follow a language change once re-read.
    /// </summary>
    public string DefaultValueDescription => $"{UiLanguageService.Instance.Translate("默认值")}：{DefaultValueText}";

    public string RangeDescription => $"{UiLanguageService.Instance.Translate("范围")}：{RangeText}";

    /// <summary>
    /// With an empty or whitespace Key only the translated label is shown; otherwise two spaces
    /// separate them, e.g. key P01 gives "P01  " followed by the translated label.
    /// </summary>
    public string DisplayName =>
        string.IsNullOrWhiteSpace(Key)
            ? UiLanguageService.Instance.Translate(Label)
            : $"{Key}  {UiLanguageService.Instance.Translate(Label)}";

    /// <summary>
    /// Opens an edit by recording the current ValueText as the fallback; CommitEditedValue or
    /// RestoreCommittedValue is expected afterwards to close it.
    /// </summary>
    public void BeginEditSnapshot()
    {
        IsEditing = true;
        CommittedValueText = ValueText;
    }

    /// <summary>
    /// Stores the normalized text as both the shown and the committed value, so a later
    /// RestoreCommittedValue keeps it. ValueText changes before IsEditing clears, so its change
    /// handlers still see IsEditing true.
    /// </summary>
    public void CommitEditedValue(string normalizedValueText)
    {
        ValueText = normalizedValueText;
        CommittedValueText = normalizedValueText;
        IsEditing = false;
    }

    /// <summary>
    /// Reverts ValueText to whichever was set last: the BeginEditSnapshot value, a committed value
    /// or a runtime-applied value.
    /// </summary>
    public void RestoreCommittedValue()
    {
        ValueText = CommittedValueText;
        IsEditing = false;
    }

    /// <summary>
    /// Closes the edit without touching either value, so an uncommitted ValueText stays shown while
    /// CommittedValueText keeps the older snapshot.
    /// </summary>
    public void EndEditSnapshot()
    {
        IsEditing = false;
    }

    /// <summary>
    /// Sets values from outside the edit cycle. IsSynchronizing stays true while ValueText,
    /// SelectedOption and CommittedValueText change, so their change handlers can tell these
    /// updates from user edits. The finally block clears the flag even if a handler throws, and
    /// IsEditing is left as it was.
    /// </summary>
    public void ApplyRuntimeValue(string valueText, ParameterOption? selectedOption)
    {
        IsSynchronizing = true;
        try
        {
            ValueText = valueText;
            SelectedOption = selectedOption;
            CommittedValueText = valueText;
        }
        finally
        {
            IsSynchronizing = false;
        }
    }

    /// <summary>
    /// Each field becomes a generated property that raises change notifications; IsSynchronizing
    /// and IsEditing carry the state set by ApplyRuntimeValue and the edit methods.
    /// </summary>
    [ObservableProperty] private string _hint;
    [ObservableProperty] private bool _isReadOnly;
    [ObservableProperty] private bool _isEnabled;
    [ObservableProperty] private string _valueText;
    [ObservableProperty] private string _committedValueText;
    [ObservableProperty] private ParameterOption? _selectedOption;
    [ObservableProperty] private bool _isSynchronizing;
    [ObservableProperty] private bool _isEditing;
}
