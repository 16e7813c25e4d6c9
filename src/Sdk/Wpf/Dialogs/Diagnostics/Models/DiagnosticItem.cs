namespace Plugin.Sdk.Wpf.Dialogs.Diagnostics.Models
{
    /// <summary>
    /// One row of the diagnostics dialog: what was checked, what was found and whether it is fine.
    /// </summary>
    public class DiagnosticItem
    {
        public string Name { get; set; }
        public string Result { get; set; }
        public bool IsOk { get; set; }
    }
}
