/*
 * Firm of a group policy, with implicit values zero and one.
 */
namespace SelraBex.Lib.Enums
{
    public enum BesFirmType
    {
        Avivasa,
        KocAllianz
    }
}
