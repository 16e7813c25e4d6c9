using System;
using System.Collections.Generic;
using Plugin.Sdk.Wpf.Dialogs.Diagnostics.Models;

namespace Plugin.Sdk.Wpf.Interfaces
{
    public interface IDialogService
    {
        /// <summary>
        /// Shows the items that getItems returns when the dialog opens; blocks until it closes.
        /// </summary>
        void ShowDiagnostics(string title, string message, string closeText, Func<IEnumerable<DiagnosticItem>> getItems);
    }
}
