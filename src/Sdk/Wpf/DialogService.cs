/*
 * Runs the diagnostics window modally on its own STA thread through StaThread.Run. getItems runs
 * on that thread before the window appears, so slow checks delay its opening, and an exception
 * they throw reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.Sdk.Wpf.Dialogs.Diagnostics;
using Plugin.Sdk.Wpf.Dialogs.Diagnostics.Models;
using Plugin.Sdk.Wpf.Interfaces;

namespace Plugin.Sdk.Wpf
{
    public class DialogService : IDialogService
    {
        public void ShowDiagnostics(string title, string message, string closeText, Func<IEnumerable<DiagnosticItem>> getItems)
        {
            StaThread.Run(() =>
            {
                var window = new DiagnosticsWindow { DataContext = new { Title = title, Message = message, CloseText = closeText, Items = getItems().ToList() } };
                window.InitializeComponent();
                window.ShowDialog();
            });
        }
    }
}
