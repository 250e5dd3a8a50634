using System.IO;
using System.Linq;
using System.Windows;
using VS802_Update.Cls;

namespace VS802_Update
{
    /// <summary>
    /// Opens MainWindow. The management program starts the PC-driven mode with
    /// -pc local_ip upgrade_type language_type file_path equip_type number[,number...]
    /// and these parameters go into ManagerCenter.Config.
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            if (e.Args.Length == 7 && e.Args[0] == "-pc")
            {
                ManagerCenter.Config.PCUpdateFlag = true;
                ManagerCenter.Config.localIp = e.Args[1];
                ManagerCenter.Config.UpadateUpgrade_type = int.Parse(e.Args[2]);
                ManagerCenter.Config.UpadateLanguage_type = int.Parse(e.Args[3]);
                ManagerCenter.Config.UpadateFilePath = e.Args[4];
                ManagerCenter.Config.UpadateVersion_file = Path.GetFileName(e.Args[4]);
                ManagerCenter.Config.Updatelist = e.Args[6].Split(',')
                    .Select(number => new Equipment { equip_type = e.Args[5], equip_number = number }).ToList();
            }
            new MainWindow().Show();
        }
    }
}
