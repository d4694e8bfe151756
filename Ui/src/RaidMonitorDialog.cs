/*
 * Modal dialog that edits a RaidMonitorConfig: an on/off switch, a controller provider, an
 * optional command-line tool path and a polling interval entered in hours but stored in seconds.
 * Combo box rows line up index for index with the Providers array, and every handler maps the
 * selection back to a provider through that array. SyncEnabledState disables all inputs when
 * monitoring is off and disables the tool-path controls for providers that need no external tool.
 * The test button runs a real collection on a worker thread using the unsaved form values. Save
 * copies the form into Result and closes with OK; Cancel leaves Result at its disabled default.
 */
using Core.Configuration;
using Core.Domain;
using Core.Infrastructure;

namespace Ui
{
    public sealed class RaidMonitorDialog : Form
    {
        /// <summary>
        /// Position matters: entry i must describe combo item i added in the constructor, so a new
        /// provider needs its label inserted at the same index in both lists.
        /// </summary>
        private static readonly RaidProviderType[] Providers = new[]
        {
            RaidProviderType.IntelRstNative,
            RaidProviderType.IntelRstEvents,
            RaidProviderType.IntelVroc,
            RaidProviderType.DellPerc,
            RaidProviderType.HpeSmartArray,
            RaidProviderType.LsiMegaRaid,
            RaidProviderType.WindowsStorageSpaces
        };

        private readonly CheckBox _enabledCheck = new CheckBox();
        private readonly ComboBox _providerCombo = new ComboBox();
        private readonly TextBox _toolPathText = new TextBox();
        private readonly Button _detectButton = new Button();
        private readonly Button _browseButton = new Button();
        private readonly NumericUpDown _intervalHoursNumeric = new NumericUpDown();
        private readonly Button _testButton = new Button();
        private readonly Label _msgLabel = new Label();
        private readonly Button _saveButton = new Button();
        private readonly Button _cancelButton = new Button();

        /// <summary>
        /// Stays the disabled default unless Save is clicked, even when the dialog was opened with
        /// an existing config.
        /// </summary>
        public RaidMonitorConfig Result { get; private set; } = RaidMonitorConfig.CreateDisabled();

        public RaidMonitorDialog(RaidMonitorConfig? existing = null)
        {
            Text = "RAID 阵列监控配置（可选）";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(600, 360);
            Font = new Font("Microsoft YaHei UI", 9F);

            var description = new Label
            {
                Text = "并非每台服务器都适用。启用后将定期检测 RAID 阵列健康状态，一旦发现降级（如 RAID5 掉一块盘）或失效，会推送钉钉告警。",
                AutoSize = false,
                Location = new Point(20, 14),
                Size = new Size(560, 34),
                ForeColor = Color.DimGray
            };

            _enabledCheck.Text = "启用 RAID 监控";
            _enabledCheck.AutoSize = true;
            _enabledCheck.Location = new Point(20, 56);
            // Loading the existing config later fires this only if Checked actually changes, which
            // is why the constructor also calls SyncEnabledState explicitly at the end.
            _enabledCheck.CheckedChanged += (_, _) => SyncEnabledState();

            var providerLabel = new Label { Text = "硬件卡品牌 *", AutoSize = true, Location = new Point(20, 92) };
            _providerCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            _providerCombo.Location = new Point(20, 114);
            _providerCombo.Size = new Size(300, 25);
            // Same order as Providers; the index of each label selects the provider at that index.
            _providerCombo.Items.AddRange(new object[]
            {
                "Intel RST（驱动直读 / 免工具，推荐）",
                "Intel RST（事件日志 / 免工具）",
                "Intel RST / VROC（需 IAStorCLI/rstcli 工具）",
                "Dell PERC（戴尔阵列卡）",
                "HPE Smart Array（惠普阵列卡）",
                "LSI / Broadcom MegaRAID",
                "Windows 存储空间（软件 RAID）"
            });
            // 切换时清掉上一次的"检测成功/失败"提示，避免误导
            _providerCombo.SelectedIndexChanged += (_, _) =>
            {
                SetMessage(string.Empty, isError: false);
                // Providers differ in whether they need a tool, so the tool-path controls are
                // re-evaluated on every selection change.
                SyncEnabledState();
            };

            var pathLabel = new Label { Text = "工具路径（留空自动探测）", AutoSize = true, Location = new Point(20, 150) };
            _toolPathText.Location = new Point(20, 172);
            _toolPathText.Size = new Size(380, 25);

            _detectButton.Text = "自动探测";
            _detectButton.Location = new Point(408, 171);
            _detectButton.Size = new Size(80, 27);
            _detectButton.Click += OnDetectClick;

            _browseButton.Text = "浏览…";
            _browseButton.Location = new Point(496, 171);
            _browseButton.Size = new Size(80, 27);
            _browseButton.Click += OnBrowseClick;

            var intervalLabel = new Label { Text = "检测间隔（小时）", AutoSize = true, Location = new Point(20, 210) };
            _intervalHoursNumeric.Location = new Point(20, 232);
            _intervalHoursNumeric.Size = new Size(100, 25);
            _intervalHoursNumeric.DecimalPlaces = 1;
            _intervalHoursNumeric.Increment = 0.5m;
            // Allowed range is 0.1 to 168 hours in steps of 0.5; 0.1 hours becomes 360 seconds
            // when saved.
            _intervalHoursNumeric.Minimum = 0.1m;
            _intervalHoursNumeric.Maximum = 168m;
            // This default is overwritten when the constructor loads the existing or disabled
            // config below.
            _intervalHoursNumeric.Value = 6m;
            var intervalHint = new Label
            {
                Text = "RAID 状态变化不频繁，几小时检测一次即可（默认 6 小时）。",
                AutoSize = true,
                Location = new Point(140, 236),
                ForeColor = Color.DimGray
            };

            _testButton.Text = "立即检测";
            _testButton.Location = new Point(20, 270);
            _testButton.Size = new Size(100, 30);
            _testButton.Click += OnTestClick;
            _msgLabel.AutoSize = false;
            _msgLabel.Location = new Point(130, 268);
            _msgLabel.Size = new Size(450, 40);
            _msgLabel.ForeColor = Color.DimGray;

            _saveButton.Text = "保存";
            _saveButton.Size = new Size(90, 30);
            _saveButton.Location = new Point(380, 318);
            _saveButton.Click += OnSaveClick;

            _cancelButton.Text = "取消";
            _cancelButton.Size = new Size(90, 30);
            _cancelButton.Location = new Point(480, 318);
            _cancelButton.DialogResult = DialogResult.Cancel;

            Controls.AddRange(new Control[]
            {
                description, _enabledCheck, providerLabel, _providerCombo,
                pathLabel, _toolPathText, _detectButton, _browseButton,
                intervalLabel, _intervalHoursNumeric, intervalHint,
                _testButton, _msgLabel, _saveButton, _cancelButton
            });
            AcceptButton = _saveButton;
            CancelButton = _cancelButton;

            var current = existing ?? RaidMonitorConfig.CreateDisabled();
            _enabledCheck.Checked = current.Enabled;
            // IndexOf gives -1 for a provider missing from Providers; Math.Max turns that into 0,
            // so the first entry is selected rather than nothing.
            _providerCombo.SelectedIndex = Math.Max(0, Array.IndexOf(Providers, current.Provider));
            _toolPathText.Text = current.ToolPath;
            // Seconds become hours, e.g. 21600 gives 6; a non-positive interval falls back to 6
            // hours.
            var hours = current.PollingIntervalSeconds > 0 ? current.PollingIntervalSeconds / 3600m : 6m;
            // Clamped because assigning a Value outside Minimum..Maximum throws; e.g. 60 seconds
            // gives about 0.017 and is raised to 0.1, so saving turns it into 360 seconds.
            _intervalHoursNumeric.Value = Math.Min(Math.Max(hours, _intervalHoursNumeric.Minimum), _intervalHoursNumeric.Maximum);

            SyncEnabledState();
        }

        private RaidMonitorConfig CurrentConfig()
        {
            // Math.Max guards against SelectedIndex being -1, which would otherwise index the
            // array out of range.
            var provider = Providers[Math.Max(0, _providerCombo.SelectedIndex)];
            // Hours go back to whole seconds with rounding, e.g. 6.0 gives 21600 and 0.5 gives
            // 1800.
            var intervalSeconds = (int)Math.Round((double)_intervalHoursNumeric.Value * 3600d);
            return new RaidMonitorConfig(
                _enabledCheck.Checked,
                provider,
                _toolPathText.Text.Trim(),
                intervalSeconds);
        }

        /// <summary>
        /// Every provider except the three listed below needs a tool path.
        /// </summary>
        private bool ToolRequiredForSelected()
        {
            var provider = Providers[Math.Max(0, _providerCombo.SelectedIndex)];
            // 驱动直读、事件日志、Windows 存储空间这三种 provider 都不需要外部命令行工具
            return provider != RaidProviderType.IntelRstNative &&
                   provider != RaidProviderType.IntelRstEvents &&
                   provider != RaidProviderType.WindowsStorageSpaces;
        }

        private void SyncEnabledState()
        {
            // Only the checkbox itself and the dialog buttons stay usable when monitoring is off;
            // the tool controls also need a provider that uses a tool.
            var enabled = _enabledCheck.Checked;
            var toolRequired = ToolRequiredForSelected();
            _providerCombo.Enabled = enabled;
            _toolPathText.Enabled = enabled && toolRequired;
            _detectButton.Enabled = enabled && toolRequired;
            _browseButton.Enabled = enabled && toolRequired;
            _intervalHoursNumeric.Enabled = enabled;
            _testButton.Enabled = enabled;
        }

        private void OnBrowseClick(object? sender, EventArgs e)
        {
            using var dialog = new OpenFileDialog
            {
                Title = "选择 RAID 命令行工具",
                Filter = "可执行文件 (*.exe)|*.exe|所有文件 (*.*)|*.*"
            };
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                _toolPathText.Text = dialog.FileName;
            }
        }

        private void OnDetectClick(object? sender, EventArgs e)
        {
            var provider = Providers[Math.Max(0, _providerCombo.SelectedIndex)];
            // The text box changes only on success, so a manually entered path survives a failed
            // detection.
            var found = RaidToolLocator.TryLocate(provider);
            if (string.IsNullOrEmpty(found))
            {
                SetMessage("未在常见位置找到该品牌的命令行工具，请用「浏览…」手动指定，或确认已安装厂商管理工具。", isError: true);
                return;
            }
            _toolPathText.Text = found;
            SetMessage($"已找到工具：{found}", isError: false);
        }

        /// <summary>
        /// Disabling the button while the collection runs prevents overlapping tests; every
        /// exception from the collection is caught below, which matters in an async void handler.
        /// </summary>
        private async void OnTestClick(object? sender, EventArgs e)
        {
            _testButton.Enabled = false;
            var original = _testButton.Text;
            _testButton.Text = "检测中…";
            SetMessage("正在调用工具读取 RAID 状态，请稍候…", isError: false);

            // Controls are read here, on the UI thread; only the resulting config is passed to the
            // worker thread.
            var config = CurrentConfig();
            try
            {
                IReadOnlyList<RaidObservation> observations = await Task.Run(
                    () => new RaidStateProvider().Collect(config));

                if (observations.Count == 0)
                {
                    SetMessage("未读取到任何阵列信息。", isError: true);
                    return;
                }

                var first = observations[0];
                // Only the first volume is checked for Unknown; if it is Unknown, the whole test
                // is reported as failed even when later volumes have known states.
                if (first.State == RaidVolumeState.Unknown)
                {
                    SetMessage($"未能读取阵列状态：{first.Detail}", isError: true);
                    return;
                }

                // Lists every volume as name=state; only Degraded or Failed turn the message red,
                // while Normal, Rebuilding and later Unknown entries leave it green.
                var summary = string.Join("；", observations.Select(o =>
                    $"{o.VolumeName}={DescribeState(o.State)}"));
                var anyAbnormal = observations.Any(o =>
                    o.State == RaidVolumeState.Degraded || o.State == RaidVolumeState.Failed);
                SetMessage($"检测成功：{summary}", isError: anyAbnormal);
            }
            catch (Exception ex)
            {
                SetMessage($"检测失败：{ex.Message}", isError: true);
            }
            finally
            {
                _testButton.Text = original;
                // Restored from the checkbox rather than set to true, because the user can untick
                // monitoring while the test runs.
                _testButton.Enabled = _enabledCheck.Checked;
            }
        }

        private void OnSaveClick(object? sender, EventArgs e)
        {
            // No validation: a tool-requiring provider with an empty path is saved as is.
            Result = CurrentConfig();
            DialogResult = DialogResult.OK;
            Close();
        }

        private void SetMessage(string text, bool isError)
        {
            // An empty text with isError false is how the message is cleared.
            _msgLabel.ForeColor = isError ? Color.Firebrick : Color.ForestGreen;
            _msgLabel.Text = text;
        }

        /// <summary>
        /// Static and public, so it can label a provider without a dialog instance; an unlisted
        /// value falls back to its enum name.
        /// </summary>
        public static string DescribeProvider(RaidProviderType provider) => provider switch
        {
            RaidProviderType.IntelVroc => "Intel RST / VROC（工具）",
            RaidProviderType.IntelRstNative => "Intel RST（驱动直读）",
            RaidProviderType.IntelRstEvents => "Intel RST（事件日志）",
            RaidProviderType.DellPerc => "Dell PERC",
            RaidProviderType.HpeSmartArray => "HPE Smart Array",
            RaidProviderType.LsiMegaRaid => "LSI / Broadcom MegaRAID",
            RaidProviderType.WindowsStorageSpaces => "Windows 存储空间",
            _ => provider.ToString()
        };

        /// <summary>
        /// Unknown and any unlisted state share the fallback label.
        /// </summary>
        private static string DescribeState(RaidVolumeState state) => state switch
        {
            RaidVolumeState.Normal => "正常",
            RaidVolumeState.Degraded => "降级（已掉盘）",
            RaidVolumeState.Rebuilding => "重建中",
            RaidVolumeState.Failed => "失效",
            _ => "未知"
        };
    }
}
