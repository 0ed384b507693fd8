using System;
using System.IO;
using System.Linq;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// File operations on a folder and a file name.
    /// </summary>
    public static class SOLNOTECFile
    {
        #region Methods

        public static void EnsureDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Names of the files in folder that match pattern.
        /// </summary>
        public static string[] List(string folder, string pattern)
        {
            return Directory.GetFiles(folder, pattern).Select(Path.GetFileName).ToArray();
        }

        public static bool Exists(string folder, string name)
        {
            return File.Exists(Path.Combine(folder, name));
        }

        /// <summary>
        /// Writes a file whole: the text goes to a temporary file that then replaces it.
        /// </summary>
        public static void WriteAtomic(string folder, string name, string text)
        {
            string path = Path.Combine(folder, name), temporary = path + ".tmp";
            File.WriteAllText(temporary, text);
            File.Move(temporary, path, true);
        }

        public static void Delete(string folder, string name)
        {
            File.Delete(Path.Combine(folder, name));
        }

        #endregion
    }
}
