namespace ArchiMateExchange
{
    /// <summary>
    /// Messages for faulty lines of the exchange files; {0} is the ID of the item.
    /// </summary>
    internal static class CSVErrorStrings
    {
        public const string IncompleteRelationLine = "Incomplete relation, ID: {0}";
    }
}
