// Stand-in for the WMControl skin library, which is not available here: its tab control, tab item
// and button are the plain WPF controls, and WindowBehaviorHelper keeps a borderless window's
// maximised size inside the work area.
using System.Windows;
using System.Windows.Controls;

namespace WMControl
{
    public class WMTabControl : TabControl
    {
    }

    public class WMTabItem : TabItem
    {
    }

    public class WMButton : Button
    {
    }
}

namespace WMControlDemo.Cls
{
    public class WindowBehaviorHelper
    {
        private readonly Window window;

        public WindowBehaviorHelper(Window window)
        {
            this.window = window;
        }

        public void RepairBehavior()
        {
            window.MaxWidth = SystemParameters.WorkArea.Width;
            window.MaxHeight = SystemParameters.WorkArea.Height;
        }
    }
}
