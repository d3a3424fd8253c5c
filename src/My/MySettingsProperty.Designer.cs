namespace MeldaVia.My
{
    [global::Microsoft.VisualBasic.CompilerServices.StandardModule()]
    [global::Microsoft.VisualBasic.HideModuleName()]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal sealed class MySettingsProperty
    {
        [global::System.ComponentModel.Design.HelpKeywordAttribute("My.Settings")]
        internal static global::MeldaVia.My.MySettings Settings
        {
            get
            {
                return global::MeldaVia.My.MySettings.Default;
            }
        }
    }
}
