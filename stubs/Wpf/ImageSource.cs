// Stand-in for WPF's System.Windows.Media.ImageSource, compiled into the Linux test build only.
namespace System.Windows.Media;

public abstract class ImageSource
{
}
