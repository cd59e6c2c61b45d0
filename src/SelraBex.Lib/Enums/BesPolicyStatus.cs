/*
 * Policy status codes one to eight, with Empty as zero, the value an unset field of this type
 * takes.
 */
namespace SelraBex.Lib.Enums
{
    public enum BesPolicyStatus
    {
        Empty = 0,
        AktifKatilimci = 1,
        Aktif = 2,
        Pasif = 3,
        GrupAktifKatilimciCocukHesabi = 4,
        Aliminda = 5,
        Hesaptanaktarildi = 6,
        GrupKatilimciPlanKaldirim = 7,
        BireyselEmeklilikTazminatinda = 8
    }
}
