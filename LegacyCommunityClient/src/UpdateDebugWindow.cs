/*
 * Builds a fixed-size window that lists the given status messages in a flow document, one
 * paragraph per message. Each paragraph begins with the message's time and type and is coloured by
 * its type. The window's content is a DialogPanel whose close button shuts the window. The list is
 * read once in the constructor, so messages added afterwards are not shown.
 */
using LegacyCommunityClient.Controls.Gadgets;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace LegacyCommunityClient
{
    /// <summary>
    /// Lists the update's status messages.
    /// </summary>
    public class UpdateDebugWindow : Window
    {
        public UpdateDebugWindow(List<StatusMessage> messages)
        {
            Title = "更新调试信息";
            Width = 720;
            Height = 480;

            var doc = new FlowDocument();
            foreach (var message in messages)
            {
                doc.Blocks.Add(new Paragraph(new Run($"[{message.Time:HH:mm:ss}] [{message.Type}] {message.Message}"))
                {
                    Foreground = BrushOf(message.Type)
                });
            }

            var panel = new DialogPanel();
            panel.SetContent(doc, "关闭");
            panel.close.Click += (sender, e) => Close();
            Content = panel;
        }

        private static Brush BrushOf(StatusMessageType type)
        {
            switch (type)
            {
                case StatusMessageType.GOOD: return Brushes.Green;
                case StatusMessageType.BAD: return Brushes.Red;
                case StatusMessageType.WARNING: return Brushes.DarkOrange;
                default: return Brushes.Black;
            }
        }
    }
}
