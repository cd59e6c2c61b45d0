namespace SelraBex.Lib.Enums
{
    /// <summary>
    /// Filter value of the main window; 1..8 are the numbers of BesPolicyStatus.
    /// </summary>
    public enum PolicyStatus
    {
        None = 0
    }
}
