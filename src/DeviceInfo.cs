namespace VS802_Update
{
    /// <summary>
    /// One device as its search reply describes it. dest_addr is the 6-byte address: the type
    /// byte, then the five bytes of the device number.
    /// </summary>
    public class DEVICE_BASE_INFO
    {
        public byte[] dest_addr;
        public string dev_model;
        public string hardware_version;
        public string software_version;
        public string mcu_version;
        public string dest_ip;
        public string mac;
        public string comments;
        public string sec_code;
        public string protocol;
    }

    /// <summary>
    /// A device to upgrade: version is the file's version, result the outcome of the upgrade.
    /// </summary>
    public class DEVICE_INFO : DEVICE_BASE_INFO
    {
        public string version;
        public bool result;
    }
}
