/*
 * Shows a dialog window until a given task finishes, while keeping it on screen for at least a
 * minimum time. A local async void helper waits for the task and logs any failure. It then allows
 * closing, waits out a delay that started before showing, and closes the window. Modeless windows
 * return true at once; modal ones block in ShowDialog until that close.
 */
using Logging;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace Visualization.App.View.Dialog;

public static class WindowExtensions
{
    public static bool? ShowDialogUntilTaskCompletion(
        this DialogWindow window,
        Task task,
        int minDurationMs = 500,
        bool isModeless = false)
    {
        if (window == null)
        {
            throw new ArgumentNullException(nameof(window));
        }

        if (task == null)
        {
            throw new ArgumentNullException(nameof(task));
        }

        if (minDurationMs < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(minDurationMs));
        }

        // Started before showing, so the minimum counts from now. For example, with 750 ms and a
        // task done after 200 ms, the window stays up about 750 ms.
        var closeDelay = Task.Delay(minDurationMs);

        // Close dialog after task and close delay completed
        async void CloseAfterTask()
        {
            try
            {
                // Yield hands control back to the caller first, so the window is shown before any
                // closing step runs.
                await Task.Yield(); // additional safety in case of error placement

                await task.ConfigureAwait(true);
            }
            catch(Exception e)
            {
                Logger.Default().Error($"[ShowDialogUntilTaskCompletion]", e);
            }
            finally
            {
                try
                {
                    // Closing is permitted only at this point, after the task has ended, even if
                    // it faulted.
                    window.SetDoAllowClose();
                    await closeDelay.ConfigureAwait(true);
                    window.Close();
                }
                catch (Exception e)
                {
                    Logger.Default().Error($"[ShowDialogUntilTaskCompletion]", e);
                }
            }
        }

        CloseAfterTask();

        if (isModeless)
        {
            window.Show();
            return true;
        }

        return window.ShowDialog();
    }
}
