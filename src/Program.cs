/*
 * Stops every running process with the name given as the first argument, extracts the zip archive
 * named by the second argument into the current working directory, then starts that program's
 * executable from the folder holding this assembly. Each entry path goes through GetEntryPath,
 * which rejects entries that resolve outside the working directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Reflection;

using ICSharpCode.SharpZipLib.Zip;

namespace Update
{
    static class Program
    {
        static void Main(string[] args)
        {
            // Fewer than two arguments throws IndexOutOfRangeException; the name is reused below
            // to build the executable to relaunch.
            string name = args[0];
            string zip = args[1];

            foreach (Process process in Process.GetProcessesByName(name))
            {
                // Kill returns without waiting for exit, so the pause after it gives the process
                // time to end before its files are overwritten.
                Thread.Sleep(3000);
                process.Kill();
                Thread.Sleep(3000);
            }

            ZipFile zipFile = new ZipFile(zip);

            string baseDir = Path.GetFullPath(Directory.GetCurrentDirectory());
            // The trailing separator stops the prefix check in GetEntryPath from accepting a
            // sibling folder, such as "C:\app2" against "C:\app".
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDir += Path.DirectorySeparatorChar;
            }

            foreach (ZipEntry entry in zipFile)
            {
                string targetPath = GetEntryPath(baseDir, entry.Name);
                // This runs before the directory check, so folders in the archive are created even
                // when empty.
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                if (entry.IsDirectory) continue;

                Stream zipStream = zipFile.GetInputStream(entry.ZipFileIndex);
                // FileMode.Create truncates any existing file of that name.
                Stream fileStream = new FileStream(targetPath, FileMode.Create, FileAccess.Write);

                byte[] data = new byte[4096];
                int size = 0;

                while ((size = zipStream.Read(data, 0, data.Length)) > 0)
                {
                    fileStream.Write(data, 0, size);
                }

                zipStream.Close();
                fileStream.Close();
            }

            zipFile.Close();

            Process.Start(GetFileInAppDirectory(name + ".exe"));                  
        }

        private static string GetEntryPath(string baseDir, string entryName)
        {
            // GetFullPath collapses ".." segments, so "..\x.dll" under "C:\app\" becomes
            // "C:\x.dll" and fails the prefix check.
            string fullPath = Path.GetFullPath(Path.Combine(baseDir, entryName));
            if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Archive entry lies outside the target folder: " + entryName);
            }
            return fullPath;
        }

        static string GetFileInAppDirectory(string relPath)
        {
	        // The relaunch path is built from this assembly's folder, which can differ from the
	        // working directory that received the files.
	        string curDir = Path.GetDirectoryName(new Uri(Assembly.GetCallingAssembly().GetName().CodeBase).LocalPath);

	        return Path.Combine(curDir, relPath);
        }
    }
}
