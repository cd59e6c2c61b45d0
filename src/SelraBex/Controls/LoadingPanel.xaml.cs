/*
 * WPF overlay control whose visibility follows the IsLoading dependency property and which exposes
 * a message, a sub-message and a close command for binding. The property-changed callback on
 * IsLoading is the only code that shows or collapses the panel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SelraBex.Controls
{
    /// <summary>
    /// A panel over the window with a message and a progress bar, visible while IsLoading.
    /// </summary>
    public partial class LoadingPanel : UserControl
    {
        /// <summary>
        /// The callback runs only on a change, so the false default does not collapse the panel; it
        /// keeps its initial visibility until IsLoading is first set.
        /// </summary>
        public static readonly DependencyProperty IsLoadingProperty = DependencyProperty.Register(nameof(IsLoading), typeof(bool), typeof(LoadingPanel),
            new PropertyMetadata(false, (d, e) => ((LoadingPanel)d).Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));

        public static readonly DependencyProperty MessageProperty = DependencyProperty.Register(nameof(Message), typeof(string), typeof(LoadingPanel));

        public static readonly DependencyProperty SubMessageProperty = DependencyProperty.Register(nameof(SubMessage), typeof(string), typeof(LoadingPanel));

        /// <summary>
        /// This class never executes the command itself; it only holds it for binding.
        /// </summary>
        public static readonly DependencyProperty ClosePanelCommandProperty = DependencyProperty.Register(nameof(ClosePanelCommand), typeof(ICommand), typeof(LoadingPanel));

        public LoadingPanel()
        {
            InitializeComponent();
        }

        public bool IsLoading
        {
            // Bindings call GetValue and SetValue directly and skip these wrappers, so any logic
            // belongs in the metadata callback.
            get => (bool)GetValue(IsLoadingProperty);
            set => SetValue(IsLoadingProperty, value);
        }

        public string Message
        {
            get => (string)GetValue(MessageProperty);
            set => SetValue(MessageProperty, value);
        }

        public string SubMessage
        {
            get => (string)GetValue(SubMessageProperty);
            set => SetValue(SubMessageProperty, value);
        }

        public ICommand ClosePanelCommand
        {
            get => (ICommand)GetValue(ClosePanelCommandProperty);
            set => SetValue(ClosePanelCommandProperty, value);
        }
    }
}
