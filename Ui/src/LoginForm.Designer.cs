namespace Ui;

partial class LoginForm
{
    /// <summary>
    /// 必需的设计器变量。
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// 清理所有正在使用的资源。
    /// </summary>
    /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Windows 窗体设计器生成的代码

    /// <summary>
    /// 设计器支持所需的方法 - 不要
    /// 使用代码编辑器修改此方法的内容。
    /// </summary>
    private void InitializeComponent()
    {
        _promptLabel = new System.Windows.Forms.Label();
        _passwordTextBox = new System.Windows.Forms.TextBox();
        _messageLabel = new System.Windows.Forms.Label();
        _okButton = new System.Windows.Forms.Button();
        _cancelButton = new System.Windows.Forms.Button();
        SuspendLayout();
        // 
        // _promptLabel
        // 
        _promptLabel.AutoSize = true;
        _promptLabel.Location = new System.Drawing.Point(12, 18);
        _promptLabel.Name = "_promptLabel";
        _promptLabel.Size = new System.Drawing.Size(80, 17);
        _promptLabel.Text = "请输入启动口令：";
        // 
        // _passwordTextBox
        // 
        _passwordTextBox.Location = new System.Drawing.Point(12, 42);
        _passwordTextBox.Name = "_passwordTextBox";
        _passwordTextBox.PasswordChar = '*';
        _passwordTextBox.Size = new System.Drawing.Size(348, 23);
        // 
        // _messageLabel
        // 
        _messageLabel.AutoSize = true;
        _messageLabel.ForeColor = System.Drawing.Color.Firebrick;
        _messageLabel.Location = new System.Drawing.Point(12, 75);
        _messageLabel.Name = "_messageLabel";
        _messageLabel.Size = new System.Drawing.Size(0, 17);
        _messageLabel.Text = "";
        // 
        // _okButton
        // 
        _okButton.Location = new System.Drawing.Point(204, 105);
        _okButton.Name = "_okButton";
        _okButton.Size = new System.Drawing.Size(75, 28);
        _okButton.Text = "确定";
        _okButton.UseVisualStyleBackColor = true;
        _okButton.Click += OnOkClick;
        // 
        // _cancelButton
        // 
        _cancelButton.Location = new System.Drawing.Point(285, 105);
        _cancelButton.Name = "_cancelButton";
        _cancelButton.Size = new System.Drawing.Size(75, 28);
        _cancelButton.Text = "取消";
        _cancelButton.UseVisualStyleBackColor = true;
        _cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        // 
        // LoginForm
        // 
        AcceptButton = _okButton;
        CancelButton = _cancelButton;
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
        ClientSize = new System.Drawing.Size(384, 146);
        Controls.Add(_promptLabel);
        Controls.Add(_passwordTextBox);
        Controls.Add(_messageLabel);
        Controls.Add(_okButton);
        Controls.Add(_cancelButton);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "LoginForm";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        Text = "启动认证";
        ResumeLayout(false);
        PerformLayout();
    }

    #endregion

    private System.Windows.Forms.Label _promptLabel;
    private System.Windows.Forms.TextBox _passwordTextBox;
    private System.Windows.Forms.Label _messageLabel;
    private System.Windows.Forms.Button _okButton;
    private System.Windows.Forms.Button _cancelButton;
}
