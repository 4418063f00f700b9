/*
 * Puts a flow document into the drawer's text viewer and can replace the close button's label.
 */
using System.Windows.Controls;
using System.Windows.Documents;

namespace LegacyCommunityClient.Controls.Gadgets
{
    /// <summary>
    /// Interaction logic for DrawerPanel.xaml
    /// </summary>
    public partial class DrawerPanel : UserControl
    {
        public DrawerPanel()
        {
            InitializeComponent();
        }

        public void SetText(FlowDocument doc, string closeText = "")
        {
            text.Document = doc;
            // Only the empty string is skipped; a null close text passes this check and sets the
            // button content to null.
            if (closeText != "")
            {
                close.Content = closeText;
            }
        }
    }
}
