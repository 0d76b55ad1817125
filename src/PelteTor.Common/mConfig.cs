/*
 * Keeps the root folder that every settings path is built from, and wraps XmlSerializer for
 * reading, writing and deep-copying objects. Reads return null and writes return false on failure
 * instead of throwing. Read errors are logged only when asked for, write errors always.
 * SetRootPath should run before anything builds paths from GetRootPath, because those paths are
 * otherwise based on the working directory at startup.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace PelteTor.Common
{
    public static class mConfig
    {
        /// <summary>
        /// Set when the class is first used, to the working directory at that moment.
        /// </summary>
        private static string _rootPath = Directory.GetCurrentDirectory();

        public static string GetRootPath()
        {
            return _rootPath;
        }

        /// <summary>
        /// sets the root folder and gives it the shipped default settings (UsrCfg) it lacks
        /// </summary>
        public static void SetRootPath(string path)
        {
            // Stored as an absolute path with forward slashes and no trailing slash, so callers
            // add "/SysCfg/..." and the like directly.
            _rootPath = Path.GetFullPath(path).Replace('\\', '/').TrimEnd('/');
            var shipped = Path.Combine(AppContext.BaseDirectory, "UsrCfg");
            // Copies only the top-level files shipped beside the executable. A file already
            // present under the root is kept, so user edits survive.
            foreach (var file in Directory.Exists(shipped) ? Directory.GetFiles(shipped) : [])
            {
                var dest = _rootPath + "/UsrCfg/" + Path.GetFileName(file);
                if (!File.Exists(dest))
                {
                    Directory.CreateDirectory(_rootPath + "/UsrCfg");
                    File.Copy(file, dest);
                }
            }
        }

        public static T XmlRead<T>(string path, bool logError = true)
        {
            // The null returned for a missing or unreadable file becomes null for a reference type
            // T.
            return (T)XmlRead(path, typeof(T), logError);
        }

        /// <summary>
        /// null when the file is missing or unreadable
        /// </summary>
        public static object XmlRead(string path, Type type, bool logError = true)
        {
            try
            {
                // A missing file is reported before any open is tried. Settings readers pass
                // logError false so that absence stays quiet.
                if (!File.Exists(path))
                {
                    if (logError)
                    {
                        Logger.Log.Error("File not found: " + path);
                    }
                    return null;
                }
                using (var stream = File.OpenRead(path))
                {
                    return new XmlSerializer(type).Deserialize(stream);
                }
            }
            catch (Exception ex)
            {
                if (logError)
                {
                    // The inner exception message is appended because XmlSerializer reports the
                    // actual parse problem there.
                    Logger.Log.Error(path + ": " + ex.Message + ex.InnerException?.Message);
                }
            }
            return null;
        }

        public static bool XmlWrite(string path, object obj, XmlSerializerNamespaces ns = null)
        {
            try
            {
                var dir = Path.GetDirectoryName(path);
                // GetDirectoryName returns an empty string for a bare file name, and then there is
                // no folder to create.
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // File.Create overwrites an existing file, so a save replaces the whole file.
                using (var stream = File.Create(path))
                {
                    // Serializes with the object's runtime type, so a derived object keeps its
                    // extra properties.
                    new XmlSerializer(obj.GetType()).Serialize(stream, obj, ns);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log.Error(path + ": " + ex.Message + ex.InnerException?.Message);
            }
            return false;
        }

        /// <summary>
        /// deep copy through XmlSerializer
        /// </summary>
        public static T Clone<T>(T obj)
        {
            // Null returns default immediately. Otherwise the object must be serializable as T,
            // and properties marked XmlIgnore are not copied.
            if (obj == null)
            {
                return default;
            }
            var serializer = new XmlSerializer(typeof(T));
            using (var stream = new MemoryStream())
            {
                serializer.Serialize(stream, obj);
                stream.Position = 0;
                return (T)serializer.Deserialize(stream);
            }
        }

        public static void CopyDirectory(string src, string dest)
        {
            Directory.CreateDirectory(dest);
            foreach (var file in Directory.GetFiles(src))
            {
                // Existing files at the destination are overwritten. The recursion below copies
                // subfolders at every depth.
                File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), true);
            }
            foreach (var dir in Directory.GetDirectories(src))
            {
                CopyDirectory(dir, Path.Combine(dest, Path.GetFileName(dir)));
            }
        }
    }
}
