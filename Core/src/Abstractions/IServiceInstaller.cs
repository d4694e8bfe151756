namespace Core.Abstractions;

public interface IServiceInstaller
{
    /// <summary>
    /// Never throws: a failed query gives <see cref="ServiceStatusInfo.Unknown"/>.
    /// </summary>
    ServiceStatusInfo QueryStatus();

    /// <summary>
    /// Installs for automatic start; a null account runs it as Local System. Throws on failure.
    /// </summary>
    void Install(string? account, string? password);

    void Uninstall();

    void Start();

    void Stop();
}
