// Stand-in for MaterialDesignThemes (package not served): PackIcon, its Kind and the kinds that
// NORRELIX names. It draws no glyph; it keeps the Kind that the program sets.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind
    {
        AlertCircle, ArrowDownBold, ArrowRight, ArrowTopBold, ArrowUpBold, Car, Close, CogRefresh, Flag,
        FlagCheckered, Numeric0CircleOutline, Numeric1CircleOutline, Numeric2CircleOutline,
        Numeric3CircleOutline, Numeric4CircleOutline, Numeric5CircleOutline, Numeric6CircleOutline,
        Numeric7CircleOutline, NumericOff, Pause, Play, Race, SerialPort, SkipNext, Timer, WindowMaximize,
        WindowMinimize
    }

    public class PackIcon : Control
    {
        public static readonly DependencyProperty KindProperty =
            DependencyProperty.Register(nameof(Kind), typeof(PackIconKind), typeof(PackIcon));

        public PackIconKind Kind
        {
            get => (PackIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }
    }
}
