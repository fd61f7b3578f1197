using Inverter.UI.ViewModel;

namespace Inverter.UI.Navigation;

/// <summary>
/// Navigation request for a docked document (page key plus optional arguments).
/// </summary>
public sealed record DocumentNavigationRequest(
    string PageKey,
    string? DeviceName = null,
    string? SessionId = null,
    string? PageArgument = null,
    DockDocumentRegion? PreferredRegion = null)
{
    /// <summary>
    /// Composes the document id from the page key and the session id, or the device name when no session id is set.
    /// </summary>
    public string ComposeDocumentId()
    {
        // A whitespace-only session id counts as missing, so the id falls back to the device name;
        // for example SessionId "  " with DeviceName "D1" uses "D1". Both may be null.
        var identity = string.IsNullOrWhiteSpace(SessionId) ? DeviceName : SessionId;
        return DockDocumentViewModel.ComposeId(PageKey, identity);
    }

    /// <summary>
    /// Returns the preferred region, or the fallback when none is set.
    /// </summary>
    public DockDocumentRegion ResolveRegion(DockDocumentRegion fallback = DockDocumentRegion.Center)
    {
        // A null preferred region means no preference; the default fallback is the center region.
        return PreferredRegion ?? fallback;
    }
}
