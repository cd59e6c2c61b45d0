/*
 * Stages of a file, from None through Waiting and Sent to Answered.
 */
namespace SelraBex.Lib.Enums
{
    public enum FileStatus
    {
        None = 0,
        Waiting = 1,
        Sent = 2,
        Answered = 3
    }
}
