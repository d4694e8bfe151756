internal static partial class ApplicationConfiguration
{
    //初始化窗体
    public static void Initialize()
    {
        // Applies process-wide WinForms defaults; SetCompatibleTextRenderingDefault must run
        // before any window is created, so Initialize belongs before the first form.
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
    }
}
