// Stand-in for the WPF calls of the linked services: EntitlementManager's RaiseStateChanged and the
// trial and upsell notices read the running application's dispatcher. No WPF application runs in the
// tests, so there is none: the event is raised directly and no notice is shown, as in the app when no
// dispatcher exists.
namespace System.Windows
{
    internal sealed class Application
    {
        public static Application? Current => null;
        public Threading.Dispatcher Dispatcher => throw new InvalidOperationException("No application runs in the tests.");
    }
}

namespace System.Windows.Threading
{
    internal sealed class Dispatcher
    {
        public bool CheckAccess() => true;
        public void BeginInvoke(Action action) => action();
    }
}

namespace DORDEDOR.Views
{
    internal static class NoticeDialog
    {
        public static void Show(string title, string body, string primaryText, string secondaryText,
            Action<bool>? onResult = null, bool branded = false) { }
    }
}
