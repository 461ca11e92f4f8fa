// Compile stand-in for CSharpControls.Wpf (not served here): the on/off switch, a toggle button
// (IsChecked, Click) in the default toggle button look.
using System.Windows.Controls.Primitives;

namespace CSharpControls.Wpf
{
    public class ToggleSwitch : ToggleButton
    {
    }
}
