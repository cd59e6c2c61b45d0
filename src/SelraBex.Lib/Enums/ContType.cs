namespace SelraBex.Lib.Enums
{
    /// <summary>
    /// Filter value of the main window: 1 employee contribution, 2 employer contribution (bes_data.cont_type).
    /// </summary>
    public enum ContType
    {
        None = 0
    }
}
