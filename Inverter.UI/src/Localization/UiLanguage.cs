/*
 * Two UI languages; Chinese is 0 and English 1.
 */
namespace Inverter.UI.Localization;

public enum UiLanguage
{
    Chinese,
    English
}
