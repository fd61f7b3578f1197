using CommunityToolkit.Mvvm.ComponentModel;

namespace Inverter.UI.ViewModel
{
    /// <summary>
    /// 标题栏横幅状态 ViewModel。
    /// </summary>
    public partial class TitleStatusBannerViewModel : ObservableObject
    {
        /// <summary>
        /// 顶部滚动横幅，对应文本框 mqtt_msg_banner。
        /// </summary>
        [ObservableProperty]
        private string _mqttMessageBannerText = string.Empty;

        /// <summary>
        /// 正文横幅，对应文本框 product_msg_banner。
        /// </summary>
        [ObservableProperty]
        private string _productMessageBannerText = string.Empty;
    }
}
