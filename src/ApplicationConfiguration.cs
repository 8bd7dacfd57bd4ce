/*
 * Stands in for the ApplicationConfiguration class that newer .NET generates for Windows Forms
 * projects; net48 has no such generator. Initialize turns visual styles on and GDI+ compatible
 * text rendering off, as the generated class does by default.
 */
using System.Windows.Forms;

namespace CrossfrontDesktop;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
