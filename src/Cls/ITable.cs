namespace VS802_Update.Cls
{
    /// <summary>
    /// Turns one row of a query into an object.
    /// </summary>
    public interface ITable<T>
    {
        T GetEquipmentByDr(System.Data.DataRow dr);
    }
}
