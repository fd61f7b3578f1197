/*
 * Two dock regions, Center and Right; Center is default.
 */
namespace Inverter.UI.ViewModel;

public enum DockDocumentRegion
{
    Center,
    Right
}
