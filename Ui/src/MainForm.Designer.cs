using System.Windows.Forms;

namespace Ui;

public partial class MainForm : Form
{
    //
    // ============================================================
    // 控件声明（InitializeComponent 中创建）
    // ============================================================
    //

    private Panel _brandPanel = null!;
    private PictureBox _logoPictureBox = null!;
    private Button _runButton = null!;
    /// <summary>
    /// Created disabled while the run button starts enabled, matching the initial "未运行" status
    /// text.
    /// </summary>
    private Button _stopRunButton = null!;
    private Label _runStatusLabel = null!;

    /// <summary>
    /// The tab control is added to the form before the brand panel, so the brand panel is docked
    /// first and keeps the top 60 pixels while the tabs fill what remains.
    /// </summary>
    private TabControl _tabControl = null!;
    private TabPage _configTab = null!;
    private TabPage _statusTab = null!;
    private TabPage _serviceTab = null!;

    // --- 配置 Tab ---
    private Panel _configScrollPanel = null!;
    /// <summary>
    /// Docked to the bottom of the config tab so save and reload stay in view while the groups
    /// above scroll.
    /// </summary>
    private Panel _configButtonPanel = null!;
    private Button _saveConfigButton = null!;
    private Button _reloadConfigButton = null!;
    private Label _configMessageLabel = null!;

    // --- 文件选择 ---
    private FolderBrowserDialog _folderBrowserDialog = null!;

    // --- 文件同步 ---
    private GroupBox _fileSyncGroup = null!;

    private Label _sourceDirLabel = null!;
    private TextBox _sourceDirText = null!;
    private Button _sourceDirBrowse = null!;

    private Label _backupServerDirLabel = null!;
    private TextBox _backupServerDirText = null!;
    private Button _backupServerDirBrowse = null!;

    private Label _pollingIntervalLabel = null!;
    /// <summary>
    /// Allowed range is 1 to 86400 seconds, so from one second up to one day.
    /// </summary>
    private NumericUpDown _pollingIntervalNumeric = null!;

    private Label _reconcileIntervalLabel = null!;
    /// <summary>
    /// Allowed range is 60 to 604800 seconds, so from one minute up to one week.
    /// </summary>
    private NumericUpDown _reconcileIntervalNumeric = null!;

    private CheckBox _enableFsWatchCheck = null!;

    private Label _fileSyncBaiduDirLabel = null!;
    private TextBox _fileSyncBaiduDirText = null!;


    // --- 百度 ---
    private GroupBox _baiduGroup = null!;

    private Label _accessTokenLabel = null!;
    private TextBox _accessTokenText = null!;

    private Label _refreshTokenLabel = null!;
    private TextBox _refreshTokenText = null!;

    private Label _appKeyLabel = null!;
    private TextBox _appKeyText = null!;

    private Label _secretKeyLabel = null!;
    private TextBox _secretKeyText = null!;

    private Label _baiduHelpLabel = null!;
    private LinkLabel _baiduHelpLink = null!;
    private LinkLabel _baiduTokenLink = null!;
    private Label _authCodeLabel = null!;
    private TextBox _authCodeText = null!;
    private Button _exchangeTokenButton = null!;
    private Button _refreshTokenButton = null!;

    // --- 钉钉 ---
    private GroupBox _dingTalkGroup = null!;

    private Label _webhookUrlLabel = null!;
    private TextBox _webhookUrlText = null!;

    private Label _dingSecretLabel = null!;
    private TextBox _dingSecretText = null!;

    private Label _maxRetriesLabel = null!;
    /// <summary>
    /// Zero is allowed here, with an upper bound of 100.
    /// </summary>
    private NumericUpDown _maxRetriesNumeric = null!;

    private Label _suppressWindowLabel = null!;
    /// <summary>
    /// Ranges from 0 to 86400 seconds, so zero is allowed and the maximum is one day.
    /// </summary>
    private NumericUpDown _suppressWindowNumeric = null!;

    private Label _dingTalkHelpLabel = null!;
    private LinkLabel _dingTalkDocLink = null!;
    private Button _dingTalkTestButton = null!;


    // --- 保留与认证 ---
    private GroupBox _retentionAuthGroup = null!;

    private Label _localRetentionLabel = null!;
    /// <summary>
    /// Ranges from 0 to 3650 days, so zero is allowed and the maximum is roughly ten years.
    /// </summary>
    private NumericUpDown _localRetentionNumeric = null!;

    private Label _logRetentionLabel = null!;
    private NumericUpDown _logRetentionNumeric = null!;

    private Label _maxAttemptsLabel = null!;
    /// <summary>
    /// The minimum is 1, so this value can never be set to zero from the form.
    /// </summary>
    private NumericUpDown _maxAttemptsNumeric = null!;

    private CheckBox _deleteAfterUploadCheck = null!;
    private Button _changePasswordButton = null!;

    // --- 镜像目标 ---
    private GroupBox _mirrorGroup = null!;

    private Button _mirrorAddButton = null!;
    private Button _mirrorEditButton = null!;
    private Button _mirrorDeleteButton = null!;
    /// <summary>
    /// This grid is read-only and its rows cannot be added or deleted in place. Changes go only
    /// through the add, edit and delete buttons, with one full row selected at a time.
    /// </summary>
    private DataGridView _mirrorGrid = null!;

    private DataGridViewTextBoxColumn _mirrorNameColumn = null!;
    private DataGridViewTextBoxColumn _mirrorConnColumn = null!;
    private DataGridViewTextBoxColumn _mirrorPollColumn = null!;
    private DataGridViewTextBoxColumn _mirrorDbsColumn = null!;

    // --- 备份任务 ---
    private GroupBox _jobsGroup = null!;

    private Button _jobsAddButton = null!;
    private Button _jobsEditButton = null!;
    private Button _jobsDeleteButton = null!;
    /// <summary>
    /// The same rules as the mirror grid apply here: read-only, single full-row selection, and
    /// edits only through the buttons.
    /// </summary>
    private DataGridView _jobsGrid = null!;

    private DataGridViewTextBoxColumn _jobNameColumn = null!;
    private DataGridViewTextBoxColumn _jobConnColumn = null!;
    private DataGridViewTextBoxColumn _jobDatabaseColumn = null!;
    private DataGridViewTextBoxColumn _jobScheduleColumn = null!;
    private DataGridViewTextBoxColumn _jobLocalDirColumn = null!;
    private DataGridViewTextBoxColumn _jobMaxRetriesColumn = null!;
    private DataGridViewTextBoxColumn _jobBaiduDirColumn = null!;
    private DataGridViewTextBoxColumn _jobDiffColumn = null!;
    private DataGridViewTextBoxColumn _jobFullDayColumn = null!;
    private DataGridViewTextBoxColumn _jobMonthlyColumn = null!;

    // --- 状态 / 日志 Tab ---
    private Panel _statusButtonPanel = null!;
    private Button _refreshButton = null!;

    /// <summary>
    /// SplitterDistance is set to 250 only after both panels have their controls.
    /// </summary>
    private SplitContainer _statusSplit = null!;

    private Label _eventsLabel = null!;
    /// <summary>
    /// Unlike the config grids, AutoGenerateColumns is left at its default here.
    /// </summary>
    private DataGridView _eventsGrid = null!;

    private Label _logsLabel = null!;
    private DataGridView _logsGrid = null!;

    // --- 服务 Tab ---
    private Label _serviceInfoLabel = null!;
    private Button _installButton = null!;
    private Button _uninstallButton = null!;
    private Button _startButton = null!;
    private Button _stopButton = null!;
    private Label _serviceMessageLabel = null!;

    //
    // ============================================================
    // 布局（以绝对坐标/锚点做 Tab + GroupBox + 表格布局）
    // ============================================================
    //

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        SuspendLayout();

        // --- 品牌头部 Panel（Logo + 运行控制，固定在窗口顶部，始终可见）---
        _brandPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 60,
            Location = new System.Drawing.Point(0, 0),
            Name = "_brandPanel",
            BackColor = System.Drawing.Color.White,
            Padding = new Padding(12, 6, 12, 6)
        };
        _brandPanel.SuspendLayout();

        _logoPictureBox = new PictureBox
        {
            Dock = DockStyle.Left,
            Width = 260,
            Name = "_logoPictureBox",
            SizeMode = PictureBoxSizeMode.Zoom,
            TabStop = false
        };
        ((System.ComponentModel.ISupportInitialize)_logoPictureBox).BeginInit();

        _runButton = new Button
        {
            Text = "运行",
            Name = "_runButton",
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            Location = new System.Drawing.Point(700, 14),
            Size = new System.Drawing.Size(86, 32),
            UseVisualStyleBackColor = true
        };
        _runButton.Click += OnRunServiceProcessClick;

        _stopRunButton = new Button
        {
            Text = "停止",
            Name = "_stopRunButton",
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            Location = new System.Drawing.Point(792, 14),
            Size = new System.Drawing.Size(86, 32),
            Enabled = false,
            UseVisualStyleBackColor = true
        };
        _stopRunButton.Click += OnStopServiceProcessClick;

        _runStatusLabel = new Label
        {
            Text = "未运行",
            Name = "_runStatusLabel",
            AutoSize = true,
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            Location = new System.Drawing.Point(560, 21),
            Size = new System.Drawing.Size(0, 17)
        };

        _brandPanel.Controls.Add(_logoPictureBox);
        _brandPanel.Controls.Add(_runStatusLabel);
        _brandPanel.Controls.Add(_runButton);
        _brandPanel.Controls.Add(_stopRunButton);

        // --- 顶层 TabControl ---
        _tabControl = new TabControl
        {
            Dock = DockStyle.Fill,
            Location    = new System.Drawing.Point(0, 0),
            Name        = "_tabControl",
            Size        = new System.Drawing.Size(900, 600)
        };
        _tabControl.SuspendLayout();

        // ==========================================================
        // 「配置」 Tab
        // ==========================================================
        _configTab = new TabPage
        {
            Text        = "配置",
            Name        = "_configTab",
            Location    = new System.Drawing.Point(4, 26),
            Padding     = new Padding(3),
            Size        = new System.Drawing.Size(892, 570),
            UseVisualStyleBackColor = true
        };
        _configTab.SuspendLayout();

        _configScrollPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Location = new System.Drawing.Point(3, 3),
            Name = "_configScrollPanel",
            Padding = new Padding(8),
            Size = new System.Drawing.Size(886, 517),
            AutoScroll = true
        };
        _configScrollPanel.SuspendLayout();

        _folderBrowserDialog = new FolderBrowserDialog();

        // ----- 文件同步 -----
        _fileSyncGroup = new GroupBox
        {
            Text        = "文件同步",
            Name        = "_fileSyncGroup",
            Location    = new System.Drawing.Point(12, 12),
            Size        = new System.Drawing.Size(840, 210),
            TabStop     = false
        };
        _fileSyncGroup.SuspendLayout();

        _sourceDirLabel = new Label    { Text = "源目录", Name = "_sourceDirLabel", AutoSize = true, Location = new System.Drawing.Point(15, 33) };
        _sourceDirText = new TextBox  { Name = "_sourceDirText", Location = new System.Drawing.Point(160, 30), Size = new System.Drawing.Size(560, 23) };
        _sourceDirBrowse = new Button
        {
            Text = "浏览…",
            Name = "_sourceDirBrowse",
            Location = new System.Drawing.Point(730, 29),
            Size = new System.Drawing.Size(90, 25),
            UseVisualStyleBackColor = true
        };
        _sourceDirBrowse.Click += OnBrowseSourceDir;

        _backupServerDirLabel = new Label    { Text = "备份服务器目录", Name = "_backupServerDirLabel", AutoSize = true, Location = new System.Drawing.Point(15, 68) };
        _backupServerDirText = new TextBox  { Name = "_backupServerDirText", Location = new System.Drawing.Point(160, 65), Size = new System.Drawing.Size(560, 23) };
        _backupServerDirBrowse = new Button
        {
            Text = "浏览…",
            Name = "_backupServerDirBrowse",
            Location = new System.Drawing.Point(730, 64),
            Size = new System.Drawing.Size(90, 25),
            UseVisualStyleBackColor = true
        };
        _backupServerDirBrowse.Click += OnBrowseBackupServerDir;

        _pollingIntervalLabel = new Label   { Text = "轮询间隔(秒)", Name = "_pollingIntervalLabel", AutoSize = true, Location = new System.Drawing.Point(15, 103) };
        _pollingIntervalNumeric = new NumericUpDown
        {
            Name = "_pollingIntervalNumeric",
            Location = new System.Drawing.Point(160, 101),
            Size = new System.Drawing.Size(140, 23),
            Minimum  = 1,
            Maximum  = 86400
        };
        _pollingIntervalNumeric.BeginInit();

        _reconcileIntervalLabel = new Label    { Text = "对账间隔(秒)", Name = "_reconcileIntervalLabel", AutoSize = true, Location = new System.Drawing.Point(340, 103) };
        _reconcileIntervalNumeric = new NumericUpDown
        {
            Name = "_reconcileIntervalNumeric",
            Location = new System.Drawing.Point(470, 101),
            Size = new System.Drawing.Size(140, 23),
            Minimum  = 60,
            Maximum  = 604800
        };
        _reconcileIntervalNumeric.BeginInit();

        _enableFsWatchCheck = new CheckBox
        {
            Text     = "启用文件系统监视",
            Name     = "_enableFsWatchCheck",
            AutoSize = true,
            Location = new System.Drawing.Point(160, 138),
            UseVisualStyleBackColor = true
        };

        _fileSyncBaiduDirLabel = new Label    { Text = "百度目标目录", Name = "_fileSyncBaiduDirLabel", AutoSize = true, Location = new System.Drawing.Point(15, 173) };
        _fileSyncBaiduDirText = new TextBox  { Name = "_fileSyncBaiduDirText", Location = new System.Drawing.Point(160, 170), Size = new System.Drawing.Size(560, 23) };

        _fileSyncGroup.Controls.Add(_sourceDirLabel);
        _fileSyncGroup.Controls.Add(_sourceDirText);
        _fileSyncGroup.Controls.Add(_sourceDirBrowse);
        _fileSyncGroup.Controls.Add(_backupServerDirLabel);
        _fileSyncGroup.Controls.Add(_backupServerDirText);
        _fileSyncGroup.Controls.Add(_backupServerDirBrowse);
        _fileSyncGroup.Controls.Add(_pollingIntervalLabel);
        _fileSyncGroup.Controls.Add(_pollingIntervalNumeric);
        _fileSyncGroup.Controls.Add(_reconcileIntervalLabel);
        _fileSyncGroup.Controls.Add(_reconcileIntervalNumeric);
        _fileSyncGroup.Controls.Add(_enableFsWatchCheck);
        _fileSyncGroup.Controls.Add(_fileSyncBaiduDirLabel);
        _fileSyncGroup.Controls.Add(_fileSyncBaiduDirText);

        // ----- 百度 -----
        _baiduGroup = new GroupBox
        {
            Text     = "百度网盘",
            Name     = "_baiduGroup",
            Location = new System.Drawing.Point(12, 232),
            Size     = new System.Drawing.Size(840, 295),
            TabStop  = false
        };
        _baiduGroup.SuspendLayout();

        _accessTokenLabel = new Label   { Text = "AccessToken", Name = "_accessTokenLabel", AutoSize = true, Location = new System.Drawing.Point(15, 33) };
        _accessTokenText = new TextBox { Name = "_accessTokenText", Location = new System.Drawing.Point(160, 30), Size = new System.Drawing.Size(660, 23) };

        _refreshTokenLabel = new Label   { Text = "RefreshToken", Name = "_refreshTokenLabel", AutoSize = true, Location = new System.Drawing.Point(15, 68) };
        _refreshTokenText = new TextBox { Name = "_refreshTokenText", Location = new System.Drawing.Point(160, 65), Size = new System.Drawing.Size(660, 23) };

        _appKeyLabel = new Label   { Text = "AppKey", Name = "_appKeyLabel", AutoSize = true, Location = new System.Drawing.Point(15, 103) };
        _appKeyText = new TextBox { Name = "_appKeyText", Location = new System.Drawing.Point(160, 100), Size = new System.Drawing.Size(660, 23) };

        _secretKeyLabel = new Label   { Text = "SecretKey", Name = "_secretKeyLabel", AutoSize = true, Location = new System.Drawing.Point(15, 138) };
        _secretKeyText = new TextBox { Name = "_secretKeyText", Location = new System.Drawing.Point(160, 135), Size = new System.Drawing.Size(660, 23) };

        _baiduHelpLabel = new Label
        {
            Text = "① AppKey / SecretKey：在开放平台创建应用后获取。  " +
                   "② AccessToken / RefreshToken：用 AppKey 走 OAuth 授权后获取（另一个地址）。",
            Name = "_baiduHelpLabel",
            AutoSize = true,
            Location = new System.Drawing.Point(15, 165),
            Size = new System.Drawing.Size(0, 17),
            ForeColor = System.Drawing.Color.DimGray
        };

        _baiduHelpLink = new LinkLabel
        {
            Text = "① 打开开放平台创建应用（获取 AppKey/SecretKey）",
            Name = "_baiduHelpLink",
            AutoSize = true,
            Location = new System.Drawing.Point(15, 190),
            Size = new System.Drawing.Size(0, 17),
            TabStop = true
        };
        _baiduHelpLink.LinkClicked += OnBaiduHelpLinkClicked;

        _baiduTokenLink = new LinkLabel
        {
            Text = "② 用已填 AppKey 发起 OAuth 授权（获取 AccessToken/RefreshToken）",
            Name = "_baiduTokenLink",
            AutoSize = true,
            Location = new System.Drawing.Point(360, 190),
            Size = new System.Drawing.Size(0, 17),
            TabStop = true
        };
        _baiduTokenLink.LinkClicked += OnBaiduTokenLinkClicked;

        _authCodeLabel = new Label { Text = "③ 授权码(code)", Name = "_authCodeLabel", AutoSize = true, Location = new System.Drawing.Point(15, 222) };
        _authCodeText = new TextBox { Name = "_authCodeText", Location = new System.Drawing.Point(160, 219), Size = new System.Drawing.Size(520, 23) };
        _exchangeTokenButton = new Button
        {
            Text = "换取 Token",
            Name = "_exchangeTokenButton",
            Location = new System.Drawing.Point(690, 218),
            Size = new System.Drawing.Size(130, 27),
            UseVisualStyleBackColor = true
        };
        _exchangeTokenButton.Click += OnExchangeTokenClick;

        _refreshTokenButton = new Button
        {
            Text = "④ 用 RefreshToken 刷新 AccessToken",
            Name = "_refreshTokenButton",
            Location = new System.Drawing.Point(15, 252),
            Size = new System.Drawing.Size(280, 27),
            UseVisualStyleBackColor = true
        };
        _refreshTokenButton.Click += OnRefreshTokenClick;

        _baiduGroup.Controls.Add(_accessTokenLabel);
        _baiduGroup.Controls.Add(_accessTokenText);
        _baiduGroup.Controls.Add(_refreshTokenLabel);
        _baiduGroup.Controls.Add(_refreshTokenText);
        _baiduGroup.Controls.Add(_appKeyLabel);
        _baiduGroup.Controls.Add(_appKeyText);
        _baiduGroup.Controls.Add(_secretKeyLabel);
        _baiduGroup.Controls.Add(_secretKeyText);
        _baiduGroup.Controls.Add(_baiduHelpLabel);
        _baiduGroup.Controls.Add(_baiduHelpLink);
        _baiduGroup.Controls.Add(_baiduTokenLink);
        _baiduGroup.Controls.Add(_authCodeLabel);
        _baiduGroup.Controls.Add(_authCodeText);
        _baiduGroup.Controls.Add(_exchangeTokenButton);
        _baiduGroup.Controls.Add(_refreshTokenButton);

        // ----- 钉钉 -----
        _dingTalkGroup = new GroupBox
        {
            Text = "钉钉",
            Name = "_dingTalkGroup",
            Location = new System.Drawing.Point(12, 537),
            Size = new System.Drawing.Size(840, 250),
            TabStop = false
        };
        _dingTalkGroup.SuspendLayout();

        _webhookUrlLabel = new Label   { Text = "WebhookUrl", Name = "_webhookUrlLabel", AutoSize = true, Location = new System.Drawing.Point(15, 33) };
        _webhookUrlText = new TextBox { Name = "_webhookUrlText", Location = new System.Drawing.Point(160, 30), Size = new System.Drawing.Size(660, 23) };

        _dingSecretLabel = new Label   { Text = "Secret", Name = "_dingSecretLabel", AutoSize = true, Location = new System.Drawing.Point(15, 68) };
        _dingSecretText = new TextBox { Name = "_dingSecretText", Location = new System.Drawing.Point(160, 65), Size = new System.Drawing.Size(660, 23) };

        _maxRetriesLabel = new Label   { Text = "MaxRetries", Name = "_maxRetriesLabel", AutoSize = true, Location = new System.Drawing.Point(15, 103) };
        _maxRetriesNumeric = new NumericUpDown
        {
            Name = "_maxRetriesNumeric",
            Location = new System.Drawing.Point(160, 101),
            Size = new System.Drawing.Size(140, 23),
            Minimum  = 0,
            Maximum  = 100
        };
        _maxRetriesNumeric.BeginInit();

        _suppressWindowLabel = new Label   { Text = "抑制窗口(秒)", Name = "_suppressWindowLabel", AutoSize = true, Location = new System.Drawing.Point(15, 138) };
        _suppressWindowNumeric = new NumericUpDown
        {
            Name = "_suppressWindowNumeric",
            Location = new System.Drawing.Point(160, 136),
            Size = new System.Drawing.Size(140, 23),
            Minimum  = 0,
            Maximum  = 86400
        };
        _suppressWindowNumeric.BeginInit();

        _dingTalkHelpLabel = new Label
        {
            Text = "在钉钉群 → 群设置 → 智能群助手 → 添加机器人 → 自定义；安全设置选「加签」，复制 Webhook 地址与加签密钥(Secret)填入上方。",
            Name = "_dingTalkHelpLabel",
            AutoSize = true,
            Location = new System.Drawing.Point(15, 172),
            Size = new System.Drawing.Size(0, 17),
            ForeColor = System.Drawing.Color.DimGray
        };

        _dingTalkDocLink = new LinkLabel
        {
            Text = "打开钉钉自定义机器人接入文档",
            Name = "_dingTalkDocLink",
            AutoSize = true,
            Location = new System.Drawing.Point(15, 197),
            Size = new System.Drawing.Size(0, 17),
            TabStop = true
        };
        _dingTalkDocLink.LinkClicked += OnDingTalkDocLinkClicked;

        _dingTalkTestButton = new Button
        {
            Text = "发送测试消息",
            Name = "_dingTalkTestButton",
            Location = new System.Drawing.Point(15, 218),
            Size = new System.Drawing.Size(160, 27),
            UseVisualStyleBackColor = true
        };
        _dingTalkTestButton.Click += OnDingTalkTestClick;

        _dingTalkGroup.Controls.Add(_webhookUrlLabel);
        _dingTalkGroup.Controls.Add(_webhookUrlText);
        _dingTalkGroup.Controls.Add(_dingSecretLabel);
        _dingTalkGroup.Controls.Add(_dingSecretText);
        _dingTalkGroup.Controls.Add(_maxRetriesLabel);
        _dingTalkGroup.Controls.Add(_maxRetriesNumeric);
        _dingTalkGroup.Controls.Add(_suppressWindowLabel);
        _dingTalkGroup.Controls.Add(_suppressWindowNumeric);
        _dingTalkGroup.Controls.Add(_dingTalkHelpLabel);
        _dingTalkGroup.Controls.Add(_dingTalkDocLink);
        _dingTalkGroup.Controls.Add(_dingTalkTestButton);

        // ----- 保留与认证 -----
        _retentionAuthGroup = new GroupBox
        {
            Text     = "保留与认证",
            Name     = "_retentionAuthGroup",
            Location = new System.Drawing.Point(12, 797),
            Size     = new System.Drawing.Size(840, 140),
            TabStop  = false
        };
        _retentionAuthGroup.SuspendLayout();

        _localRetentionLabel = new Label   { Text = "本地备份保留天数", Name = "_localRetentionLabel", AutoSize = true, Location = new System.Drawing.Point(15, 33) };
        _localRetentionNumeric = new NumericUpDown
        {
            Name = "_localRetentionNumeric",
            Location = new System.Drawing.Point(160, 31),
            Size = new System.Drawing.Size(140, 23),
            Minimum  = 0,
            Maximum  = 3650
        };
        _localRetentionNumeric.BeginInit();

        _logRetentionLabel = new Label   { Text = "日志保留天数", Name = "_logRetentionLabel", AutoSize = true, Location = new System.Drawing.Point(15, 68) };
        _logRetentionNumeric = new NumericUpDown
        {
            Name = "_logRetentionNumeric",
            Location = new System.Drawing.Point(160, 66),
            Size = new System.Drawing.Size(140, 23),
            Minimum  = 0,
            Maximum  = 3650
        };
        _logRetentionNumeric.BeginInit();

        _maxAttemptsLabel = new Label   { Text = "最大认证尝试次数", Name = "_maxAttemptsLabel", AutoSize = true, Location = new System.Drawing.Point(15, 103) };
        _maxAttemptsNumeric = new NumericUpDown
        {
            Name = "_maxAttemptsNumeric",
            Location = new System.Drawing.Point(160, 101),
            Size = new System.Drawing.Size(140, 23),
            Minimum  = 1,
            Maximum  = 100
        };
        _maxAttemptsNumeric.BeginInit();

        _deleteAfterUploadCheck = new CheckBox
        {
            Text     = "上传成功后删除本地备份/压缩文件",
            Name     = "_deleteAfterUploadCheck",
            AutoSize = true,
            Location = new System.Drawing.Point(400, 33),
            UseVisualStyleBackColor = true
        };

        _changePasswordButton = new Button
        {
            Text     = "修改登录密码…",
            Name     = "_changePasswordButton",
            Location = new System.Drawing.Point(400, 95),
            Size     = new System.Drawing.Size(160, 30),
            UseVisualStyleBackColor = true
        };
        _changePasswordButton.Click += OnChangePasswordClick;

        _retentionAuthGroup.Controls.Add(_localRetentionLabel);
        _retentionAuthGroup.Controls.Add(_localRetentionNumeric);
        _retentionAuthGroup.Controls.Add(_logRetentionLabel);
        _retentionAuthGroup.Controls.Add(_logRetentionNumeric);
        _retentionAuthGroup.Controls.Add(_maxAttemptsLabel);
        _retentionAuthGroup.Controls.Add(_maxAttemptsNumeric);
        _retentionAuthGroup.Controls.Add(_deleteAfterUploadCheck);
        _retentionAuthGroup.Controls.Add(_changePasswordButton);

        // ----- 镜像目标 -----
        _mirrorGroup = new GroupBox
        {
            Text     = "镜像目标",
            Name     = "_mirrorGroup",
            Location = new System.Drawing.Point(12, 947),
            Size     = new System.Drawing.Size(840, 210),
            TabStop  = false
        };
        _mirrorGroup.SuspendLayout();

        _mirrorAddButton = new Button
        {
            Text = "添加…",
            Name = "_mirrorAddButton",
            Location = new System.Drawing.Point(15, 25),
            Size = new System.Drawing.Size(100, 28),
            UseVisualStyleBackColor = true
        };
        _mirrorAddButton.Click += OnMirrorAddRow;

        _mirrorEditButton = new Button
        {
            Text = "编辑…",
            Name = "_mirrorEditButton",
            Location = new System.Drawing.Point(121, 25),
            Size = new System.Drawing.Size(100, 28),
            UseVisualStyleBackColor = true
        };
        _mirrorEditButton.Click += OnMirrorEditRow;

        _mirrorDeleteButton = new Button
        {
            Text = "删除选中",
            Name = "_mirrorDeleteButton",
            Location = new System.Drawing.Point(227, 25),
            Size = new System.Drawing.Size(110, 28),
            UseVisualStyleBackColor = true
        };
        _mirrorDeleteButton.Click += OnMirrorDeleteRow;

        _mirrorGrid = new DataGridView
        {
            Name = "_mirrorGrid",
            Location = new System.Drawing.Point(15, 60),
            Size = new System.Drawing.Size(805, 135),
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            ReadOnly = true,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            AutoGenerateColumns = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        ((System.ComponentModel.ISupportInitialize)_mirrorGrid).BeginInit();

        _mirrorNameColumn = new DataGridViewTextBoxColumn { HeaderText = "Name", Name = "_mirrorNameColumn", FillWeight = 30 };
        _mirrorConnColumn = new DataGridViewTextBoxColumn { HeaderText = "ConnectionString", Name = "_mirrorConnColumn", FillWeight = 50 };
        _mirrorPollColumn = new DataGridViewTextBoxColumn { HeaderText = "PollingIntervalSeconds", Name = "_mirrorPollColumn", FillWeight = 30 };
        _mirrorDbsColumn = new DataGridViewTextBoxColumn { HeaderText = "MonitoredDatabases", Name = "_mirrorDbsColumn", FillWeight = 40 };

        _mirrorGrid.Columns.AddRange(new DataGridViewColumn[]
        {
            _mirrorNameColumn, _mirrorConnColumn, _mirrorPollColumn, _mirrorDbsColumn
        });

        _mirrorGroup.Controls.Add(_mirrorAddButton);
        _mirrorGroup.Controls.Add(_mirrorEditButton);
        _mirrorGroup.Controls.Add(_mirrorDeleteButton);
        _mirrorGroup.Controls.Add(_mirrorGrid);

        // ----- 备份任务 -----
        _jobsGroup = new GroupBox
        {
            Text     = "备份任务",
            Name     = "_jobsGroup",
            Location = new System.Drawing.Point(12, 1167),
            Size     = new System.Drawing.Size(840, 250),
            TabStop  = false
        };
        _jobsGroup.SuspendLayout();

        _jobsAddButton = new Button
        {
            Text = "添加…",
            Name = "_jobsAddButton",
            Location = new System.Drawing.Point(15, 25),
            Size = new System.Drawing.Size(100, 28),
            UseVisualStyleBackColor = true
        };
        _jobsAddButton.Click += OnJobsAddRow;

        _jobsEditButton = new Button
        {
            Text = "编辑…",
            Name = "_jobsEditButton",
            Location = new System.Drawing.Point(121, 25),
            Size = new System.Drawing.Size(100, 28),
            UseVisualStyleBackColor = true
        };
        _jobsEditButton.Click += OnJobsEditRow;

        _jobsDeleteButton = new Button
        {
            Text = "删除选中",
            Name = "_jobsDeleteButton",
            Location = new System.Drawing.Point(227, 25),
            Size = new System.Drawing.Size(110, 28),
            UseVisualStyleBackColor = true
        };
        _jobsDeleteButton.Click += OnJobsDeleteRow;

        _jobsGrid = new DataGridView
        {
            Name = "_jobsGrid",
            Location = new System.Drawing.Point(15, 60),
            Size = new System.Drawing.Size(805, 175),
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            ReadOnly = true,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            AutoGenerateColumns = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        ((System.ComponentModel.ISupportInitialize)_jobsGrid).BeginInit();

        _jobNameColumn = new DataGridViewTextBoxColumn { HeaderText = "Name", Name = "_jobNameColumn", FillWeight = 15 };
        _jobConnColumn = new DataGridViewTextBoxColumn { HeaderText = "ConnectionString", Name = "_jobConnColumn", FillWeight = 20 };
        _jobDatabaseColumn = new DataGridViewTextBoxColumn { HeaderText = "Database", Name = "_jobDatabaseColumn", FillWeight = 12 };
        _jobScheduleColumn = new DataGridViewTextBoxColumn { HeaderText = "Schedule", Name = "_jobScheduleColumn", FillWeight = 12 };
        _jobLocalDirColumn = new DataGridViewTextBoxColumn { HeaderText = "LocalDir", Name = "_jobLocalDirColumn", FillWeight = 15 };
        _jobMaxRetriesColumn = new DataGridViewTextBoxColumn { HeaderText = "MaxUploadRetries", Name = "_jobMaxRetriesColumn", FillWeight = 12 };
        _jobBaiduDirColumn = new DataGridViewTextBoxColumn { HeaderText = "BaiduTargetDir", Name = "_jobBaiduDirColumn", FillWeight = 14 };
        _jobDiffColumn = new DataGridViewTextBoxColumn { HeaderText = "差异策略", Name = "_jobDiffColumn", FillWeight = 8 };
        _jobFullDayColumn = new DataGridViewTextBoxColumn { HeaderText = "完全备份日", Name = "_jobFullDayColumn", FillWeight = 8 };
        _jobMonthlyColumn = new DataGridViewTextBoxColumn { HeaderText = "按月分层", Name = "_jobMonthlyColumn", FillWeight = 8 };

        _jobsGrid.Columns.AddRange(new DataGridViewColumn[]
        {
            _jobNameColumn, _jobConnColumn, _jobDatabaseColumn, _jobScheduleColumn, _jobLocalDirColumn,
            _jobMaxRetriesColumn, _jobBaiduDirColumn, _jobDiffColumn, _jobFullDayColumn, _jobMonthlyColumn
        });

        _jobsGroup.Controls.Add(_jobsAddButton);
        _jobsGroup.Controls.Add(_jobsEditButton);
        _jobsGroup.Controls.Add(_jobsDeleteButton);
        _jobsGroup.Controls.Add(_jobsGrid);

        // 各分组加入可滚动面板
        _configScrollPanel.Controls.Add(_fileSyncGroup);
        _configScrollPanel.Controls.Add(_baiduGroup);
        _configScrollPanel.Controls.Add(_dingTalkGroup);
        _configScrollPanel.Controls.Add(_retentionAuthGroup);
        _configScrollPanel.Controls.Add(_mirrorGroup);
        _configScrollPanel.Controls.Add(_jobsGroup);

        // ----- 配置 Tab 底部按钮（独立面板保证固定在底部）-----
        _configButtonPanel = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 47,
            Location = new System.Drawing.Point(3, 520),
            Name = "_configButtonPanel",
            Size = new System.Drawing.Size(886, 47)
        };
        _configButtonPanel.SuspendLayout();

        _saveConfigButton = new Button
        {
            Text = "保存配置（加密）",
            Name = "_saveConfigButton",
            Location = new System.Drawing.Point(3, 10),
            Size = new System.Drawing.Size(140, 30),
            UseVisualStyleBackColor = true
        };
        _saveConfigButton.Click += OnSaveConfigClick;

        _reloadConfigButton = new Button
        {
            Text = "重新加载",
            Name = "_reloadConfigButton",
            Location = new System.Drawing.Point(149, 10),
            Size = new System.Drawing.Size(100, 30),
            UseVisualStyleBackColor = true
        };
        _reloadConfigButton.Click += OnReloadConfigClick;

        // 提示文字放按钮右侧
        _configMessageLabel = new Label
        {
            Name = "_configMessageLabel",
            AutoSize = true,
            Location = new System.Drawing.Point(260, 18),
            Size = new System.Drawing.Size(0, 17)
        };

        _configButtonPanel.Controls.Add(_saveConfigButton);
        _configButtonPanel.Controls.Add(_reloadConfigButton);
        _configButtonPanel.Controls.Add(_configMessageLabel);

        _configTab.Controls.Add(_configScrollPanel);
        _configTab.Controls.Add(_configButtonPanel);

        // ==========================================================
        // 「状态与日志」 Tab
        // ==========================================================
        _statusTab = new TabPage
        {
            Text        = "运行状态与日志",
            Name        = "_statusTab",
            Location    = new System.Drawing.Point(4, 26),
            Padding     = new Padding(3),
            Size        = new System.Drawing.Size(892, 570),
            UseVisualStyleBackColor = true
        };
        _statusTab.SuspendLayout();

        _statusButtonPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 44,
            Location = new System.Drawing.Point(3, 3),
            Name = "_statusButtonPanel",
            Size = new System.Drawing.Size(886, 44)
        };
        _statusButtonPanel.SuspendLayout();

        _refreshButton = new Button
        {
            Text = "刷新",
            Name = "_refreshButton",
            Location = new System.Drawing.Point(3, 8),
            Size     = new System.Drawing.Size(100, 30),
            UseVisualStyleBackColor = true
        };
        _refreshButton.Click += OnRefreshClick;

        _statusButtonPanel.Controls.Add(_refreshButton);

        _statusSplit = new SplitContainer
        {
            Dock        = DockStyle.Fill,
            Location    = new System.Drawing.Point(3, 47),
            Name        = "_statusSplit",
            Size        = new System.Drawing.Size(886, 520),
            Orientation = Orientation.Horizontal
        };
        _statusSplit.BeginInit();
        _statusSplit.Panel1.SuspendLayout();
        _statusSplit.Panel2.SuspendLayout();
        _statusSplit.SuspendLayout();

        _eventsLabel = new Label
        {
            Text = "监控事件（告警/恢复）",
            Name = "_eventsLabel",
            Dock = DockStyle.Top,
            Height = 22,
            Location = new System.Drawing.Point(0, 0),
            Size = new System.Drawing.Size(886, 22)
        };

        _eventsGrid = new DataGridView
        {
            Dock = DockStyle.Fill,
            Location              = new System.Drawing.Point(0, 22),
            Name                  = "_eventsGrid",
            Size                  = new System.Drawing.Size(886, 228),
            ReadOnly              = true,
            AllowUserToAddRows    = false,
            AllowUserToDeleteRows = false,
            AutoSizeColumnsMode   = DataGridViewAutoSizeColumnsMode.Fill
        };
        ((System.ComponentModel.ISupportInitialize)_eventsGrid).BeginInit();

        _logsLabel = new Label
        {
            Text = "运行日志",
            Name = "_logsLabel",
            Dock = DockStyle.Top,
            Height = 22,
            Location = new System.Drawing.Point(0, 0),
            Size = new System.Drawing.Size(886, 22)
        };

        _logsGrid = new DataGridView
        {
            Dock = DockStyle.Fill,
            Location              = new System.Drawing.Point(0, 22),
            Name                  = "_logsGrid",
            Size                  = new System.Drawing.Size(886, 244),
            ReadOnly              = true,
            AllowUserToAddRows    = false,
            AllowUserToDeleteRows = false,
            AutoSizeColumnsMode   = DataGridViewAutoSizeColumnsMode.Fill
        };
        ((System.ComponentModel.ISupportInitialize)_logsGrid).BeginInit();

        _statusSplit.Panel1.Controls.Add(_eventsGrid);
        _statusSplit.Panel1.Controls.Add(_eventsLabel);
        _statusSplit.Panel2.Controls.Add(_logsGrid);
        _statusSplit.Panel2.Controls.Add(_logsLabel);

        _statusTab.Controls.Add(_statusSplit);
        _statusTab.Controls.Add(_statusButtonPanel);

        _statusSplit.SplitterDistance = 250;

        // ==========================================================
        // 「服务」 Tab
        // ==========================================================
        _serviceTab = new TabPage
        {
            Text        = "服务安装/卸载",
            Name        = "_serviceTab",
            Location    = new System.Drawing.Point(4, 26),
            Padding     = new Padding(3),
            Size        = new System.Drawing.Size(892, 570),
            UseVisualStyleBackColor = true
        };
        _serviceTab.SuspendLayout();

        _serviceInfoLabel = new Label
        {
            Text     = "将本程序对应的 Windows 服务安装为随系统自启动，或从系统卸载；安装后可手动启动/停止以便测试。",
            Name     = "_serviceInfoLabel",
            AutoSize = true,
            Location = new System.Drawing.Point(15, 20),
            Size     = new System.Drawing.Size(300, 17)
        };

        _installButton = new Button
        {
            Text = "安装服务（自启动）",
            Name = "_installButton",
            Location = new System.Drawing.Point(18, 55),
            Size     = new System.Drawing.Size(160, 36),
            UseVisualStyleBackColor = true
        };
        _installButton.Click += OnInstallServiceClick;

        _uninstallButton = new Button
        {
            Text = "卸载服务",
            Name = "_uninstallButton",
            Location = new System.Drawing.Point(184, 55),
            Size = new System.Drawing.Size(160, 36),
            UseVisualStyleBackColor = true
        };
        _uninstallButton.Click += OnUninstallServiceClick;

        _startButton = new Button
        {
            Text = "启动服务",
            Name = "_startButton",
            Location = new System.Drawing.Point(18, 99),
            Size     = new System.Drawing.Size(160, 36),
            UseVisualStyleBackColor = true
        };
        _startButton.Click += OnStartServiceClick;

        _stopButton = new Button
        {
            Text = "停止服务",
            Name = "_stopButton",
            Location = new System.Drawing.Point(184, 99),
            Size     = new System.Drawing.Size(160, 36),
            UseVisualStyleBackColor = true
        };
        _stopButton.Click += OnStopServiceClick;

        _serviceMessageLabel = new Label
        {
            Name = "_serviceMessageLabel",
            AutoSize = true,
            Location = new System.Drawing.Point(15, 154),
            Size = new System.Drawing.Size(0, 17)
        };

        _serviceTab.Controls.Add(_serviceInfoLabel);
        _serviceTab.Controls.Add(_installButton);
        _serviceTab.Controls.Add(_uninstallButton);
        _serviceTab.Controls.Add(_startButton);
        _serviceTab.Controls.Add(_stopButton);
        _serviceTab.Controls.Add(_serviceMessageLabel);

        // ==========================================================
        // MainForm 属性
        // ==========================================================
        _tabControl.Controls.Add(_configTab);
        _tabControl.Controls.Add(_statusTab);
        _tabControl.Controls.Add(_serviceTab);
        _tabControl.SelectedIndex = 0;

        _tabControl.ResumeLayout(false);
        _configTab.ResumeLayout(false);
        _configScrollPanel.ResumeLayout(false);
        _configButtonPanel.ResumeLayout(false);
        _configButtonPanel.PerformLayout();
        _fileSyncGroup.ResumeLayout(false);
        _fileSyncGroup.PerformLayout();
        _baiduGroup.ResumeLayout(false);
        _baiduGroup.PerformLayout();
        _dingTalkGroup.ResumeLayout(false);
        _dingTalkGroup.PerformLayout();
        _retentionAuthGroup.ResumeLayout(false);
        _retentionAuthGroup.PerformLayout();
        _mirrorGroup.ResumeLayout(false);
        _jobsGroup.ResumeLayout(false);
        _pollingIntervalNumeric.EndInit();
        _reconcileIntervalNumeric.EndInit();
        _maxRetriesNumeric.EndInit();
        _suppressWindowNumeric.EndInit();
        _localRetentionNumeric.EndInit();
        _logRetentionNumeric.EndInit();
        _maxAttemptsNumeric.EndInit();
        ((System.ComponentModel.ISupportInitialize)_mirrorGrid).EndInit();
        ((System.ComponentModel.ISupportInitialize)_jobsGrid).EndInit();
        _statusTab.ResumeLayout(false);
        _statusButtonPanel.ResumeLayout(false);
        _statusSplit.Panel1.ResumeLayout(false);
        _statusSplit.Panel2.ResumeLayout(false);
        _statusSplit.EndInit();
        _statusSplit.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)_eventsGrid).EndInit();
        ((System.ComponentModel.ISupportInitialize)_logsGrid).EndInit();

        // 顶级布局
        ((System.ComponentModel.ISupportInitialize)_logoPictureBox).EndInit();
        _brandPanel.ResumeLayout(false);

        Controls.Add(_tabControl);
        Controls.Add(_brandPanel);

        Name     = "MainForm";
        Text     = BaseTitle;
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new System.Drawing.Size(900, 600);
        StartPosition = FormStartPosition.CenterScreen;
        ResumeLayout(false);
    }
}
