/*
 * A year and month in a period list, shown by PerStr as MM/yyyy.
 */
namespace SelraBex.Lib.DataModel
{
    public class PeriodDto
    {
        public int Year { get; set; }
        public int Month { get; set; }

        public string PerStr => Year == 0 && Month == 0 ? "Tümü" : $"{Month:00}/{Year}";
    }
}
