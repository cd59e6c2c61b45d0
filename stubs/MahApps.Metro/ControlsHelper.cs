// Stand-in for MahApps.Metro: the attached property ControlsHelper.ContentCharacterCasing, kept on the control.
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
    public static class ControlsHelper
    {
        public static readonly DependencyProperty ContentCharacterCasingProperty =
            DependencyProperty.RegisterAttached("ContentCharacterCasing", typeof(CharacterCasing), typeof(ControlsHelper), new PropertyMetadata(CharacterCasing.Normal));

        public static CharacterCasing GetContentCharacterCasing(DependencyObject obj)
        {
            return (CharacterCasing)obj.GetValue(ContentCharacterCasingProperty);
        }

        public static void SetContentCharacterCasing(DependencyObject obj, CharacterCasing value)
        {
            obj.SetValue(ContentCharacterCasingProperty, value);
        }
    }
}
