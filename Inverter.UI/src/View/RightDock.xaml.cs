/*
 * Keeps a static handle to the most recently constructed RightDock.
 */
using Inverter.UI.Base;
using System.Windows.Controls;

namespace Inverter.UI.View;

public partial class RightDock : BaseUserControl
{
    /// <summary>
    /// The initializer builds one instance, and each later constructor call replaces it.
    /// </summary>
    public static RightDock Instance { get; private set; } = new();

    public RightDock()
    {
        InitializeComponent();
        Instance = this;
    }
}
