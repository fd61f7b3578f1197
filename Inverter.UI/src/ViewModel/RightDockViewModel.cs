/*
 * Keeps a static reference to the most recently constructed instance.
 */
using Inverter.UI.Base;

namespace Inverter.UI.ViewModel
{
    public class RightDockViewModel : BaseViewModel
    {
        public static RightDockViewModel Instance { get; private set; }
        /// <summary>
        /// Instance is null until the first construction, and each later construction replaces it.
        /// </summary>
        public RightDockViewModel() { Instance = this; }
    }
}
