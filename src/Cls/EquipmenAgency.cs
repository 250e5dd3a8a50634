/*
 * Routes equipment lookups, additions and deletion to one of two back ends chosen by the DataMode
 * app setting. When it is "File" each call goes to Data.EquipmentSv, otherwise to EquipmentSv. A
 * new service object is made for every call, and arguments and results pass through unchanged.
 */
using System.Collections.Generic;
using System.Configuration;
namespace VS802_Update.Cls
{
    /// <summary>
    /// 数据访问代理类，作用于不同的数据源
    /// </summary>
    public class EquipmenAgency : EquipmentBaseFactory
    {
        /// <summary>
        /// Read once per instance. The comparison is exact and case-sensitive, so any other value,
        /// or a missing setting (null), selects EquipmentSv.
        /// </summary>
        string mode = ConfigurationManager.AppSettings["DataMode"];
        public override List<Equipment> GetListByEquip_type(string equip_type)
        {
            if (mode == "File")
            {
                Data.EquipmentSv s = new Data.EquipmentSv();
                return s.GetListByEquip_type(equip_type);
            }
            else {
                EquipmentSv s = new EquipmentSv();
                return s.GetListByEquip_type(equip_type);
            }
           
        }
        public override List<Equipment> GetListByEquip_number(string equip_number)
        {
            if (mode == "File")
            {
                Data.EquipmentSv s = new Data.EquipmentSv();
                return s.GetListByEquip_number(equip_number);
            }
            else {
                EquipmentSv s = new EquipmentSv();
                return s.GetListByEquip_number(equip_number);
            }
        }
   
        /// <summary>
        /// Returns true whatever the chosen service's Del does, because that result is ignored.
        /// </summary>
        public override bool Del()
        {
            if (mode == "File")
            {
                Data.EquipmentSv s = new Data.EquipmentSv();
                s.Del();
            }
            else
            {
                EquipmentSv s = new EquipmentSv();
                s.Del();
            }
            return true;
        }
        public override void Add(DEVICE_BASE_INFO dev_info) 
        {
            if (mode == "File")
            {
                Data.EquipmentSv s = new Data.EquipmentSv();
                s.Add(dev_info);
            }
            else
            {
                EquipmentSv s = new EquipmentSv();
                s.Add(dev_info);
            }
        }
    }
}
