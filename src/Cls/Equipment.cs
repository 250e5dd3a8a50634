namespace VS802_Update.Cls
{
    /// <summary>
    /// A row of the equipment table. equip_type is the type byte and equip_number the device
    /// number, both as hex text.
    /// </summary>
    public class Equipment
    {
        public int id { get; set; }
        public string equip_type { get; set; }
        public string equip_number { get; set; }
        public string equip_xinghao { get; set; }
        public string hardware_version { get; set; }
        public string software_version { get; set; }
        public string MCU_version { get; set; }
        public string IP { get; set; }
        public string MAC { get; set; }
        public string comments { get; set; }
        public string sec_code { get; set; }
        public string protocol { get; set; }
    }
}
