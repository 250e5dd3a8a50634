namespace VS802_Update
{
    /// <summary>
    /// The choices an upgrade runs with, from the window or, in PC-driven mode, from
    /// ManagerCenter.Config. Devleixing is the device type as two hex digits; Version_file the
    /// upgrade file's bare name, empty until one is chosen.
    /// </summary>
    public class UpdatePara
    {
        public int UpadateUpgrade_type;
        public string Devleixing = "";
        public string UpadateFilePath = "";
        public string Version_file = "";
        public bool BroadcastFlag;
        public bool BootloaderFlag;
        public bool RecoveryFlag;
    }
}
