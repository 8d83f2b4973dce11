using System.IO;
using Newtonsoft.Json;

namespace Shared.Host
{
    /// <summary>
    /// A value kept as one JSON file, read at start and written whole on every change.
    /// </summary>
    public class JsonFile<T> where T : new()
    {
        private readonly string _path;
        private readonly bool _private;

        public JsonFile(string path, bool isPrivate = false)
        {
            _path = path;
            _private = isPrivate;
            Value = File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) ?? new T() : new T();
        }

        public T Value { get; private set; }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            if (_private && !File.Exists(_path))
            {
                using (File.Create(_path))
                {
                }
                if (!System.OperatingSystem.IsWindows())
                {
                    File.SetUnixFileMode(_path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                }
            }
            File.WriteAllText(_path, JsonConvert.SerializeObject(Value, Formatting.Indented));
        }

        public void Wipe()
        {
            Value = new T();
            File.Delete(_path);
        }
    }
}
