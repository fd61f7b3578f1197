/*
 * WPF UserControl base holding page metadata and empty virtual hooks for events, data and UI
 * reset; both data checks return true unless overridden, so derived controls override only what
 * they need.
 */
using System.Windows.Controls;

namespace Inverter.UI.Base;

public class BaseUserControl : UserControl
{
    public bool CanFloat { get; set; }
    public PageStartLocation PageStart { get; set; }

    public string Group { get; set; } = string.Empty;
    public string SubTitle { get; set; } = string.Empty;
    public string ConflictItem { get; set; } = string.Empty;
    /// <summary>
    /// Closable by default; every string property starts empty rather than null.
    /// </summary>
    public bool CanClose { get; set; } = true;
    public virtual void InitEvents()
    {
    }

    public virtual void DisposeEvents()
    {
    }

    public virtual void initDatas()
    {
    }

    public virtual void DisposeDatas()
    {
    }

    public virtual bool CheckData()
    {
        return true;
    }

    public virtual bool ClosingCheckData()
    {
        return true;
    }

    public virtual void ResetUI()
    {
    }
}
