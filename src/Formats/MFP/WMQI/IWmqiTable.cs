namespace IBM.XMS.Formats.MFP.WMQI
{
    /// <summary>
    /// A table carried in a WMQI message: rows of cells. The table is also an IList whose items are the rows (object[]).
    /// </summary>
    public interface IWmqiTable
    {
        int Count { get; }

        object this[int row, int column] { get; set; }

        void AddRow(object[] row);
    }
}
