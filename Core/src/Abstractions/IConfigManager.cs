/*
 * Contract that loads and saves the whole application configuration as one object.
 */
using Core.Configuration;

namespace Core.Abstractions;

public interface IConfigManager
{
    AppConfig Load();

    void Save(AppConfig config);
}
