/*
 * Empties the folder the running executable sits in, after optionally ending a setup process. Main
 * reads a process id from the first argument, waits one second, and kills that process only if its
 * name is "setup" in any letter case. It then passes its own directory to DeleteFolder as both the
 * start folder and the root. DeleteFolder walks the entries recursively, deletes files except
 * those whose path contains the executable's file name, and removes each subfolder but not the
 * root. Progress and errors go to the console through Print.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;

namespace UninsetFiles
{
    class Program
    {
        static void Main(string[] args)
        {
            // With no argument the program exits without deleting anything.
            if (args.Length <= 0)
                return;
            Print(args[0]);
            Thread.Sleep(1000);
            var pid = -1;
            // A non-numeric argument leaves pid at 0, so no process is killed, but deletion still
            // runs.
            int.TryParse(args[0], out pid);
            if (pid > 0)
            {
                try
                {
                    // This throws for an unknown id; the catch below lets cleanup continue.
                    var setupproc = Process.GetProcessById(pid);
                    if (setupproc != null && setupproc.ProcessName.ToLower() == "setup")
                    {
                        Print("结束 " + setupproc.ProcessName);
                        setupproc.Kill();
                    }
                }
                catch(Exception e)
                {
                    Print(e.Message);
                }
            }

            var currentfile = Process.GetCurrentProcess().MainModule.FileName;
            // Passing the same directory as dir and rootFolder empties the top folder but keeps
            // the folder itself.
            DeleteFolder(Path.GetDirectoryName(currentfile), Path.GetFileName(currentfile), Path.GetDirectoryName(currentfile));
            Print("exit");
        }

        /// <summary>
        /// 删除所有文件和目录
        /// </summary>
        /// <param name="dir">文件夹全路径</param>
        private static void DeleteFolder(string dir, string excludename, string rootFolder)
        {
            if (!Directory.Exists(dir)) return;

            var entries = Directory.GetFileSystemEntries(dir);
            string file;
            for (int i = 0; i < entries.Length; i++)
            {
                file = entries[i];
                if (Directory.Exists(file)) //如果是目录，则递归删除
                {
                    DeleteFolder(file, excludename, rootFolder);
                }
                else //否则为文件， 则删除
                {
                    if (File.Exists(file))
                    {
                        // This is a substring match on the full path. With excludename
                        // "Uninset.exe", "Uninset.exe.config" is also kept.
                        if (file.IndexOf(excludename) >= 0)
                            continue;
                        try
                        {
                            Print("delete files " + file);
                            File.Delete(file);
                        }
                        catch (Exception ex)
                        {
                            Print(ex.Message);
                        }
                    }
                }
            }
            try
            {
                // Only subfolders are removed, recursively, together with anything still in them.
                if (dir != rootFolder)
                {
                    Print("delete dir " + dir);
                    Directory.Delete(dir, true);
                }
            }
            catch (Exception ex)
            {
                Print(ex.Message);
            }
        }

        static void Print(string str)
        {
            Console.WriteLine(str);
        }
    }
}
