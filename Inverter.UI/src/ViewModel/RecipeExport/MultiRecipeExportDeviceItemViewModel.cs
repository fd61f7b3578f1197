/*
 * Provides row models for a multi-recipe export selection: one row per device session and one per
 * function group, each with a checkable flag. A device row copies its name, model, endpoint and
 * station text from the session once at construction. OnlineText reads the session's live state on
 * every get. When the active profile is offline, the endpoint and station text come from the
 * session's configured profile instead.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Inverter.Core.Connections;
using Inverter.Core.Sessions;
using Inverter.UI.Base;
using Inverter.UI.Localization;

namespace Inverter.UI.ViewModel.RecipeExport
{
    public sealed partial class MultiRecipeExportDeviceItemViewModel : BaseViewModel
    {
        /// <summary>
        /// The toolkit generates a public IsChecked property with change notification from this
        /// field.
        /// </summary>
        [ObservableProperty]
        private bool _isChecked;

        public MultiRecipeExportDeviceItemViewModel(IDeviceSession session, bool isChecked)
        {
            Session = session;
            SessionId = session.SessionId;
            DeviceName = session.DisplayName;
            // A blank model name shows the translated "未识别" text.
            DriveModel = string.IsNullOrWhiteSpace(session.DeviceIdentity.ModelName)
                ? UiLanguageService.Instance.Translate("未识别")
                : session.DeviceIdentity.ModelName;
            Endpoint = ResolveEndpointText(session);
            StationOrIp = ResolveStationOrIp(session);
            // The field is set directly, so construction raises no change notification.
            _isChecked = isChecked;
        }

        public IDeviceSession Session { get; }
        public string SessionId { get; }
        public string DeviceName { get; }
        public string DriveModel { get; }
        public string Endpoint { get; }
        public string StationOrIp { get; }
        /// <summary>
        /// The whole joined string, including the endpoint value, is passed to the translator as
        /// the lookup text.
        /// </summary>
        public string EndpointDisplayText => UiLanguageService.Instance.Translate("通讯端点：" + Endpoint);
        public string StationOrIpDisplayText => UiLanguageService.Instance.Translate("从站号/IP：" + StationOrIp);
        public string OnlineText => UiLanguageService.Instance.Translate(Session.IsOnline ? "在线" : "离线");

        private static string ResolveStationOrIp(IDeviceSession session)
        {
            // Falls back to ConfiguredProfile when the active profile kind is Offline.
            var connectionProfile = session.Profile.Kind == ConnectionKind.Offline
                ? session.ConfiguredProfile
                : session.Profile;

            if (!string.IsNullOrWhiteSpace(connectionProfile.Endpoint))
            {
                // An endpoint containing a dot, or any EtherCat endpoint, is shown as is.
                // Otherwise the station number is used, so endpoint "COM3" with station 5 gives
                // "5".
                if (connectionProfile.Endpoint.Contains('.') || connectionProfile.Kind == ConnectionKind.EtherCat)
                {
                    return connectionProfile.Endpoint;
                }
            }

            return connectionProfile.StationAddress.ToString();
        }

        private static string ResolveEndpointText(IDeviceSession session)
        {
            var connectionProfile = session.Profile.Kind == ConnectionKind.Offline
                ? session.ConfiguredProfile
                : session.Profile;

            // A non-blank endpoint wins. Otherwise station 2 yields the translation of "站号 2".
            if (!string.IsNullOrWhiteSpace(connectionProfile.Endpoint))
            {
                return connectionProfile.Endpoint;
            }

            return UiLanguageService.Instance.Translate($"站号 {connectionProfile.StationAddress}");
        }
    }

    public sealed partial class MultiRecipeExportFunctionGroupItemViewModel : BaseViewModel
    {
        [ObservableProperty]
        private bool _isChecked;

        public MultiRecipeExportFunctionGroupItemViewModel(string group, string displayName, int parameterCount, bool isChecked)
        {
            Group = group;
            DisplayName = displayName;
            ParameterCount = parameterCount;
            // Sets the initial checked state without raising a notification.
            _isChecked = isChecked;
        }

        public string Group { get; }
        public string DisplayName { get; }
        public int ParameterCount { get; }
    }
}
