using System.IO;

namespace ADOFAIRenderer.Util
{
    internal static class FileUtil
    {
        /// <summary>Creates the folder and its parents; an existing folder is left as it is. True when it was created.</summary>
        public static bool CreateDirectory(string path)
        {
            if (Directory.Exists(path)) return false;
            Directory.CreateDirectory(path);
            return true;
        }
    }
}
