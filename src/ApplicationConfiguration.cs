namespace Folines;

/// <summary>
/// The start-up settings that newer .NET targets generate; net48 needs them written out.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
