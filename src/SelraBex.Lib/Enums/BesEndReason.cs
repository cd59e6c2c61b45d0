/*
 * End reasons numbered one to five, with Empty as the zero default.
 */
namespace SelraBex.Lib.Enums
{
    public enum BesEndReason
    {
        Empty = 0,
        OtomatikKatilimci = 1,
        PlandanAyrilmaIstegi = 2,
        GrupKatilimciPlandanKaldirilma = 3,
        Olum = 4,
        DigerNedenler = 5
    }
}
