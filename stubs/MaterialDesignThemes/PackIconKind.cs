// Stand-in for the MaterialDesignThemes library, which no package registry here serves: only the
// icon kind that Inverter.UI's menu view models (ItemMenu, SubItem) name.
namespace MaterialDesignThemes.Wpf;

/// <summary>
/// Kind of a menu icon. The code names this type but none of its members, so it holds none.
/// </summary>
public enum PackIconKind
{
}
