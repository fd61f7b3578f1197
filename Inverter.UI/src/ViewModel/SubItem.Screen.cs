/*
 * Menu entry view model with a name, a screen, a separator flag and a nesting level. Its
 * observable visibility starts visible only for top-level non-separator entries, and the click
 * command sets it to Visible.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Inverter.UI.Base;
using System.Windows;
using System.Windows.Controls;

namespace Inverter.UI.ViewModel
{
    public partial class SubItem : BaseViewModel
    {
        public string Name { get; set; }
        public UserControl Screen { get; }
        /// <summary>
        /// The toolkit generates an IsShow property from this field, which raises change
        /// notifications.
        /// </summary>
        [ObservableProperty]
        private Visibility _isShow;
        public bool IsLine { get; }
        public int MenuLevel { get; }
        public SubItem(string name, UserControl screen, bool isLine = false, int level = 0)
        {
            Name = name;
            Screen = screen;
            IsLine = isLine;
            MenuLevel = level;
            // Separators are always Collapsed, whatever the level; level 0 entries start Visible;
            // level 1 or above start Collapsed.
            IsShow = isLine ? Visibility.Collapsed : level > 0 ? Visibility.Collapsed : Visibility.Visible;
        }
        /// <summary>
        /// The toolkit exposes this method as a MenuClickCommand property for binding.
        /// </summary>
        [RelayCommand]
        private void MenuClick()
        {
            IsShow = Visibility.Visible;
        }
    }
}
