using System.IO;
using UnityEngine;

namespace Faussaire
{
    internal static class Resource
    {
        /// <summary>
        /// Resources.Load that falls back to the lower-case path when the given one is not found.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            // Resources.Load returns null rather than throwing on a miss, so the lower-case retry
            // runs only after the exact path fails.
            T result = Resources.Load<T>(path);
            if (result == null)
            {
                result = Resources.Load<T>(path.ToLowerInvariant());
            }
            return result;
        }

        /// <summary>
        /// Reads the bytes of a resource embedded in the plugin assembly.
        /// </summary>
        public static byte[] Embedded(string name)
        {
            using (Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream(name))
            {
                if (stream == null)
                {
                    // Throwing here gives an error that names the resource before CopyTo is
                    // reached with a null stream.
                    throw new FileNotFoundException("Embedded resource missing: " + name);
                }
                using (MemoryStream buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    return buffer.ToArray();
                }
            }
        }
    }
}
