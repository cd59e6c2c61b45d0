/*
 * Byte-backed codes, starting at one, for two kinds of pension data.
 */
namespace SelraBex.Lib.Enums
{
    public enum BesDataType : byte
    {
        AutomaticEnrollment = 1,
        GroupPension = 2
    }
}
