namespace RUCS2017DatasourceExactOnline2022
{
    /// <summary>
    /// A division as offered for selection: its description and its code.
    /// </summary>
    public class DivisionItem
    {
        public string Name { get; set; }
        public string Division { get; set; }
    }
}
