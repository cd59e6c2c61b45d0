namespace SelraBex.Lib.Enums
{
    /// <summary>
    /// Filter value of the main window; 1 and 2 are the numbers of BesDataType.
    /// </summary>
    public enum DataType
    {
        None = 0
    }
}
