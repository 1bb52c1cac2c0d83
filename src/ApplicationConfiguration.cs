internal static class ApplicationConfiguration
{
     public static void Initialize()
     {
         Application.EnableVisualStyles();
         // Must run before any control is created, or the setting throws.
         Application.SetCompatibleTextRenderingDefault(false);
#if NET
         Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
     }
}
