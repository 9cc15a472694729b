namespace VisualSlicer.Batch;

/// <summary>
/// The start-up configuration that the Windows Forms SDK generates on newer .NET; on .NET Framework
/// 4.8 it is written here.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
