// Stand-in for MaterialDesignThemes (Material Design in XAML), which no registry here serves. It
// holds only the controls that the client's XAML and code use, as plain WPF controls with no theme.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind
    {
        Play, Check, Close, Timer, Gamepad, Cog
    }

    public enum PopupBoxPlacementMode
    {
        BottomAndAlignRightEdges
    }

    /// <summary>
    /// Shows its content.
    /// </summary>
    public class Card : ContentControl
    {
    }

    /// <summary>
    /// Shows its content.
    /// </summary>
    public class Chip : ContentControl
    {
    }

    /// <summary>
    /// Shows the name of its kind as text, in its Foreground, scaled to fit its size.
    /// </summary>
    public class PackIcon : ContentControl
    {
        private readonly TextBlock _Text = new TextBlock();
        private PackIconKind _Kind;

        public PackIcon()
        {
            Content = new Viewbox { Child = _Text };
            Kind = _Kind;
        }

        public PackIconKind Kind
        {
            get { return _Kind; }
            set { _Kind = value; _Text.Text = value.ToString(); }
        }
    }

    /// <summary>
    /// Opens its content on a click.
    /// </summary>
    public class PopupBox : Expander
    {
        public PopupBoxPlacementMode PlacementMode { get; set; }
    }
}
