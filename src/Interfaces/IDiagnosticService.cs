/*
 * Supplies the entries listed by the NewPay diagnostics dialog.
 */
using Plugin.Sdk.Wpf.Dialogs.Diagnostics.Models;
using System.Collections.Generic;

namespace Plugin.App.Interfaces
{
    public interface IDiagnosticService
    {
        IEnumerable<DiagnosticItem> GetDiagnosticItems();
    }
}
