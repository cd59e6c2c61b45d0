/*
 * Catches exceptions left unhandled on the UI thread, logs them and shows their message in the
 * main window.
 */
using System.Windows;
using System.Windows.Threading;
using NLog;

namespace SelraBex
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private void App_OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Logger.Error(e.Exception, "Beklenmeyen bir hata oluştu");
            // The message is shown only when the main window is this app's MainWindow type;
            // otherwise the exception is just logged.
            if (MainWindow is SelraBex.MainWindow window)
                window.ShowUnhandledException(e.Exception.Message);
            // Marking the exception handled keeps the app running.
            e.Handled = true;
        }
    }
}
