// Stand-in for PixiEditor.ColorPicker (package not served): PortableColorPicker with the
// SelectedColor that Pan_V2_Track.xaml binds and the Color channels that Pan_Sett sets.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ColorPicker
{
    public class PortableColorPicker : Control
    {
        public static readonly DependencyProperty SelectedColorProperty =
            DependencyProperty.Register(nameof(SelectedColor), typeof(Color), typeof(PortableColorPicker),
                new FrameworkPropertyMetadata(Colors.Black, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public PortableColorPicker() { Color = new ColorState(this); }

        public Color SelectedColor
        {
            get => (Color)GetValue(SelectedColorProperty);
            set => SetValue(SelectedColorProperty, value);
        }

        public ColorState Color { get; }

        /// <summary>The red, green and blue channels of SelectedColor.</summary>
        public class ColorState
        {
            private readonly PortableColorPicker owner;
            internal ColorState(PortableColorPicker owner) { this.owner = owner; }

            public double RGB_R { get => owner.SelectedColor.R; set => Set(value, null, null); }
            public double RGB_G { get => owner.SelectedColor.G; set => Set(null, value, null); }
            public double RGB_B { get => owner.SelectedColor.B; set => Set(null, null, value); }

            private void Set(double? r, double? g, double? b)
            {
                var c = owner.SelectedColor;
                owner.SelectedColor = System.Windows.Media.Color.FromArgb(c.A, (byte)(r ?? c.R), (byte)(g ?? c.G), (byte)(b ?? c.B));
            }
        }
    }
}
