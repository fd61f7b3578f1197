/*
 * Defines the data shapes for a side-by-side parameter comparison between two device sessions. A
 * device option gives a session a label for selection. Each row holds one parameter's name, value
 * and note for a left and a right side, plus a flag saying whether they differ. Rows are collected
 * into groups, and each group works out whether any of its rows differ. The internal records hold
 * the values and catalog for each side.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;
using Inverter.UI.Base;
using Inverter.UI.Localization;

namespace Inverter.UI.ViewModel.ParamConfig
{
    public sealed record ParameterCompareDeviceOption(IDeviceSession Session)
    {
        public IDeviceSession Session { get; init; } = Session;

        /// <summary>
        /// The identity text is added in parentheses only when it is not null, empty or whitespace.
        /// For example, a session named X with identity text Y gives "X (Y)"; with blank identity
        /// text it gives just "X".
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(Session.DeviceIdentity.DisplayText)
            ? Session.DisplayName
            : $"{Session.DisplayName} ({Session.DeviceIdentity.DisplayText})";
    }

    public sealed class ParameterCompareRowViewModel : BaseViewModel
    {
        public ParameterCompareRowViewModel(
            string key,
            string group,
            ushort address,
            string leftName,
            string rightName,
            string leftValue,
            string rightValue,
            string leftNote,
            string rightNote,
            bool isDifferent)
        {
            Key = key;
            Group = group;
            Address = address;
            LeftName = leftName;
            RightName = rightName;
            LeftValue = leftValue;
            RightValue = rightValue;
            LeftNote = leftNote;
            RightNote = rightNote;
            // IsDifferent is taken as given from the caller; it is not recomputed here from
            // LeftValue and RightValue.
            IsDifferent = isDifferent;
        }

        public string Key { get; }

        public string Group { get; }

        public ushort Address { get; }

        public string LeftName { get; }

        public string RightName { get; }

        public string LeftValue { get; }

        public string RightValue { get; }

        public string LeftNote { get; }

        public string RightNote { get; }

        public bool IsDifferent { get; }
    }

    public sealed class ParameterCompareGroupViewModel : BaseViewModel
    {
        private bool _isExpanded;

        public ParameterCompareGroupViewModel(string group, IEnumerable<ParameterCompareRowViewModel> rows)
        {
            Group = group;
            DisplayName = ParameterLocalizationService.Instance.GetGroupDisplayTitle(group);
            // The given rows are copied into the collection once, at construction.
            Rows = new ObservableCollection<ParameterCompareRowViewModel>(rows);
            // HasDifferences is computed only once, from the rows present at construction, so
            // later changes to Rows do not update it.
            HasDifferences = Rows.Any(row => row.IsDifferent);
            // Groups with at least one differing row start expanded and all others start
            // collapsed. An empty group also starts collapsed, because Any returns false.
            IsExpanded = HasDifferences;
        }

        public string Group { get; }

        public string DisplayName { get; }

        public ObservableCollection<ParameterCompareRowViewModel> Rows { get; }

        public bool HasDifferences { get; }

        public bool IsExpanded
        {
            get => _isExpanded;
            set => SetProperty(ref _isExpanded, value);
        }
    }

    internal sealed record ParameterCompareValue(
        string Key,
        string Group,
        ushort Address,
        string Name,
        string ValueText,
        string CompareText,
        string Note);

    internal sealed record ParameterCompareSourceData(
        string DisplayName,
        IParameterCatalog Catalog,
        IReadOnlyDictionary<string, ParameterCompareValue> Values);
}
