/*
 * Puts a flow document into the dialog's text viewer and can relabel its close button, which keeps
 * its current label unless a non-empty close text is given.
 */
using System.Windows.Controls;
using System.Windows.Documents;

namespace LegacyCommunityClient.Controls.Gadgets
{
    /// <summary>
    /// Interaction logic for DialogPanel.xaml
    /// </summary>
    public partial class DialogPanel : UserControl
    {
        public DialogPanel()
        {
            InitializeComponent();
        }

        public void SetContent(FlowDocument doc, string closeText = "")
        {
            text.Document = doc;
            // Null and empty both leave the close button's content as it was.
            if (!string.IsNullOrEmpty(closeText))
            {
                close.Content = closeText;
            }
        }
    }
}
