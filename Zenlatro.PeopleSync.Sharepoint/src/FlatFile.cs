/*
 * Wraps System.IO calls for reading, writing, creating and deleting files, returning empty results
 * rather than failing when a file or folder is missing. Writes are serialized through a named
 * operating-system mutex, so writers using that name take turns. GetFileList walks a folder tree
 * recursively and records each file's last write time, keyed by its path.
 */
namespace Zenlatro.PeopleSync.Sharepoint
{
    public class FlatFile
    {
        public void WriteText(string filepath, string content)
        {
            // Because the mutex is named, every process on the machine that opens the same name
            // shares one lock; initiallyOwned false means it is only held once WaitOne returns.
            using (Mutex mutex = new Mutex(false, "Flat File Storage"))
            {
                mutex.WaitOne();
                try
                {
                    File.WriteAllText(filepath, content);
                }
                finally
                {
                    // Releasing in finally keeps an exception from WriteAllText from leaving the
                    // mutex held against other writers.
                    mutex.ReleaseMutex();
                }
            }
        }

        public string ReadText(string filepath)
        {
            string result = String.Empty;
            if (File.Exists(filepath))
            {
                result = File.ReadAllText(filepath);
            }
            return result;
        }

        public void CreateFolder(string filepath)
        {
            DirectoryInfo info = new DirectoryInfo(filepath);
            if (info.Exists == false)
            {
                Directory.CreateDirectory(info.Parent?.FullName);
            }
        }

        public void CreateFile(string filepath)
        {
            if (File.Exists(filepath) == false)
            {
                // File.Create returns an open stream; closing it at once leaves an empty file with
                // no handle kept open.
                File.Create(filepath).Close();
            }
        }

        public void DeleteFile(string filepath)
        {
            if (File.Exists(filepath))
            {
                File.Delete(filepath);
            }
        }

        public Dictionary<string, DateTime> GetFileList(string folder)
        {
            var fileList = new Dictionary<string, DateTime>();
            if (Directory.Exists(folder))
            {
                var allfiles = Directory.GetFiles(folder);
                foreach (var file in allfiles)
                {
                    // Keys are the paths as GetFiles returns them, which include the folder, so
                    // entries from different subfolders do not collide.
                    fileList.Add(file, System.IO.File.GetLastWriteTime(file));
                }
                var allfolders = Directory.GetDirectories(folder);
                foreach (var subfolder in allfolders)
                {
                    // Recursion merges each subfolder's entries into this one flat dictionary; a
                    // missing folder contributes an empty one.
                    GetFileList(subfolder).ToList().ForEach(x => { fileList.Add(x.Key, x.Value); });
                }
            }
            return fileList;
        }
    }
}
