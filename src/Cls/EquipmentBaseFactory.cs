using System.Collections.Generic;

namespace VS802_Update.Cls
{
    /// <summary>
    /// What every store of the device list offers.
    /// </summary>
    public abstract class EquipmentBaseFactory
    {
        public abstract List<Equipment> GetListByEquip_type(string equip_type);
        public abstract List<Equipment> GetListByEquip_number(string equip_number);
        public abstract bool Del();
        public abstract void Add(DEVICE_BASE_INFO dev_info);
    }
}
