/*
 * Holds one DEV_TYPE value paired with a name, exposed as plain read-write properties over private
 * fields.
 */
using System;
using static VS802_Update.Cls.Dev;

namespace VS802_Update.Models
{
    public class DevTypeInfo
    {
        DEV_TYPE type_;
        String name_;
        public DEV_TYPE Type { get { return type_; } set { type_ = value; } }
        public String Name { get { return name_; } set { name_ = value; } }
    }
}
