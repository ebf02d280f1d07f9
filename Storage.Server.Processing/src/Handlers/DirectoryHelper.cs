/*
 * Extension method that deletes a directory recursively and creates it again, at most once per
 * process. Every later call returns at once, whatever path it passes.
 */
using System.IO;

namespace Storage.Server.Processing.Handlers
{
    public static class DirectoryHelper
    {
        private static object _sync = new object();
        private static bool _recreated = false;

        public static void Recreate(this string path)
        {
            if(_recreated)
                return;
            
            lock (_sync)
            {
                // This second check under the lock keeps two threads that both passed the first
                // check from wiping the directory twice.
                if (_recreated)
                    return;
                
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
                
                _recreated = true;
            }
        }
    }
}
