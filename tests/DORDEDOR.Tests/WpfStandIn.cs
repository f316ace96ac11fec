// Stand-in for the one WPF call that EntitlementManager makes (RaiseStateChanged reads the running
// application's dispatcher). No WPF application runs in the tests, so there is none, and the event
// is raised directly, as it is in the app when no dispatcher exists.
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
