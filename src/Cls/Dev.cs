/*
 * Maps device type codes, given as two-digit uppercase hex strings, to the DEV_TYPE enum, and
 * reads each member's Description attribute as its display name. Resolved codes are cached in a
 * shared concurrent dictionary, and a lock guards only the miss path. The IsDevLever methods each
 * resolve a code through that lookup and then test it against a fixed set of members. An unknown
 * code therefore makes them throw instead of returning false.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;

namespace VS802_Update.Cls
{
    public class Dev
    {
        #region Public Static Properties
        /// <summary>
        /// Holds only codes that resolved; misses are never stored, so each lookup of an unknown
        /// code rescans the enum under the lock. Because the field is public and mutable, entries
        /// added elsewhere are returned as they stand.
        /// </summary>
        public static ConcurrentDictionary<string, DEV_TYPE> DevDictionary = new ConcurrentDictionary<string, DEV_TYPE>();
        #endregion



        #region Private Static Fields.
        /// <summary>
        /// Serializes only the cache-miss path; cache hits read the dictionary without taking the
        /// lock.
        /// </summary>
        private static readonly object lock_devdc = new object();
        #endregion

        #region Public Methods
        /// <summary>
        /// Resolves a code such as "12" to DEV_GUARD (0x12) by formatting each enum value with "X2"
        /// and comparing the strings exactly, so matching is case-sensitive: "c1" fails while "C1"
        /// yields DEV_MTCARD. A code with no match throws ArgumentException whose message is the
        /// request text.
        /// </summary>
        public static DEV_TYPE GetDev_TypeByValueStr(string request)
        {
            if (!DevDictionary.ContainsKey(request))
            {
                lock (lock_devdc)
                {
                    // Checked again inside the lock because another thread may have added the code
                    // between the first check and acquiring the lock.
                    if (!DevDictionary.ContainsKey(request))
                    {
                        // Iterating the values as int works because DEV_TYPE has the default int
                        // underlying type.
                        foreach (int s in Enum.GetValues(typeof(DEV_TYPE)))
                        {
                            if (request == s.ToString("X2"))
                            {
                                DevDictionary.TryAdd(request, (DEV_TYPE)s);
                                return DevDictionary[request];
                            }
                        }

                    }
                    else
                    {
                        return DevDictionary[request];
                    }


                }

            }
            else
            {
                return DevDictionary[request];
            }
            // Reached only when no enum value formats to the request string.
            throw new ArgumentException(string.Format("{0}", request));
        }
        /// <summary>
        /// Finds the enum field named by the value's ToString and returns its Description text. A
        /// value with no named member, e.g. (DEV_TYPE)0x99, formats as "153", finds no field and
        /// yields an empty string; any exception does the same.
        /// </summary>
        public static string GetDev_TypeStr(DEV_TYPE request)
        {
            try
            {
                Type t = request.GetType();
                System.Reflection.FieldInfo fi = t.GetField(request.ToString());
                if (fi == null)
                {
                    return string.Empty;
                }
                DescriptionAttribute dscrAttr = (DescriptionAttribute)Attribute.GetCustomAttribute(fi, typeof(DescriptionAttribute));
                if (dscrAttr != null)
                {
                    return dscrAttr.Description;
                }
                return string.Empty;
            }
            catch
            {

                return string.Empty;
            }

        }
        /// <summary>
        /// Unlike the enum overload, an unrecognised code lets the ArgumentException from the
        /// lookup propagate instead of returning an empty string.
        /// </summary>
        public static string GetDev_TypeStr(string request)
        {
            DEV_TYPE type = GetDev_TypeByValueStr(request);
            return GetDev_TypeStr(type);
        }
        #endregion
        #region Public Enums

        /// <summary>
        /// Each member's value, formatted as two uppercase hex digits, is the code string accepted
        /// by GetDev_TypeByValueStr; the Description text is what GetDev_TypeStr returns.
        /// </summary>
        public enum DEV_TYPE
        {
            [Description("PC管理机")]
            DEV_PC = 0x11,
            [Description("管理机")]
            DEV_GUARD = 0x12,
            [Description("围墙机")]
            DEV_PERIMETERGATE = 0x13,
            [Description("联网刷卡头")]
            DEV_CARD = 0x14,
            [Description("IP摄像头")]
            DEV_IPCAMERA = 0x15,
            [Description("联网电源")]
            DEV_POWER = 0x16, //22,
            [Description("医疗智能护士站管理机")]
            DEV_MTGUARD = 0x41, //65,
            [Description("单元管理机")]
            DEV_GUARDUNIT = 0x31, //49,
            [Description("门口机")]
            DEV_DOORSTATION = 0X32, //50,
            [Description("单元刷卡头")]
            DEV_CARDUNIT = 0x34, //52
            [Description("电梯联动")]
            DEV_ELEVATOR = 0x35,
            [Description("单元电源")]
            DEV_POWERUINT = 0x36, //54,
            [Description("室内机")]
            DEV_INDOOESTATION = 0x61, //97,
            [Description("小门口机")]
            DEV_MINIOS = 0x62, //98,
            [Description("医疗智能病区门口机")]
            DEV_MTAREAOS = 0x42, //66,
            [Description("医疗智能病房门口机")]
            DEV_MTROOMOS = 0x81, //129,
            [Description("医疗智能电子床头卡")]
            DEV_MTCARD = 0xC1, //193,
            [Description("全部")]
            DEV_ALL = 0xff //255
        }

        /// <summary>
        /// True only for codes "12" through "16"; DEV_PC ("11") is excluded.
        /// </summary>
        public static bool IsDevLever1(string request)
        {
            DEV_TYPE dt = GetDev_TypeByValueStr(request);
            if (dt == DEV_TYPE.DEV_GUARD ||
                dt == DEV_TYPE.DEV_PERIMETERGATE ||
                dt == DEV_TYPE.DEV_CARD ||
                dt == DEV_TYPE.DEV_IPCAMERA ||
                dt == DEV_TYPE.DEV_POWER)
            {
                return true;
            }                        
            return false;
        }
        public static bool IsDevLever3(string request)
        {
            DEV_TYPE dt = GetDev_TypeByValueStr(request);
            // Covers 0x31, 0x32 and 0x34 to 0x36; no member has the value 0x33.
            if (dt == DEV_TYPE.DEV_GUARDUNIT ||
                dt == DEV_TYPE.DEV_DOORSTATION ||
                dt == DEV_TYPE.DEV_CARDUNIT ||
                dt == DEV_TYPE.DEV_ELEVATOR ||
                dt == DEV_TYPE.DEV_POWERUINT)
            {
                return true;
            }
            return false;
        }
        public static bool IsDevLever5(string request)
        {
            DEV_TYPE dt = GetDev_TypeByValueStr(request);
            if (dt == DEV_TYPE.DEV_INDOOESTATION ||
                dt == DEV_TYPE.DEV_MINIOS )
            {
                return true;
            }
            return false;
        }
        public static bool IsDevLever23(string request)
        {
            DEV_TYPE dt = GetDev_TypeByValueStr(request);
            if (dt == DEV_TYPE.DEV_MTCARD)
            {
                return true;
            }
            return false;
        }
        public static bool IsDevLever221(string request)
        {
            DEV_TYPE dt = GetDev_TypeByValueStr(request);
            if (dt == DEV_TYPE.DEV_MTROOMOS)
            {
                return true;
            }
            return false;
        }
        public static bool IsDevLever22(string request)
        {
            DEV_TYPE dt = GetDev_TypeByValueStr(request);
            // Matches the two members with values 0x42 and 0x41.
            if (dt == DEV_TYPE.DEV_MTAREAOS||
                dt == DEV_TYPE.DEV_MTGUARD)
            {
                return true;
            }
            return false;
        }

        #endregion



    }
}
