/*
 * Starts the WinForms application: it builds the service container, initializes the application
 * configuration, and then shows the main window only after first-run setup or a password login
 * succeeds. On first run, the setup dialog's password is hashed into an auth descriptor, which is
 * saved before a default config is written through a config manager made from the plaintext
 * password. On later runs, the stored descriptor drives the login gate, and the verified password
 * opens the stored config. Both paths pass the same plaintext password to the config manager,
 * license gate and update service factories, and inject the results into MainForm. A null result
 * from either path makes Main return without starting a message loop.
 */
using Core.Configuration;
using Core.Abstractions;
using Licensing.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Ui
{
    internal static class Program
    {
        /// <summary>
        /// Assigned once at the start of Main and read by both authentication paths; reading it
        /// before that assignment yields null despite the non-null annotation.
        /// </summary>
        public static IServiceProvider Services { get; private set; } = default!;

        [STAThread]
        static void Main()
        {
            // The container must exist before Authenticate, which resolves every dependency from
            // it.
            Services = UiCompositionRoot.Build();
            ApplicationConfiguration.Initialize();

            var mainForm = Authenticate();
            // Null covers a cancelled setup, a cancelled or failed login, an unreadable descriptor
            // and a config that failed to load; in every case the process just exits.
            if (mainForm == null)
            {
                return;
            }

            Application.Run(mainForm);
        }

        private static MainForm? Authenticate()
        {
            var descriptorStore = Services.GetRequiredService<AuthDescriptorStore>();
            var createConfigManager = Services.GetRequiredService<Func<string, IConfigManager>>();
            var createAuthGate = Services.GetRequiredService<Func<AuthConfig, IAuthGate>>();
            var passwordHasher = Services.GetRequiredService<IPasswordHasher>();
            var localStore = Services.GetRequiredService<ILocalStore>();
            var serviceInstaller = Services.GetRequiredService<IServiceInstaller>();

            // 第一次执行：没有认证描述文件 → 走向导（口令 + 失败上限），不允许进主窗口
            if (!descriptorStore.Exists())
            {
                return RunFirstTimeSetup(descriptorStore, createConfigManager, passwordHasher, localStore, serviceInstaller);
            }

            var descriptor = descriptorStore.Load();
            // The descriptor file exists but could not be loaded, so startup stops here instead of
            // falling back to the first-run wizard.
            if (descriptor == null)
            {
                MessageBox.Show("认证配置已损坏，无法启动。", "启动失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            var authGate = createAuthGate(descriptor);

            using var loginForm = new LoginForm(authGate);
            // Any result other than OK ends startup; TerminatedByMaxAttempts separates hitting the
            // attempt limit from a plain close, and only the former gets an explanatory message.
            if (loginForm.ShowDialog() != DialogResult.OK)
            {
                if (loginForm.TerminatedByMaxAttempts)
                {
                    MessageBox.Show("连续输入错误口令已达最大尝试次数，程序将退出。", "启动终止",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return null;
            }

            // VerifiedPassword is relied on to be set whenever the dialog returned OK; the
            // plaintext password, not the hash, feeds every factory below.
            var password = loginForm.VerifiedPassword!;
            var configManager = createConfigManager(password);
            AppConfig config;
            try
            {
                config = configManager.Load();
            }
            catch (FileNotFoundException)
            {
                config = UiCompositionRoot.CreateDefaultConfig(descriptor);
                configManager.Save(config);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"加载配置失败：{ex.Message}", "启动失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            // The license gate and update service factories are resolved twice: once to build
            // instances bound to this password, and once so MainForm holds the factories
            // themselves and can build new ones.
            return new MainForm(configManager, config, localStore, serviceInstaller, descriptorStore)
            {
                StartupPassphrase = password,
                PasswordHasher = passwordHasher,
                ConfigManagerFactory = createConfigManager,
                LicenseGate = Services.GetRequiredService<Func<string, ILicenseGate>>()(password),
                UpdateService = Services.GetRequiredService<Func<string, IUpdateService>>()(password),
                UpdateDownloader = Services.GetRequiredService<IUpdateDownloader>(),
                LicensingConfigStore = Services.GetRequiredService<LicensingConfigStore>(),
                LicenseGateFactory = Services.GetRequiredService<Func<string, ILicenseGate>>(),
                UpdateServiceFactory = Services.GetRequiredService<Func<string, IUpdateService>>()
            };
        }

        /// <summary>
        /// Reached only when no descriptor exists. The descriptor is saved before the config, so
        /// once this returns a form, every later launch takes the login path.
        /// </summary>
        private static MainForm? RunFirstTimeSetup(
            AuthDescriptorStore descriptorStore,
            Func<string, IConfigManager> configManagerFactory,
            IPasswordHasher passwordHasher,
            ILocalStore localStore,
            IServiceInstaller serviceInstaller)
        {
            using var setup = new SetupForm();
            if (setup.ShowDialog() != DialogResult.OK)
            {
                return null;
            }

            // Only the hash and the attempt limit are persisted in the descriptor; the plaintext
            // password stays in memory and reaches MainForm as StartupPassphrase.
            var passwordHash = passwordHasher.Hash(setup.Password);
            var descriptor = new AuthConfig(passwordHash, setup.MaxAttempts);
            descriptorStore.Save(descriptor);

            var config = UiCompositionRoot.CreateDefaultConfig(descriptor);
            var configManager = configManagerFactory(setup.Password);
            configManager.Save(config);

            // Same property set as in Authenticate, so MainForm receives identical dependencies
            // whichever path created it.
            return new MainForm(configManager, config, localStore, serviceInstaller, descriptorStore)
            {
                StartupPassphrase = setup.Password,
                PasswordHasher = passwordHasher,
                ConfigManagerFactory = configManagerFactory,
                LicenseGate = Services.GetRequiredService<Func<string, ILicenseGate>>()(setup.Password),
                UpdateService = Services.GetRequiredService<Func<string, IUpdateService>>()(setup.Password),
                UpdateDownloader = Services.GetRequiredService<IUpdateDownloader>(),
                LicensingConfigStore = Services.GetRequiredService<LicensingConfigStore>(),
                LicenseGateFactory = Services.GetRequiredService<Func<string, ILicenseGate>>(),
                UpdateServiceFactory = Services.GetRequiredService<Func<string, IUpdateService>>()
            };
        }
    }
}
