/*
 * Holds one deserialised T in memory behind a lock. Read passes it to a delegate, Update changes
 * it and then saves, and Wipe resets it and deletes the file.
 */
using System.IO;
using Newtonsoft.Json;

namespace Shared.Host
{
    /// <summary>
    /// A value kept as one JSON file, read at start and written whole on every change. Reads and
    /// changes are serialised.
    /// </summary>
    public class JsonFile<T> where T : new()
    {
        private readonly object _lock = new object();
        private readonly string _path;
        private readonly bool _private;
        private T _value;

        public JsonFile(string path, bool isPrivate = false)
        {
            _path = path;
            _private = isPrivate;
            Reload();
        }

        /// <summary>
        /// Reads the file again, so an edited file applies.
        /// </summary>
        public void Reload()
        {
            lock (_lock)
            {
                // A missing file, or one whose JSON is null, gives a fresh T with its defaults.
                _value = File.Exists(_path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(_path)) ?? new T() : new T();
            }
        }

        public TResult Read<TResult>(System.Func<T, TResult> read)
        {
            lock (_lock)
            {
                return read(_value);
            }
        }

        public void Update(System.Action<T> update)
        {
            lock (_lock)
            {
                // If the delegate throws, Save is skipped, and any change it already made stays in
                // memory only.
                update(_value);
                Save();
            }
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            // A private file is first created empty and, on Unix, limited to owner read and write,
            // so its content is never written with wider permissions. A file that already exists
            // keeps its mode.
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
            File.WriteAllText(_path, JsonConvert.SerializeObject(_value, Formatting.Indented));
        }

        public void Wipe()
        {
            lock (_lock)
            {
                _value = new T();
                File.Delete(_path);
            }
        }
    }
}
