// Stand-in for UI Automation's UIAutomationTypes.dll on the stand-in desktop of stubs/: the
// ControlType fields that the helper compares, and Pane for any other window.
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows.Automation {
    public sealed class ControlType {
        public static readonly ControlType Button = new ControlType(), CheckBox = new ControlType(),
            ComboBox = new ControlType(), DataItem = new ControlType(), Edit = new ControlType(),
            Hyperlink = new ControlType(), ListItem = new ControlType(), MenuItem = new ControlType(),
            Pane = new ControlType(), RadioButton = new ControlType(), ScrollBar = new ControlType(),
            Slider = new ControlType(), Spinner = new ControlType(), SplitButton = new ControlType(),
            TabItem = new ControlType(), TreeItem = new ControlType();
    }
}
