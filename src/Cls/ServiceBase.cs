/*
 * Base for typed query services: the constructor calls SetITable first, then QueryMySql maps raw
 * SQL results through itable.
 */
using System.Collections.Generic;

namespace VS802_Update.Cls
{
    public abstract class ServiceBase<T>
    {
        protected ITable<T> itable;
        protected abstract void SetITable();

        public ServiceBase()
        {
            SetITable();
        }
        public virtual List<T> QueryMySql(string Cmdsql)
        {
            return ServiceWrap<T>.Get(itable, Cmdsql);
        }
    }
}
