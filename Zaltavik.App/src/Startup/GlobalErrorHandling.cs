/*
 * Routes unhandled exceptions from the UI dispatcher, background threads and unobserved tasks into
 * the logger, and Attach hooks all three sources on the given application. UI-thread exceptions
 * are also marked handled and shown as a localized warning box. A flag keeps a second box from
 * opening while one is up.
 */
using System.Windows;
using System.Windows.Threading;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Logging;

namespace Zaltavik.App.Startup;

/// <summary>
/// Nothing may crash the tray silently. Converts unexpected exceptions into safe
/// logging plus a friendly message, keeping the app resident.
/// </summary>
public sealed class GlobalErrorHandling
{
    private readonly IAppLogger _logger;
    private bool _dialogOpen;

    public GlobalErrorHandling(IAppLogger logger) => _logger = logger;

    public void Attach(Application application)
    {
        application.DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            _logger.Error("Unhandled exception on a background thread.", e.ExceptionObject as Exception);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            _logger.Error("Unobserved task exception.", e.Exception);
            e.SetObserved();
        };
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        _logger.Error("Unhandled exception on the UI thread.", e.Exception);
        // Marking the exception handled keeps the dispatcher running instead of letting it end the
        // process.
        e.Handled = true;

        // MessageBox.Show pumps messages, so another UI exception can arrive while the box is
        // open; that one is still logged, but it gets no second box.
        if (_dialogOpen)
            return;
        _dialogOpen = true;
        try
        {
            MessageBox.Show(
                Loc.T("error.unexpected"),
                "Zaltavik",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            _dialogOpen = false;
        }
    }
}
