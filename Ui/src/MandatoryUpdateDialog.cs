/*
 * Shows a modal update prompt whose update button runs a caller-supplied async delegate, while a
 * marquee bar and status label report progress. During the call both buttons are disabled. A true
 * result sets DialogResult to OK, which closes the modal dialog. A false result or an exception
 * keeps the dialog open, shows a red error and relabels the update button for a retry. The exit
 * button carries DialogResult.Cancel, so the caller tells "update started" from "exit" by the
 * ShowDialog result.
 */
namespace Ui;

/// <summary>
/// 强制更新对话框：用户可选择「立即更新」或「退出」。
/// 显示更新提示与进度/结果；失败时切换为「重试」。
/// </summary>
public sealed class MandatoryUpdateDialog : Form
{
    /// <summary>
    /// Returns true once the update has been started; it is awaited on the UI thread in
    /// OnUpdateClick.
    /// </summary>
    private readonly Func<Task<bool>> _doUpdate;
    private readonly Label _statusLabel;
    private readonly ProgressBar _progress;
    private readonly Button _updateButton;
    private readonly Button _exitButton;

    public MandatoryUpdateDialog(string message, Func<Task<bool>> doUpdate, string secondaryButtonText = "退出")
    {
        // Rejecting null here lets OnUpdateClick invoke the delegate without a check.
        _doUpdate = doUpdate ?? throw new ArgumentNullException(nameof(doUpdate));

        Text = "软件更新";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(460, 210);

        // A borderless read-only multiline TextBox is used rather than a Label, so a long message
        // gets a vertical scroll bar within the fixed 60-pixel height.
        var msgLabel = new TextBox
        {
            Location = new Point(16, 18),
            Size = new Size(428, 60),
            Text = message,
            Multiline = true,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = SystemColors.Control,
            ScrollBars = ScrollBars.Vertical,
            TabStop = false
        };

        // Stays hidden until an update attempt; marquee style because the delegate reports no
        // numeric progress.
        _progress = new ProgressBar
        {
            Location = new Point(16, 86),
            Size = new Size(428, 16),
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 30,
            Visible = false
        };

        _statusLabel = new Label
        {
            AutoSize = false,
            Location = new Point(16, 108),
            Size = new Size(428, 40),
            ForeColor = Color.DimGray,
            Text = string.Empty
        };

        _updateButton = new Button { Text = "立即更新", Location = new Point(252, 162), Size = new Size(92, 34), UseVisualStyleBackColor = true };
        _updateButton.Click += OnUpdateClick;

        // DialogResult=Cancel 作为「退出」的语义，文字可由调用方指定。
        _exitButton = new Button { Text = secondaryButtonText, DialogResult = DialogResult.Cancel, Location = new Point(352, 162), Size = new Size(92, 34), UseVisualStyleBackColor = true };

        Controls.Add(msgLabel);
        Controls.Add(_progress);
        Controls.Add(_statusLabel);
        Controls.Add(_updateButton);
        Controls.Add(_exitButton);

        // Enter triggers the update; Esc maps to the exit button and thus to DialogResult.Cancel.
        AcceptButton = _updateButton;
        CancelButton = _exitButton;
    }

    private async void OnUpdateClick(object? sender, EventArgs e)
    {
        // Disabling both buttons prevents a second concurrent update and an exit while one is
        // running.
        _updateButton.Enabled = false;
        _exitButton.Enabled = false;
        _progress.Visible = true;
        _statusLabel.ForeColor = Color.DimGray;
        _statusLabel.Text = "正在下载并安装更新，请稍候…\n更新完成后程序会自动重启。";

        bool ok;
        try
        {
            ok = await _doUpdate();
        }
        catch (Exception ex)
        {
            ok = false;
            // The message is written here so the failure branch below can recognise and keep it.
            _statusLabel.Text = "更新出错：" + ex.Message;
        }

        // On success the dialog closes with OK; the caller then exits so the updater can restart the program.
        if (ok)
        {
            _statusLabel.ForeColor = Color.SeaGreen;
            _statusLabel.Text = "更新已开始，程序即将关闭并重启…";
            // Setting DialogResult on a modal form closes it, so the buttons are deliberately left
            // disabled.
            DialogResult = DialogResult.OK;
            return;
        }

        _progress.Visible = false;
        _statusLabel.ForeColor = Color.Firebrick;
        // With an exception, the label already starts with "更新出错" and keeps the exception text.
        // When the delegate returns false, the label still holds the progress text and is replaced
        // by the generic failure message.
        if (string.IsNullOrEmpty(_statusLabel.Text) || !_statusLabel.Text.StartsWith("更新出错"))
        {
            _statusLabel.Text = "更新失败，请点击「重试」，或联系厂商。";
        }
        _updateButton.Text = "重试";
        _updateButton.Enabled = true;
        _exitButton.Enabled = true;
    }
}
