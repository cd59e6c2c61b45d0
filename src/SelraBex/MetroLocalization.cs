using MahApps.Metro.Controls.Dialogs;

namespace SelraBex
{
    public static class MetroLocalization
    {
        /// <summary>
        /// Dialog buttons in Turkish.
        /// </summary>
        public static MetroDialogSettings DialogLocalizationSettings => new MetroDialogSettings
        {
            AffirmativeButtonText = "Tamam",
            NegativeButtonText = "İptal"
        };
    }
}
