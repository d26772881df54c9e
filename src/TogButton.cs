/*
 * The on/off switch of the qualifying, practice, race and settings panels. A click flips it before
 * the panel's own MouseLeftButtonDown handler runs, so that handler reads the new Toggled1; Init
 * sets the state without a click.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NORRELIX
{
    public class TogButton : Border
    {
        private readonly Border knob = new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(9), Background = Brushes.White };

        public bool Toggled1 { get; private set; }

        public TogButton()
        {
            Width = 44;
            Height = 22;
            CornerRadius = new CornerRadius(11);
            Padding = new Thickness(2);
            Child = knob;
            Init(false);
        }

        public void Init(bool on)
        {
            Toggled1 = on;
            knob.HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            Background = on ? Brushes.LimeGreen : Brushes.Gray;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (IsEnabled) Init(!Toggled1);
            base.OnMouseLeftButtonDown(e);
        }
    }
}
