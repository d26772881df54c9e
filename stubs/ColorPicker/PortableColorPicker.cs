// Stand-in for PixiEditor.ColorPicker (package not served): PortableColorPicker with the
// SelectedColor that Pan_V2_Track.xaml binds and the Color channels that Pan_Sett sets. It draws
// SelectedColor as a swatch; a click opens the Windows Forms ColorDialog to pick a new one.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ColorPicker
{
    public class PortableColorPicker : Control
    {
        public static readonly DependencyProperty SelectedColorProperty =
            DependencyProperty.Register(nameof(SelectedColor), typeof(Color), typeof(PortableColorPicker),
                new FrameworkPropertyMetadata(Colors.Black, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsRender));

        public PortableColorPicker() { Color = new ColorState(this); }

        public Color SelectedColor
        {
            get => (Color)GetValue(SelectedColorProperty);
            set => SetValue(SelectedColorProperty, value);
        }

        public ColorState Color { get; }

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(new SolidColorBrush(SelectedColor), new Pen(Brushes.Gray, 1), new Rect(RenderSize));
        }

        // The press is handled here, so the hosting window (Frm_PanOut drags itself on a press)
        // does not start a move that swallows the release.
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            var c = SelectedColor;
            using var dialog = new System.Windows.Forms.ColorDialog { Color = System.Drawing.Color.FromArgb(c.R, c.G, c.B), FullOpen = true };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                SelectedColor = System.Windows.Media.Color.FromRgb(dialog.Color.R, dialog.Color.G, dialog.Color.B);
        }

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
