// Stand-in for WPF's PresentationFramework under Mono, which has no WPF. It holds only the two
// control types that WelroFen's WPF targets name as fields, so that XmlSerializer can load every
// target type of a Configuration. It gives WPF no behaviour: the WPF targets do not run here.
namespace System.Windows.Controls
{
    public class RichTextBox
    {
    }

    public class TextBox
    {
    }
}
