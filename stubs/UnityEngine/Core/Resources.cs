// Stand-in for Unity's Resources: finds only what the project ships under a Resources folder (src/Resources, copied
// beside the program): the art is a blank placeholder of the asked type when a file of that name is there, else null.
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        static string[] Files(string path)
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path) ?? "");
            if (!Directory.Exists(dir)) return Array.Empty<string>();
            var stem = Path.GetFileName(path);
            return Directory.GetFiles(dir).Where(f => stem == "" || Path.GetFileNameWithoutExtension(f) == stem).ToArray();
        }

        static T Placeholder<T>(string file) where T : Object
        {
            if (typeof(T).IsAbstract || typeof(Component).IsAssignableFrom(typeof(T))) return null;
            var o = (T)Activator.CreateInstance(typeof(T), true);
            o.name = Path.GetFileNameWithoutExtension(file);
            return o;
        }

        public static T Load<T>(string path) where T : Object => Files(path).Select(Placeholder<T>).FirstOrDefault(o => o != null);
        public static Object[] LoadAll(string path) => LoadAll<Object>(path);
        public static T[] LoadAll<T>(string path) where T : Object => Files(path).Select(Placeholder<T>).Where(o => o != null).ToArray();
    }
}
