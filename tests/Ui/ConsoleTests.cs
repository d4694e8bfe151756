/*
 * Runs the Windows Forms console end to end through its real entry point and scripts each dialog
 * as it appears. Every test sets its own DBM_DATA_DIR, and the tests that need a license answer
 * also start a vendor server and save a licensing config. On each idle pass, RunConsole hands the
 * newest visible form to the next scripted step if it matches. Private controls and methods are
 * reached by reflection through Field and GetMethod. Results are checked after Main returns, in
 * the files written to the data folder.
 */
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using Core.Configuration;
using Core.Domain;
using Core.Infrastructure;
using Core.Security;
using Licensing.Models;
using Ui;

namespace Tests.Ui;

/// <summary>
/// Starts the console through Program.Main under Xvfb and plays the user's part on each window as it
/// opens (Application.Idle runs inside every modal loop).
/// </summary>
public class ConsoleTests
{
    /// <summary>
    /// Reads a private instance field by name; a wrong name throws rather than returning null.
    /// </summary>
    private static T Field<T>(object form, string name)
        => (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    /// <summary>Runs Program.Main; each step acts on the first open form it matches, in order.</summary>
    private static List<string> RunConsole(params (Func<Form, bool> Match, Action<Form> Act)[] steps)
    {
        // Collects "TypeName:Text" of each form a step acted on, for the callers' asserts.
        var seen = new List<string>();
        // Index of the next step; it only moves forward, so no step runs twice.
        var next = 0;
        void OnIdle(object? sender, EventArgs e)
        {
            // The last visible entry in OpenForms is taken as the newest form, such as a modal
            // dialog over the main window.
            var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
            // Idle passes with no match are skipped, so a step waits until its form is on top.
            if (form is null || next >= steps.Length || !steps[next].Match(form))
            {
                return;
            }

            seen.Add(form.GetType().Name + ":" + form.Text);
            // The index moves on before Act runs. Act may open a modal dialog, and that dialog's
            // Idle passes must already be matched against the following step.
            steps[next++].Act(form);
        }

        Application.Idle += OnIdle;
        try
        {
            // Invokes the console's parameterless entry point; this returns only when the
            // application's message loops have ended.
            typeof(MainForm).Assembly.EntryPoint!.Invoke(null, null);
        }
        finally
        {
            // Application.Idle is static, so the handler is removed even when Main throws, keeping
            // it out of later tests.
            Application.Idle -= OnIdle;
        }

        // Every step must have run; a form that never appeared fails here.
        Assert.Equal(steps.Length, next);
        return seen;
    }

    /// <summary>
    /// A step that matches any form of type T.
    /// </summary>
    private static (Func<Form, bool>, Action<Form>) On<T>(Action<T> act) where T : Form
        => (f => f is T, f => act((T)f));

    private static void TypeAndOk(Form form, params string[] texts)
    {
        // Text boxes are filled in the order they sit in Controls; any extra boxes keep their
        // text.
        var boxes = form.Controls.OfType<TextBox>().ToList();
        for (var i = 0; i < texts.Length; i++)
        {
            boxes[i].Text = texts[i];
        }

        // Clicks the first button whose text is 确定.
        form.Controls.OfType<Button>().First(b => b.Text is "确定").PerformClick();
    }

    /// <summary>
    /// All label texts joined with "|", used to find validation messages.
    /// </summary>
    private static string Message(Form form) => string.Join("|", form.Controls.OfType<Label>().Select(l => l.Text));

    /// <summary>
    /// Built on each use, so DataPaths is read after the test has set DBM_DATA_DIR.
    /// </summary>
    private static LicensingConfigStore LicensingStore => new(new AesConfigCipher(), DataPaths.LicensingConfigFile);

    /// <summary>Saves the licensing config that points the console at <paramref name="url"/>, as the licensing settings dialog does.</summary>
    private static void PointLicensingAt(string url, string password)
        => LicensingStore.Save(LicensingConfigStore.CreateDefault() with { ApiBaseUrl = url }, password);

    [Fact]
    public void FirstStartSetup_ThenLogin_WrongThenRight_AndEndAtLimit()
    {
        using var temp = new TempDir();
        using var vendor = new StubServer("vendor_server.py", "--packages", temp.Path);
        using var dataDir = new EnvironmentVariable("DBM_DATA_DIR", temp.Path);
        PointLicensingAt(vendor.Url, "pw-1");
        // The setup and login messages are copied out while the forms exist, for asserts after
        // Main returns.
        string? setupMessage = null, loginMessage = null;

        RunConsole(
            On<SetupForm>(f =>
            {
                // Mismatched entries leave the setup form open with a message.
                TypeAndOk(f, "pw-1", "pw-2");
                setupMessage = Message(f);
                // Sets the attempt limit to 2 before the matching entry.
                f.Controls.OfType<NumericUpDown>().Single().Value = 2;
                TypeAndOk(f, "pw-1", "pw-1");
            }),
            On<MainForm>(f => f.Close()));
        // Second start: setup is done, so a login form comes first.
        RunConsole(
            On<LoginForm>(f =>
            {
                // One wrong passphrase under a limit of 2 leaves one attempt.
                TypeAndOk(f, "bad");
                loginMessage = Message(f);
                TypeAndOk(f, "pw-1");
            }),
            On<MainForm>(f => f.Close()));
        // Third start: two wrong entries use up the limit, and a box titled 启动终止 appears instead
        // of the main window.
        var ended = RunConsole(
            On<LoginForm>(f =>
            {
                TypeAndOk(f, "bad");
                TypeAndOk(f, "bad");
            }),
            (f => f.Text == "启动终止", f => f.Close()));

        Assert.Contains("两次输入的口令不一致", setupMessage);
        Assert.Contains("还可尝试 1 次", loginMessage);
        // The box's class name is normalized so the assert holds whether it is MessageBoxForm or a
        // plain Form.
        Assert.Equal("Form:启动终止", ended[1].Replace("MessageBoxForm", "Form"));
        // The auth descriptor keeps the attempt limit but not the passphrase itself.
        var descriptor = File.ReadAllText(Path.Combine(temp.Path, "auth.json"));
        Assert.DoesNotContain("pw-1", descriptor);
        Assert.Equal(2, JsonDocument.Parse(descriptor).RootElement.GetProperty("MaxAttempts").GetInt32());
        // The encrypted config, opened with the passphrase chosen at setup, carries the same
        // limit.
        Assert.Equal(2, new ConfigManager(new AesConfigCipher(), Path.Combine(temp.Path, "config.enc"), "pw-1").Load().Auth.MaxAttempts);
    }

    [Fact]
    public void MainWindow_SavesAndReloadsConfig_AndListsEventsAndLogs()
    {
        using var temp = new TempDir();
        using var vendor = new StubServer("vendor_server.py", "--packages", temp.Path);
        using var dataDir = new EnvironmentVariable("DBM_DATA_DIR", temp.Path);
        PointLicensingAt(vendor.Url, "pw");
        // Seeds one event and one log before the console starts, so each grid has one known row.
        var store = new LocalStore(DataPaths.DatabaseFile);
        store.EnsureCreated();
        store.WriteEvent(new MonitoringEvent("e1", MonitoringEventType.FileSyncAlert, "File_Sync_Engine", DateTime.UtcNow, "{}", "FileSyncAlert|a.txt"));
        store.WriteLog(new LogEntry("l1", "Information", "File_Sync_Engine", "已启动", DateTime.UtcNow));
        string? banner = null;
        List<object>? events = null, logs = null;

        RunConsole(
            On<SetupForm>(f => TypeAndOk(f, "pw", "pw")),
            (f => f is MainForm { LicenseGate.Current: not null }, f =>
            {
                var main = (MainForm)f;
                banner = Field<Label>(main, "_licenseBannerLabel").Text;
                events = ((System.Collections.IEnumerable)Field<DataGridView>(main, "_eventsGrid").DataSource!).Cast<object>().ToList();
                logs = ((System.Collections.IEnumerable)Field<DataGridView>(main, "_logsGrid").DataSource!).Cast<object>().ToList();
                // Marks the console licensed so that the save below is allowed.
                main.UpdateLicenseStatus(new LicenseStatus(LicenseStatusKind.Licensed, null, 0, null));
                Field<TextBox>(main, "_sourceDirText").Text = "/data/source";
                Field<Button>(main, "_saveConfigButton").PerformClick();
                // Reload must discard this unsaved edit.
                Field<TextBox>(main, "_sourceDirText").Text = "edited, not saved";
                Field<Button>(main, "_reloadConfigButton").PerformClick();
                Assert.Equal("/data/source", Field<TextBox>(main, "_sourceDirText").Text);
                // Opens the change-password dialog modally. The next two steps act on it and its
                // confirmation inside that loop, and Close runs only after they return.
                Field<Button>(main, "_changePasswordButton").PerformClick();
                main.Close();
            }),
            On<ChangePasswordDialog>(f => TypeAndOk(f, "pw", "pw-new", "pw-new")),
            (f => f.Text == "登录密码已修改", f => f.Close()));

        // The banner read before forcing Licensed mentions 授权码.
        Assert.Contains("授权码", banner);
        Assert.Contains("FileSyncAlert|a.txt", events!.Single().ToString());
        Assert.Contains("已启动", logs!.Single().ToString());
        // After the password change the config opens with pw-new and still holds the saved source
        // folder.
        Assert.Equal("/data/source", new ConfigManager(new AesConfigCipher(), DataPaths.ConfigFile, "pw-new").Load().FileSync.SourceDir);
        // The licensing config was saved again under the new password with the same server URL.
        Assert.Equal(vendor.Url, LicensingStore.Load("pw-new")?.ApiBaseUrl);
    }

    [Fact]
    public void MainWindow_RefusesWrites_BeforeTheLicenceCheckAnswers()
    {
        using var temp = new TempDir();
        using var dataDir = new EnvironmentVariable("DBM_DATA_DIR", temp.Path);
        // Listens on a free loopback port but never answers, so the license check stays pending
        // while the console runs.
        var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        silent.Start();
        PointLicensingAt("http://127.0.0.1:" + ((System.Net.IPEndPoint)silent.LocalEndpoint).Port, "pw");
        bool? allowed = null, saveEnabled = null;

        try
        {
            RunConsole(
                On<SetupForm>(f => TypeAndOk(f, "pw", "pw")),
                On<MainForm>(main =>
                {
                    // Read while the check is still pending: saving must be disabled.
                    saveEnabled = Field<Button>(main, "_saveConfigButton").Enabled;
                    // Calls the private GuardWrite directly; it must refuse, and the 操作被拒绝 box it
                    // leads to is closed by the next step.
                    allowed = (bool)typeof(MainForm).GetMethod("GuardWrite", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(main, null)!;
                    main.Close();
                }),
                (f => f.Text == "操作被拒绝", f => f.Close()));
        }
        finally
        {
            // Stopped in finally so the port is released even when the run fails.
            silent.Stop();
        }

        Assert.False(saveEnabled);
        Assert.False(allowed);
    }

    [Fact]
    public void UpdateNow_HandsPackageToUpdater_AndConsoleExits()
    {
        using var temp = new TempDir();
        Directory.CreateDirectory(temp.File("packages"));
        File.WriteAllText(temp.File("packages/9.9.9.zip"), "package");
        using var vendor = new StubServer("vendor_server.py", "--packages", temp.File("packages"));
        using var dataDir = new EnvironmentVariable("DBM_DATA_DIR", temp.Path);
        PointLicensingAt(vendor.Url, "pw");
        // Updater folders that already exist in the temp folder, so the one made by this run can
        // be told apart.
        var staged = Directory.GetDirectories(Path.GetTempPath(), "DBM-Updater-*");

        // The vendor server offers 9.9.9, which is expected to arrive as a mandatory update.
        // Clicking 立即更新 must hand over to the updater and end Main.
        RunConsole(
            On<SetupForm>(f => TypeAndOk(f, "pw", "pw")),
            On<MandatoryUpdateDialog>(f => f.Controls.OfType<Button>().First(b => b.Text == "立即更新").PerformClick()));

        // Exactly one new updater folder must appear.
        var updater = Assert.Single(Directory.GetDirectories(Path.GetTempPath(), "DBM-Updater-*").Except(staged));
        // Finds the updater process by the folder path in its command line.
        var pgrep = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("pgrep", $"-f {updater}") { UseShellExecute = false, RedirectStandardOutput = true })!;
        // /proc/<pid>/cmdline separates arguments with NUL bytes; replacing them with spaces gives
        // one searchable line.
        var commandLine = File.ReadAllText($"/proc/{pgrep.StandardOutput.ReadLine()}/cmdline").Replace('\0', ' ');
        // The updater is stopped and its folder removed before asserting, so a failing assert
        // leaves nothing behind.
        System.Diagnostics.Process.Start("pkill", $"-f {updater}")!.WaitForExit();
        Directory.Delete(updater, true);
        Assert.Contains("--relaunch " + typeof(MainForm).Assembly.Location, commandLine);
        // The test process hosted Main, so its own id is the one passed as --pid.
        Assert.Contains("--pid " + Environment.ProcessId, commandLine);
    }
}
