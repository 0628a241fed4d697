/*
 * Handles shutting down the main window. OnClosing asks the user to confirm and stops any running
 * conversion, online download or disc import. It then cancels this close, runs its cleanup
 * asynchronously, and calls Close again, and the completion flag lets that second call through. A
 * queue paused after the current file waits on a completion source until resume or cancellation
 * completes it. A module initializer registers a Loaded handler, on Windows only, that publishes
 * command accelerators for every MainWindow.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace FreeVideoConverter;

public partial class MainWindow
{
    private async Task WaitIfPausedAfterCurrentAsync(CancellationToken cancellationToken)
    {
        if (!_pauseAfterCurrent)
        {
            return;
        }

        OverallStatusText.Text = T("Queue paused after the current file");
        DetailStatusText.Text = T("Choose Resume queue to continue with the next job.");
        // RunContinuationsAsynchronously stops whoever completes the signal from running the rest
        // of the queue loop inline on their own stack.
        _resumeQueueSignal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Cancelling completes the wait as cancelled, so the await throws
        // OperationCanceledException rather than waiting forever.
        using (cancellationToken.Register(() => _resumeQueueSignal.TrySetCanceled(cancellationToken)))
        {
            await _resumeQueueSignal.Task;
            _resumeQueueSignal = null;
        }
    }

    protected override async void OnClosing(CancelEventArgs e)
    {
        // This is the second pass, reached after cleanup has finished, so the close goes ahead.
        if (_closeHandshakeComplete)
        {
            return;
        }

        // A repeated close request during the awaited cleanup is refused, because the Close queued
        // at the end of cleanup will close the window.
        if (_closeHandshakeRunning)
        {
            e.Cancel = true;
            return;
        }

        var discImportRunning = _discImportCancellation != null;
        var workRunning = _isConverting || _onlineDownloadCancellation != null || discImportRunning;
        if (workRunning)
        {
            if (MessageBox.Show(this, T("A conversion, online download, or disc import is still running. Stop it and close the application?"), T("Work in progress"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }
        }

        // The save-or-discard prompt applies only while ShowInTaskbar is true, and declining it
        // keeps the window and any running work alive.
        if (ShowInTaskbar && !ConfirmDiscardOrSaveCurrentProject())
        {
            e.Cancel = true;
            return;
        }

        // Work is stopped only once the close is certain, so cancelling the project prompt leaves
        // it running.
        if (workRunning)
        {
            _conversionCancellation?.Cancel();
            _conversionService.CancelActive();
            _onlineDownloadCancellation?.Cancel();
            _onlineMediaService.CancelActive();
            _discImportCancellation?.Cancel();
        }

        // This close is always cancelled because awaited cleanup cannot finish inside the event
        // handler, and the window is closed again once cleanup is done.
        e.Cancel = true;
        _closeHandshakeRunning = true;
        _isClosing = true;
        SaveSettings();
        _recoveryAutosave.Dispose();
        _lifetime.Cancel();
        try
        {
            // Failures while waiting or disposing are swallowed, so shutdown always reaches the
            // finally block.
            try
            {
                var discImport = _discImportCompletion?.Task;
                if (discImport != null)
                {
                    // Waits at most three seconds for the disc import to end, then continues
                    // whether or not it has finished.
                    await Task.WhenAny(discImport, Task.Delay(TimeSpan.FromSeconds(3)));
                }

                await _discTitleAdapter.DisposeAsync();
            }
            catch
            {
            }
        }
        finally
        {
            DeleteEarlierSamples();
            _lifetime.Dispose();
            _closeHandshakeComplete = true;
            _closeHandshakeRunning = false;
            // Queuing Close runs it after this handler returns, so the re-entered OnClosing sees
            // the completed flag and lets the close happen.
            Dispatcher.BeginInvoke(Close);
        }
    }
}

internal static class MainWindowAcceleratorBootstrap
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Initialize()
    {
        // WPF loads only on Windows. Elsewhere (the test host on Linux) the module must still
        // load, and a method that names WPF types fails as soon as it is compiled, so the
        // registration sits in its own method.
        if (OperatingSystem.IsWindows()) Register();
    }

    private static void Register()
    {
        EventManager.RegisterClassHandler(
            typeof(MainWindow),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                if (sender is MainWindow window)
                {
                    // Publishing runs at Loaded priority, after the current Loaded handling has
                    // finished.
                    window.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, window.PublishCommandAccelerators);
                }
            }));
    }
}
