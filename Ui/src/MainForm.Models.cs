namespace Ui;

public partial class MainForm : Form
{
    private static readonly HttpClient _httpClient = new();

    /// <summary>
    /// Lowercase property names match the branding JSON keys, since System.Text.Json matches names
    /// case-sensitively by default.
    /// </summary>
    private sealed record BrandingDto(string? companyName, string? logoPngBase64, string? iconIcoBase64);

    // 发生时间 / 类型 / 来源 / 去重键 / 详情
    private sealed record EventRowView(DateTime 发生时间, string 类型, string 来源, string 去重键, string 详情);
    // 时间 / 级别 / 来源 / 消息
    private sealed record LogRowView(DateTime 时间, string 级别, string 来源, string 消息);
}
