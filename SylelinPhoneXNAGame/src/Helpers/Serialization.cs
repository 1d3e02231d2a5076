/*
 * Saves and loads objects as XML with XmlSerializer. Writes go only to the app's isolated storage,
 * while reads come either from there or from files shipped in the title container. LoadOrExtract
 * and LoadIfExistsFromStorage look for a stored copy first. If there is none, they fall back to
 * the packaged file or to a new default instance, so once Save has written a name, later loads of
 * that name pick up the saved data.
 */
using System.IO;
using System.IO.IsolatedStorage;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;

namespace Sylelin.Phone.XNA.Game.Helpers
{
    public class Serialization
    {
        /// <summary>
        /// FileMode.Create replaces any existing file of that name, so each save writes the whole
        /// object anew.
        /// </summary>
        public static void Save<T>(string filename, T obj)
        {
            IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication();

            XmlWriterSettings settings = new XmlWriterSettings();
            // Output is indented and uses bare line-feed newlines.
            settings.Indent = true;
            settings.NewLineChars = "\n";

            using (Stream fs = storage.OpenFile(filename, FileMode.Create))
            {
                using (XmlWriter writer = XmlWriter.Create(fs, settings))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(T));
                    serializer.Serialize(writer, obj);
                }
            }
        }

        /// <summary>
        /// relativeFileName is a path inside the app package, and storagefile names the
        /// isolated-storage copy that takes priority over it when present.
        /// </summary>
        public static T LoadOrExtract<T>(string relativeFileName, string storagefile) where T : class
        {
            IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication();
            if (storage.FileExists(storagefile))
            {
                return LoadFromStorage<T>(storagefile);
            }
            else
            {
                return Load<T>(relativeFileName);
            }
        }

        public static T Load<T>(string relativeFileName) where T : class
        {
            using (Stream fs = TitleContainer.OpenStream(relativeFileName))
            {
                using (XmlReader reader = XmlReader.Create(fs))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(T));
                    return serializer.Deserialize(reader) as T;
                }
            }
        }

        /// <summary>
        /// Needs a parameterless constructor so that a missing file yields a default-constructed
        /// object rather than null.
        /// </summary>
        public static T LoadIfExistsFromStorage<T>(string storagefile) where T : class, new()
        {
            IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication();
            if (storage.FileExists(storagefile))
            {
                return LoadFromStorage<T>(storagefile);
            }
            else
            {
                return new T();
            }
        }

        /// <summary>
        /// Opens with FileMode.Open, which throws when the file is absent, so the callers above
        /// test FileExists first.
        /// </summary>
        public static T LoadFromStorage<T>(string storagefile) where T : class
        {
            IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication();

            using (Stream fs = storage.OpenFile(storagefile, FileMode.Open))
            {
                using (XmlReader reader = XmlReader.Create(fs))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(T));
                    return serializer.Deserialize(reader) as T;
                }
            }
        }
    }
}
