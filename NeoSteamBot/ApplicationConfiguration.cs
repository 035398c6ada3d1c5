namespace NeoSteamBot;

// ApplicationConfiguration.Initialize() is generated only for .NET 6 and later.
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
