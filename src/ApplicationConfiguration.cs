namespace DorvoTix;

/// <summary>
/// The start-up settings that newer Windows Forms generates; on net48 they are set here.
/// </summary>
internal static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
