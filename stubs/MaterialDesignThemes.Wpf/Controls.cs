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
    /// Shows the name of its kind as text, in its Foreground.
    /// </summary>
    public class PackIcon : TextBlock
    {
        private PackIconKind _Kind;

        public PackIcon()
        {
            Text = _Kind.ToString();
        }

        public PackIconKind Kind
        {
            get { return _Kind; }
            set { _Kind = value; Text = value.ToString(); }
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
