/*
 * Opens each command-line path as a serz file through the shared file manager, prints the returned
 * handle, then closes every file.
 */
using System;
using System.IO;

namespace RSBinTool
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Global.InitializeSettings();

            foreach (string fileName in args)
            {
                Console.WriteLine(fileName + ": " + Global.FileManager.OpenSerzFile(fileName, FileMode.Open));
            }
            Global.FileManager.CloseAllFiles();
        }
    }
}
