/*
 * Loads and saves one settings object of type T; loading may give null.
 */
namespace LicenseUpdater.Business.Interfaces;

public interface ISettingsManager<T> where T : class
{
    T? LoadSettings();

    void SaveSettings(T settings);
}
