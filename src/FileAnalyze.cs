/*
 * Prepares imported files. The Android variant makes sure temp\loader and temp\files exist under
 * MainWindow.baseDirectory, passes both to MainWindow.DeleteFolder, then copies the chosen file
 * into temp\files under its safe name.
 */
using System.Windows;
using System.Windows.Controls;

using Microsoft.Win32;
using System.Security.Cryptography;



namespace VS802_Update
{
    public abstract class FileAnalyze
    {
        public string import_file_name;//源文件名
        public string import_safefile_name;//安全的文件名  
        public abstract bool Aanalyze();
    }

    public class FileAnalyzeAndroid : FileAnalyze
    {
        public override bool Aanalyze()
        {
            System.IO.Directory.CreateDirectory(MainWindow.baseDirectory + "temp\\loader");
            System.IO.Directory.CreateDirectory(MainWindow.baseDirectory + "temp\\files");
            MainWindow.DeleteFolder(MainWindow.baseDirectory + "temp\\loader");
            MainWindow.DeleteFolder(MainWindow.baseDirectory + "temp\\files");
            // File.Copy throws if a file with that name is still there.
            System.IO.File.Copy(import_file_name, MainWindow.baseDirectory + "temp\\files\\" + import_safefile_name);
            return true;
        }
    }
}
