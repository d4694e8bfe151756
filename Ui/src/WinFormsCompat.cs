namespace System.Windows.Forms;

/// <summary>
/// net48 / Mono 的 WinForms 没有这些 .NET Core 成员：此处补齐签名，不带行为
/// （Mono 的 TextBox 没有提示文字，DPI 模式由系统决定）。
/// </summary>
public enum HighDpiMode
{
    DpiUnaware,
    SystemAware,
    PerMonitor,
    PerMonitorV2,
    DpiUnawareGdiScaled,
}

internal static class WinFormsCompat
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(TextBox textBox)
    {
        public string PlaceholderText
        {
            get => string.Empty;
            set { }
        }
    }
}
