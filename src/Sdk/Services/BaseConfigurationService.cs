using System.IO;
using Plugin.Sdk.Extensions;

namespace Plugin.Sdk.Services
{
    /// <summary>
    /// Keeps a settings object as JSON in a file named after its type in the plugin's folder.
    /// </summary>
    public class BaseConfigurationService<T> where T : new()
    {
        private readonly string _path = Path.Combine(Path.GetDirectoryName(typeof(T).Assembly.Location), typeof(T).Name + ".json");

        public BaseConfigurationService()
        {
            Config = File.Exists(_path) ? File.ReadAllText(_path).GetObjectFromJson<T>() : new T();
        }

        public T Config { get; set; }

        public void Save()
        {
            File.WriteAllText(_path, Config.ToJson());
        }
    }
}
