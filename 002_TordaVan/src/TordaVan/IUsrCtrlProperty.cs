using System.Collections.Generic;

namespace TordaVan
{
    /// <summary>
    /// 子視窗內容控制項的共同介面：列出所用的驅動屬性，並由屬性變更事件重新整理。
    /// </summary>
    public interface IUsrCtrlProperty
    {
        /// <summary>
        /// The driver properties the control shows; a change event for one of them refreshes it.
        /// </summary>
        List<string> propertyNames { get; set; }

        void RefreshAllControls();

        void UpdateUI();
    }
}
