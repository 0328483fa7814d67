// Stand-in for UI Automation's UIAutomationClient.dll on the stand-in desktop of stubs/. It answers
// from the stand-in user32: the element at a point is the window there, a child of SysListView32 is
// a ListItem, a BUTTON is a Button and any other window is a Pane; a top-level window has no parent.
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows.Automation {
#pragma warning disable 660, 661
    public sealed class AutomationElement {
        [StructLayout(LayoutKind.Sequential)]
        private struct Point { public int X, Y; }
        [DllImport("user32.dll")]
        private static extern IntPtr WindowFromPoint(Point point);
        [DllImport("user32.dll")]
        internal static extern IntPtr GetAncestor(IntPtr window, uint flags);
        [DllImport("user32.dll", CharSet=CharSet.Unicode)]
        private static extern int GetClassName(IntPtr window, StringBuilder name, int size);

        internal readonly IntPtr Window;

        internal AutomationElement(IntPtr window) {
            Window = window;
        }
        private static string Class(IntPtr window) {
            var name = new StringBuilder(256);
            GetClassName(window, name, name.Capacity);
            return name.ToString();
        }
        public static AutomationElement FromPoint(System.Windows.Point point) {
            IntPtr window = WindowFromPoint(new Point { X = (int) point.X, Y = (int) point.Y });
            return window == IntPtr.Zero ? null : new AutomationElement(window);
        }
        // Two elements are equal when they stand for the same window.
        public static bool operator ==(AutomationElement left, AutomationElement right) {
            if (ReferenceEquals(left, null) || ReferenceEquals(right, null)) return ReferenceEquals(left, right);
            return left.Window == right.Window;
        }
        public static bool operator !=(AutomationElement left, AutomationElement right) {
            return !(left == right);
        }
        public AutomationElementInformation Current {
            get { return new AutomationElementInformation(Window); }
        }

        public struct AutomationElementInformation {
            private readonly IntPtr window;

            internal AutomationElementInformation(IntPtr window) {
                this.window = window;
            }
            public string ClassName {
                get { return Class(window); }
            }
            public ControlType ControlType {
                get {
                    if (Class(GetAncestor(window, 1)) == "SysListView32") return ControlType.ListItem;
                    return Class(window) == "BUTTON" ? ControlType.Button : ControlType.Pane;
                }
            }
        }
    }

    public sealed class TreeWalker {
        public static readonly TreeWalker ControlViewWalker = new TreeWalker();

        public AutomationElement GetParent(AutomationElement element) {
            // GA_ROOT (2) is the window itself for a top-level window, whose parent is the desktop.
            if (AutomationElement.GetAncestor(element.Window, 2) == element.Window) return null;
            return new AutomationElement(AutomationElement.GetAncestor(element.Window, 1));
        }
    }
}
