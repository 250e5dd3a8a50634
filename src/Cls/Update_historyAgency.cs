/*
 * Routes update-history listing, filtered queries, additions and pruning to one of two back ends
 * chosen by the DataMode app setting. Data.Update_historySv is used when the setting is "File" and
 * Update_historySv otherwise. Each method builds a new service object and passes its arguments and
 * result through unchanged, so all filtering, ordering and deletion rules live in those services.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
namespace VS802_Update.Cls
{
    /// <summary>
    /// 数据访问代理类，作用于不同的数据源
    /// </summary>
    public class Update_historyAgency : Update_historytBaseFactory
    {
        /// <summary>
        /// Captured when the agency is constructed. A missing setting gives null and falls to
        /// Update_historySv, and a changed setting only takes effect in a new instance.
        /// </summary>
        string mode = ConfigurationManager.AppSettings["DataMode"];
        public override List<Update_history> GetList()
        {
            if (mode == "File")
            {
                Data.Update_historySv s = new Data.Update_historySv();
                return s.GetList();
            }
            else {
                Update_historySv s = new Update_historySv();
                return s.GetList();
            }
           
        }
        /// <summary>
        /// All five filters are forwarded exactly as given. The combo-box index is not
        /// range-checked here, so its meaning is defined by the services.
        /// </summary>
        public override List<Update_history> GetListBy(string devTypeValue, string search_number, DateTime datetime1, DateTime datetime2 , int upgrade_result_comboboxSelectedIndex)
        {
            if (mode == "File")
            {
                Data.Update_historySv s = new Data.Update_historySv();
                return s.GetListBy(devTypeValue, search_number, datetime1, datetime2 , upgrade_result_comboboxSelectedIndex);
            }
            else {
                Update_historySv s = new Update_historySv();
                return s.GetListBy(devTypeValue, search_number, datetime1, datetime2 , upgrade_result_comboboxSelectedIndex);
            }
        }
        public override List<Update_history> GetListByEquip_type(string equip_type)
        {
            if (mode == "File")
            {
                Data.Update_historySv s = new Data.Update_historySv();
                return s.GetListByEquip_type(equip_type);
            }
            else {
                Update_historySv s = new Update_historySv();
                return s.GetListByEquip_type(equip_type);
            }
           
        }
        public override List<Update_history> GetListByEquip_number(string equip_number)
        {
            if (mode == "File")
            {
                Data.Update_historySv s = new Data.Update_historySv();
                return s.GetListByEquip_number(equip_number);
            }
            else {
                Update_historySv s = new Update_historySv();
                return s.GetListByEquip_number(equip_number);
            }
           
        }
        /// <summary>
        /// Unlike Del in the equipment agency, this returns the service's own boolean result to the
        /// caller.
        /// </summary>
        public override bool Del_exceed_5000_records()
        {
            if (mode == "File")
            {
                Data.Update_historySv s = new Data.Update_historySv();
                return s.Del_exceed_5000_records();
            }
            else {
                Update_historySv s = new Update_historySv();
                return s.Del_exceed_5000_records();
            }
        }
        /// <summary>
        /// Returns nothing, so no outcome of the service's Add reaches the caller.
        /// </summary>
        public override void Add(DEVICE_INFO dev_info)
        {
            if (mode == "File")
            {
                Data.Update_historySv s = new Data.Update_historySv();
                s.Add(dev_info);
            }
            else
            {
                Update_historySv s = new Update_historySv();
                s.Add(dev_info);
            }
        }
    }
}
