namespace VS802_Update.Cls
{
    /// <summary>
    /// A row of the update_history table. time is "yyyy-MM-dd HH:mm:ss" text and success "1" or
    /// "0".
    /// </summary>
    public class Update_history
    {
        public int id { get; set; }
        public string equip_type { get; set; }
        public string equip_number { get; set; }
        public string old_version { get; set; }
        public string new_version { get; set; }
        public string time { get; set; }
        public string success { get; set; }
    }
}
