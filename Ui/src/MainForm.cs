/*
 * Builds and drives the admin window of a backup monitoring tool. The constructor stores the
 * injected configuration, store, service installer and descriptor store, lays out the designer
 * controls, then adds extra inputs to the file-sync group and service tab in a fixed order. On
 * Load it renders the config, refreshes status and licensing, and handles branding in two stages.
 * Cached company name, logo and icon files from local app data are applied first, so they show
 * offline. A fire-and-forget request to the licensing service then applies its answer as
 * authoritative and rewrites the cache. Optional collaborators are settable properties assigned
 * after construction.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Core.Abstractions;
using Core.Configuration;
using Microsoft.Data.SqlClient;
using Licensing.Abstractions;
using Licensing.Models;

namespace Ui;

public partial class MainForm : Form
{
    private const string BaseTitle = "数据备份监控系统 - 管理端";
    /// <summary>
    /// Last non-blank company name that was applied. An empty non-authoritative value keeps it;
    /// only an authoritative empty value clears it to null.
    /// </summary>
    private string? _brandingCompany;

    private const int MaxRows = 200;
    private IConfigManager _configManager;
    private readonly ILocalStore _localStore;
    private readonly IServiceInstaller _serviceInstaller;
    private readonly AuthDescriptorStore _descriptorStore;
    private AppConfig _config;
    private RaidMonitorConfig _raidConfig;
    private Process? _serviceProcess;
    private string? _deferredUpdateVersion;
    private string? _latestKnownVersion;
    private bool _mandatoryUpdateInProgress;
    private LicenseStatusKind _licenseStatus;

    private System.ComponentModel.IContainer? components;

    private readonly GroupBox _raidGroup = new();
    private readonly Label _raidSummaryLabel = new();
    private readonly Button _raidConfigButton = new();
    private readonly TextBox _reconcileWindowStartText = new();
    private readonly TextBox _reconcileWindowEndText = new();
    private readonly TextBox _excludeGlobsText = new();
    private readonly NumericUpDown _stabilitySecondsNumeric = new();
    private readonly Label _serviceStatusLabel = new();
    private readonly Label _serviceStatusHintLabel = new();
    private readonly Label _servicePassphraseWarningLabel = new();
    private readonly TextBox _serviceAccountText = new();
    private readonly TextBox _servicePasswordText = new();
    private readonly Button _refreshServiceStatusButton = new();
    private readonly Button _openServicesButton = new();
    private readonly Button _checkUpdateButton = new();
    private readonly Button _helpButton = new();
    private readonly Button _aboutButton = new();
    private readonly Button _licensingSettingsButton = new();
    private readonly Button _registerButton = new();
    private readonly Panel _licenseBannerPanel = new();
    private readonly Label _licenseBannerLabel = new();

    public MainForm(
        IConfigManager configManager,
        AppConfig config,
        ILocalStore localStore,
        IServiceInstaller serviceInstaller,
        AuthDescriptorStore descriptorStore)
    {
        // Every dependency is checked before any field is set or control is built, so a null
        // argument fails before the form is half-initialised.
        ArgumentNullException.ThrowIfNull(configManager);
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(localStore);
        ArgumentNullException.ThrowIfNull(serviceInstaller);
        ArgumentNullException.ThrowIfNull(descriptorStore);

        _configManager = configManager;
        _localStore = localStore;
        _serviceInstaller = serviceInstaller;
        _descriptorStore = descriptorStore;
        _config = config;

        InitializeComponent();
        // net48 (and Mono) anchor controls against the parent's size when they are added, so the
        // docked panels get their real size before the Build* steps add anchored controls.
        PerformLayout();
        // Each Build step places controls at fixed pixel positions inside designer-created
        // containers, so these calls must follow InitializeComponent and PerformLayout.
        BuildReconcileWindowInputs();
        BuildExcludeGlobsInput();
        BuildServiceStatusPanel();
        BuildServiceAccountInputs();
        RelocateRunControlsToConfigTab();
        BuildRaidConfigGroup();
        BuildBrandTopButtons();
        BuildLicenseBanner();

        // A header-row click has RowIndex -1. The guard makes only double-clicks on data rows open
        // the editor.
        _mirrorGrid.CellDoubleClick += (_, ev) => { if (ev.RowIndex >= 0) EditSelectedMirror(); };
        _jobsGrid.CellDoubleClick += (_, ev) => { if (ev.RowIndex >= 0) EditSelectedJob(); };

        FormClosing += (_, _) => StopServiceProcessSilently();
        // This work is deferred to Load so the window handle exists. That is needed for
        // BeginInvoke in ApplyBranding and for setting Icon and the title.
        Load += (_, _) =>
        {
            RenderConfig(_config);
            RefreshStatus();
            RefreshServiceStatus();
            InitializeLicensing();
            LoadWindowIcon();
            LoadBrandLogo();
            // The cached branding is applied before the network refresh starts. The service result
            // arrives later and overwrites it.
            LoadCachedBranding();
            // The task is discarded on purpose. RefreshBrandingAsync catches its own failures, so
            // nothing is lost by not awaiting it.
            _ = RefreshBrandingAsync();
            _ = RunUpdateCheckAsync(isManualCheck: false);
        };
    }

    private void BuildReconcileWindowInputs()
    {
        var label = new Label
        {
            AutoSize = true,
            Location = new System.Drawing.Point(340, 140),
            Text = "对账时段(可选)"
        };
        _reconcileWindowStartText.Location = new System.Drawing.Point(470, 137);
        _reconcileWindowStartText.Size = new System.Drawing.Size(55, 23);
        _reconcileWindowStartText.PlaceholderText = "HH:mm";
        var tilde = new Label { AutoSize = true, Location = new System.Drawing.Point(529, 140), Text = "~" };
        _reconcileWindowEndText.Location = new System.Drawing.Point(548, 137);
        _reconcileWindowEndText.Size = new System.Drawing.Size(55, 23);
        _reconcileWindowEndText.PlaceholderText = "HH:mm";
        var hint = new Label
        {
            AutoSize = true,
            ForeColor = System.Drawing.Color.DimGray,
            Location = new System.Drawing.Point(610, 140),
            Text = "留空=不限时段；支持跨午夜(如22:00~06:00)"
        };

        _fileSyncGroup.Controls.Add(label);
        _fileSyncGroup.Controls.Add(_reconcileWindowStartText);
        _fileSyncGroup.Controls.Add(tilde);
        _fileSyncGroup.Controls.Add(_reconcileWindowEndText);
        _fileSyncGroup.Controls.Add(hint);
    }

    private void BuildExcludeGlobsInput()
    {
        // Vertical space added for the stability row and the exclude row. The new controls sit
        // between y=199 and about y=282 inside the group, so the group must grow by this amount.
        const int rowHeight = 92;
        var insertTop = _fileSyncGroup.Top;
        foreach (Control control in _configScrollPanel.Controls)
        {
            // Siblings strictly below the file-sync group's top are pushed down by rowHeight so
            // the taller group does not overlap them. Controls at the same top are left in place.
            if (control != _fileSyncGroup && control.Top > insertTop)
            {
                control.Top += rowHeight;
            }
        }

        // The group grows by the same amount its siblings moved, keeping the spacing below it
        // unchanged.
        _fileSyncGroup.Height += rowHeight;

        var stabilityLabel = new Label
        {
            AutoSize = true,
            Location = new System.Drawing.Point(15, 202),
            Text = "稳定期(秒)"
        };
        _stabilitySecondsNumeric.Location = new System.Drawing.Point(160, 199);
        _stabilitySecondsNumeric.Size = new System.Drawing.Size(80, 23);
        _stabilitySecondsNumeric.Minimum = 0;
        // The upper bound is 3600 seconds, one hour. 0 is allowed and, per the hint text, turns
        // the quiet period off.
        _stabilitySecondsNumeric.Maximum = 3600;
        var stabilityHint = new Label
        {
            AutoSize = true,
            ForeColor = System.Drawing.Color.DimGray,
            MaximumSize = new System.Drawing.Size(580, 0),
            Location = new System.Drawing.Point(250, 202),
            Text = "文件修改后须安静满该秒数才同步；期间被删的临时文件不同步。0=关闭(即时同步)"
        };

        var label = new Label
        {
            AutoSize = true,
            Location = new System.Drawing.Point(15, 236),
            Text = "排除项(可选)"
        };
        _excludeGlobsText.Location = new System.Drawing.Point(160, 234);
        _excludeGlobsText.Size = new System.Drawing.Size(560, 46);
        _excludeGlobsText.Multiline = true;
        _excludeGlobsText.ScrollBars = ScrollBars.Vertical;
        _excludeGlobsText.PlaceholderText = "如 *.tmp;*.bak;~$*;Thumbs.db;temp/ （分号/逗号/换行分隔）";
        var hint = new Label
        {
            AutoSize = true,
            ForeColor = System.Drawing.Color.DimGray,
            MaximumSize = new System.Drawing.Size(640, 0),
            Location = new System.Drawing.Point(160, 282),
            Text = "通配符 * ? **；无斜杠按文件名匹配(任意层级)，含斜杠按相对路径匹配，结尾 / 排除整个目录"
        };

        _fileSyncGroup.Controls.Add(stabilityLabel);
        _fileSyncGroup.Controls.Add(_stabilitySecondsNumeric);
        _fileSyncGroup.Controls.Add(stabilityHint);
        _fileSyncGroup.Controls.Add(label);
        _fileSyncGroup.Controls.Add(_excludeGlobsText);
        _fileSyncGroup.Controls.Add(hint);
    }

    /// <summary>
    /// Turns free-form exclude text into a single ';'-joined list. For example, " *.tmp;\r\n*.bak
    /// ,, temp/ " gives "*.tmp;*.bak;temp/".
    /// </summary>
    private static string NormalizeExcludeGlobs(string? text)
    {
        // Null, empty or whitespace-only input returns an empty string rather than null.
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Newlines, commas and semicolons all act as separators. RemoveEmptyEntries drops the
        // blanks that ",," or "\r\n" would create.
        var parts = text.Split(new[] { '\n', '\r', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
        // Trimming happens after the split, so an entry of only spaces becomes empty and the Where
        // filter removes it.
        return string.Join(";", parts.Select(p => p.Trim()).Where(p => p.Length > 0));
    }

    private void BuildServiceStatusPanel()
    {
        var heading = new Label
        {
            AutoSize = true,
            Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold),
            Location = new System.Drawing.Point(15, 150),
            Text = "服务状态"
        };
        _serviceStatusLabel.AutoSize = true;
        _serviceStatusLabel.Location = new System.Drawing.Point(15, 175);
        _serviceStatusLabel.Text = "服务名称：—    安装状态：—    运行状态：—";
        _serviceStatusHintLabel.AutoSize = true;
        _serviceStatusHintLabel.ForeColor = System.Drawing.Color.DimGray;
        _serviceStatusHintLabel.Location = new System.Drawing.Point(15, 198);
        _serviceStatusHintLabel.Text = string.Empty;

        _refreshServiceStatusButton.Location = new System.Drawing.Point(18, 222);
        _refreshServiceStatusButton.Size = new System.Drawing.Size(160, 32);
        _refreshServiceStatusButton.Text = "刷新状态";
        _refreshServiceStatusButton.UseVisualStyleBackColor = true;
        _refreshServiceStatusButton.Click += (_, _) => RefreshServiceStatus();

        _openServicesButton.Location = new System.Drawing.Point(184, 222);
        _openServicesButton.Size = new System.Drawing.Size(160, 32);
        _openServicesButton.Text = "打开系统服务列表";
        _openServicesButton.UseVisualStyleBackColor = true;
        _openServicesButton.Click += (_, _) => OpenServicesManager();

        _serviceTab.Controls.Add(heading);
        _serviceTab.Controls.Add(_serviceStatusLabel);
        _serviceTab.Controls.Add(_serviceStatusHintLabel);
        _serviceTab.Controls.Add(_refreshServiceStatusButton);
        _serviceTab.Controls.Add(_openServicesButton);

        // The warning label starts empty; its text is set elsewhere. MaximumSize with height 0
        // lets AutoSize wrap it at 820 px and grow it downward.
        _servicePassphraseWarningLabel.AutoSize = true;
        _servicePassphraseWarningLabel.ForeColor = System.Drawing.Color.Firebrick;
        _servicePassphraseWarningLabel.Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold);
        _servicePassphraseWarningLabel.Location = new System.Drawing.Point(15, 268);
        _servicePassphraseWarningLabel.MaximumSize = new System.Drawing.Size(820, 0);
        _servicePassphraseWarningLabel.Text = string.Empty;
        _serviceTab.Controls.Add(_servicePassphraseWarningLabel);

        // Placed at y=300, below the passphrase warning at y=268. The same 820 px wrap width is
        // used.
        _serviceMessageLabel.AutoSize = true;
        _serviceMessageLabel.Location = new System.Drawing.Point(15, 300);
        _serviceMessageLabel.MaximumSize = new System.Drawing.Size(820, 0);
    }

    private void BuildServiceAccountInputs()
    {
        var accountLabel = new Label
        {
            AutoSize = true,
            Location = new System.Drawing.Point(360, 62),
            Text = "运行账户(可选)",
        };
        _serviceAccountText.Location = new System.Drawing.Point(470, 59);
        _serviceAccountText.Size = new System.Drawing.Size(230, 23);
        // The placeholder says that leaving the account blank means Local System. The password box
        // only matters when an account is entered.
        _serviceAccountText.PlaceholderText = "留空=Local System；如 域\\用户 或 .\\本地用户";

        var passwordLabel = new Label
        {
            AutoSize = true,
            Location = new System.Drawing.Point(360, 106),
            Text = "密码",
        };
        _servicePasswordText.Location = new System.Drawing.Point(470, 103);
        _servicePasswordText.Size = new System.Drawing.Size(230, 23);
        _servicePasswordText.UseSystemPasswordChar = true;
        _servicePasswordText.PlaceholderText = "运行账户的密码";

        var hint = new Label
        {
            AutoSize = true,
            ForeColor = System.Drawing.Color.DimGray,
            MaximumSize = new System.Drawing.Size(360, 0),
            Location = new System.Drawing.Point(360, 130),
            Text = "备份盘为网络共享(\\\\主机\\共享)时，需填一个对该共享有写权限的账户，否则服务会报「拒绝访问」。",
        };

        _serviceTab.Controls.Add(accountLabel);
        _serviceTab.Controls.Add(_serviceAccountText);
        _serviceTab.Controls.Add(passwordLabel);
        _serviceTab.Controls.Add(_servicePasswordText);
        _serviceTab.Controls.Add(hint);
    }

    // ---------- 品牌区(公司名/Logo/图标) ----------

    /// <summary>本地品牌缓存目录(%LOCALAPPDATA%)。</summary>
    private static string BrandingCacheDir
    {
        // The directory is created on every read, so callers can write files straight away. The
        // getter can throw if the folder cannot be created, which is why each caller wraps it in
        // try/catch.
        get
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DataBackupMonitor", "branding");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>启动时优先用上次缓存的品牌,做到离线可见。</summary>
    private void LoadCachedBranding()
    {
        // Missing files become null, so a first run with no cache applies nothing but the base
        // title.
        try
        {
            var dir = BrandingCacheDir;
            var companyFile = Path.Combine(dir, "company.txt");
            var logoFile = Path.Combine(dir, "logo.png");
            var icoFile = Path.Combine(dir, "app.ico");
            // The company text is trimmed on read. Whitespace-only content then counts as no
            // company in ApplyBranding.
            string? company = File.Exists(companyFile) ? File.ReadAllText(companyFile).Trim() : null;
            byte[]? logo = File.Exists(logoFile) ? File.ReadAllBytes(logoFile) : null;
            byte[]? ico = File.Exists(icoFile) ? File.ReadAllBytes(icoFile) : null;
            // Non-authoritative means a missing cached logo or icon leaves the current image in
            // place instead of clearing it.
            ApplyBranding(company, logo, ico, authoritative: false);
        }
        catch
        {
            // 缓存读取失败不影响正常启动
        }
    }

    /// <summary>从授权服务下发并应用/缓存公司品牌。失败不影响正常使用。</summary>
    public async Task RefreshBrandingAsync()
    {
        // Without a config store and startup passphrase there is no license key to send, so the
        // refresh does nothing.
        if (LicensingConfigStore is null || string.IsNullOrEmpty(StartupPassphrase))
        {
            return;
        }

        LicensingClientConfig? cfg;
        try
        {
            // A null result from Load falls back to CreateDefault. Any exception from loading ends
            // the refresh silently.
            cfg = LicensingConfigStore.Load(StartupPassphrase) ?? LicensingConfigStore.CreateDefault();
        }
        catch
        {
            return;
        }

        // All three of license key, API base URL and API key must be present before a request is
        // attempted.
        if (cfg is null || string.IsNullOrEmpty(cfg.LicenseKey)
            || string.IsNullOrWhiteSpace(cfg.ApiBaseUrl) || string.IsNullOrWhiteSpace(cfg.ApiKey))
        {
            return;
        }

        try
        {
            // Trailing slashes are trimmed so that a base ending in "/" does not produce a double
            // slash before the path.
            var url = cfg.ApiBaseUrl.TrimEnd('/') + "/api/v1/license/branding";
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = JsonContent.Create(new { productCode = cfg.ProductCode, licenseKey = cfg.LicenseKey }),
            };
            request.Headers.Add("X-Api-Key", cfg.ApiKey);

            // ConfigureAwait(true) resumes on the captured UI context, so ApplyBranding normally
            // runs on the UI thread without marshalling.
            using var resp = await _httpClient.SendAsync(request).ConfigureAwait(true);
            // A non-success status returns early, leaving the current branding and the cache
            // untouched.
            if (!resp.IsSuccessStatusCode)
            {
                return;
            }

            var brand = await resp.Content.ReadFromJsonAsync<BrandingDto>().ConfigureAwait(true);
            if (brand is null)
            {
                return;
            }

            // Missing or malformed base64 becomes null. Because the apply below is authoritative,
            // that clears the logo or icon and deletes its cached file.
            var logo = TryFromBase64(brand.logoPngBase64);
            var ico = TryFromBase64(brand.iconIcoBase64);
            ApplyBranding(brand.companyName, logo, ico, authoritative: true);
            // The cache is written only after a successful response, so the next start shows what
            // the service last sent, even offline.
            WriteBrandingCache(brand.companyName, logo, ico);
        }
        catch
        {
            // 无网/授权服务不可达时静默,保持现状
        }
    }

    /// <summary>
    /// Converts base64 to bytes, returning null instead of throwing for null, empty or malformed
    /// input.
    /// </summary>
    private static byte[]? TryFromBase64(string? b64)
    {
        if (string.IsNullOrEmpty(b64))
        {
            return null;
        }

        try
        {
            return Convert.FromBase64String(b64);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>把品牌应用到窗口。authoritative=true 表示以授权服务为准(为空则清除)。</summary>
    private void ApplyBranding(string? company, byte[]? logoPng, byte[]? iconIco, bool authoritative)
    {
        // Calls from a non-UI thread are re-posted with BeginInvoke and handled asynchronously on
        // the UI thread, since form properties must be set there.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => ApplyBranding(company, logoPng, iconIco, authoritative)));
            return;
        }

        // The title is rebuilt on every call. A blank company resets it to BaseTitle even when the
        // call is not authoritative.
        Text = string.IsNullOrWhiteSpace(company)
            ? BaseTitle
            : $"{company.Trim()} - 数据备份监控系统 - 管理端";
        if (!string.IsNullOrWhiteSpace(company))
        {
            _brandingCompany = company.Trim();
        }
        else if (authoritative)
        {
            _brandingCompany = null;
        }

        // Null or zero-length logo bytes count as no logo. Only an authoritative call then clears
        // the picture.
        if (logoPng is not null && logoPng.Length > 0)
        {
            try
            {
                // The MemoryStream is left open because GDI+ images read from their source stream
                // for as long as they live. A decode failure keeps the previous image.
                _logoPictureBox.Image = Image.FromStream(new MemoryStream(logoPng));
            }
            catch
            {
            }
        }
        else if (authoritative)
        {
            _logoPictureBox.Image = null;
        }

        if (iconIco is not null && iconIco.Length > 0)
        {
            try
            {
                // An icon that fails to decode is ignored, and the previous window icon stays.
                Icon = new Icon(new MemoryStream(iconIco));
            }
            catch
            {
            }
        }
        else if (authoritative)
        {
            // An authoritative call with no icon clears the form's Icon property.
            Icon = null;
        }
    }

    /// <summary>
    /// Mirrors one service response onto three cache files. Each value is written when present and
    /// its file deleted when absent, so stale branding does not come back on the next start.
    /// </summary>
    private static void WriteBrandingCache(string? company, byte[]? logoPng, byte[]? iconIco)
    {
        try
        {
            var dir = BrandingCacheDir;
            // A whitespace-only company is passed as null, so company.txt is deleted rather than
            // saved blank.
            WriteOrDelete(Path.Combine(dir, "company.txt"), string.IsNullOrWhiteSpace(company) ? null : company);
            WriteOrDeleteBytes(Path.Combine(dir, "logo.png"), logoPng);
            WriteOrDeleteBytes(Path.Combine(dir, "app.ico"), iconIco);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Null deletes the file if it exists. Any other string, including empty, overwrites it.
    /// </summary>
    private static void WriteOrDelete(string path, string? text)
    {
        if (text is null)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        else
        {
            File.WriteAllText(path, text);
        }
    }

    private static void WriteOrDeleteBytes(string path, byte[]? bytes)
    {
        // Unlike WriteOrDelete, zero-length bytes are treated like null and delete the file.
        if (bytes is not null && bytes.Length > 0)
        {
            File.WriteAllBytes(path, bytes);
        }
        else if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// These collaborators are optional and set after construction. Code reading them must handle
    /// null, as RefreshBrandingAsync does for the config store.
    /// </summary>
    public ILicenseGate? LicenseGate { get; set; }
    public IUpdateService? UpdateService { get; set; }
    public IUpdateDownloader? UpdateDownloader { get; set; }

    public LicensingConfigStore? LicensingConfigStore { get; set; }
    public Func<string, ILicenseGate>? LicenseGateFactory { get; set; }
    public Func<string, IUpdateService>? UpdateServiceFactory { get; set; }
    public Action? RegistrationRequested { get; set; }
    /// <summary>
    /// Used as the key for LicensingConfigStore.Load. If it is null or empty, the branding refresh
    /// is skipped.
    /// </summary>
    public string? StartupPassphrase { get; set; }

    public IPasswordHasher? PasswordHasher { get; set; }
    public Func<string, IConfigManager>? ConfigManagerFactory { get; set; }
}
