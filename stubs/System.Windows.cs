// Stand-in for the phone platform's System.Windows (Silverlight) types that DetailedLogger uses:
// Deployment.Current.Dispatcher, Application.Current.UnhandledException and
// ApplicationUnhandledExceptionEventArgs, plus the namespaces it names in using directives only.
// There is no UI thread here, so the dispatcher runs an action at once on the calling thread,
// and the application raises UnhandledException when this process meets an unhandled exception.
namespace System.Windows.Documents { }
namespace System.Windows.Ink { }
namespace System.Windows.Media { }
namespace System.Windows.Media.Animation { }

namespace System.Windows
{
    internal class Deployment
    {
        public static Deployment Current { get; } = new Deployment();

        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }

    internal class Dispatcher
    {
        public void BeginInvoke(Action action)
        {
            action();
        }
    }

    internal class Application
    {
        public static Application Current { get; } = new Application();

        private Application()
        {
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                var handlers = UnhandledException;
                if (handlers != null)
                    handlers(this, new ApplicationUnhandledExceptionEventArgs(e.ExceptionObject as Exception));
            };
        }

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;
    }

    internal class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception exceptionObject)
        {
            ExceptionObject = exceptionObject;
        }

        public Exception ExceptionObject { get; private set; }
    }
}
