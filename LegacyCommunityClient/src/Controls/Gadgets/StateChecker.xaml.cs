/*
 * Status indicator that switches between a progress element and an icon: SetInProgress shows
 * progress, and SetInState shows the outcome as a lime check or red cross, with a tooltip on the
 * card.
 */
using System.Windows.Controls;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace LegacyCommunityClient.Controls.Gadgets
{
    /// <summary>
    /// Interaction logic for StateChecker.xaml
    /// </summary>
    public partial class StateChecker : UserControl
    {
        public StateChecker()
        {
            InitializeComponent();
        }

        public void SetInProgress()
        {
            // Hidden rather than Collapsed keeps the icon's layout space reserved while the
            // progress element shows.
            icon.Visibility = System.Windows.Visibility.Hidden;
            progress.Visibility = System.Windows.Visibility.Visible;
        }

        public void SetInState(bool succeeded, string tooltip)
        {
            // The tooltip is set for both outcomes, so it always replaces the previous result's
            // text.
            card.ToolTip = tooltip;
            icon.Visibility = System.Windows.Visibility.Visible;
            progress.Visibility = System.Windows.Visibility.Hidden;
            if (succeeded)
            {
                icon.Foreground = new SolidColorBrush(Colors.Lime);
                icon.Kind = PackIconKind.Check;
            }
            else
            {
                icon.Foreground = new SolidColorBrush(Colors.Red);
                icon.Kind = PackIconKind.Close;
            }
        }
    }
}
