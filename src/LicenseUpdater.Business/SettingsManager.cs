/*
 * Persists one settings object per type `T` as JSON in a fixed subfolder of the roaming
 * application-data folder. The file is named after the type, so `AppSettings` maps to
 * `AppSettings.json`. The path is fixed at construction. Loading returns null when no file exists
 * yet, and saving creates the folder first.
 */
using LicenseUpdater.Business.Interfaces;
using Newtonsoft.Json;

namespace LicenseUpdater.Business
{
    public class SettingsManager<T> : ISettingsManager<T> where T : class
    {
        private const string _folder = "ObverelLicenseUpdater";

        private readonly string _filePath;

        public SettingsManager()
        {
            _filePath = GetLocalFilePath();
        }

        private static string GetLocalFilePath()
        {
            return GetLocalFilePath(typeof(T).Name + ".json");
        }
        private static string GetLocalFilePath(string fileName)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), _folder);
            return Path.Combine(folder, fileName);
        }

        public T? LoadSettings()
        {
            if (!File.Exists(_filePath)) { return null; }

            // Throws if the file exists but holds invalid JSON.
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(_filePath));
        }

        public void SaveSettings(T settings)
        {
            var serialized = JsonConvert.SerializeObject(settings);
            // Creating an existing directory is a no-op, so this is harmless after the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
            File.WriteAllText(_filePath, serialized);
        }
    }
}
