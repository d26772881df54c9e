/*
 * Hosts a UserControl passed in by the caller, under a title of its choosing, and lets the user
 * move the window by dragging it with the left mouse button. The resize handlers take the drag
 * deltas a Thumb raises: each edge method checks its own minimum, and the corner methods chain two
 * edges. Closing sets DialogResult when the window runs modally and calls Close otherwise.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace NORRELIX
{
    /// <summary>
    /// Logica di interazione per Frm_PanOut.xaml
    /// </summary>
    public partial class Frm_PanOut : Window
    {
        public Frm_PanOut()
        {
            InitializeComponent();
        }



        /// <summary>
        /// Call after construction; each call adds another child to Dock_Main rather than replacing
        /// the one before.
        /// </summary>
        public void Init(string name_win,UserControl Pan) {
            this.Title = name_win;
            Dock_Main.Children.Add(Pan );
        }

        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DragMove();
        }


        /// <summary>
        /// Each edge checks its own minimum, so a corner drag can stop on one axis while the other
        /// keeps resizing.
        /// </summary>
        private void ResizeTopLeft(object sender, DragDeltaEventArgs e)
        {
            ResizeTop(sender, e);
            ResizeLeft(sender, e);
        }

        private void ResizeTopRight(object sender, DragDeltaEventArgs e)
        {
            ResizeTop(sender, e);
            ResizeRight(sender, e);
        }

        private void ResizeBottomLeft(object sender, DragDeltaEventArgs e)
        {
            ResizeBottom(sender, e);
            ResizeLeft(sender, e);
        }

        private void ResizeBottomRight(object sender, DragDeltaEventArgs e)
        {
            ResizeBottom(sender, e);
            ResizeRight(sender, e);
        }

        private void ResizeLeft(object sender, DragDeltaEventArgs e)
        {
            // Dragging left gives a negative change: with Width 400 and change -20, Width becomes
            // 420 and Left moves 20 left, so the right edge stays put.
            double xadjust = Width - e.HorizontalChange;
            // A step that would go below MinWidth is skipped whole, not clamped, so the window can
            // stop slightly above its minimum.
            if (xadjust >= MinWidth)
            {
                Left += e.HorizontalChange;
                Width = xadjust;
            }
        }

        private void ResizeRight(object sender, DragDeltaEventArgs e)
        {
            double xadjust = Width + e.HorizontalChange;
            if (xadjust >= MinWidth)
            {
                Width = xadjust;
            }
        }

        private void ResizeTop(object sender, DragDeltaEventArgs e)
        {
            // Mirrors ResizeLeft: Top moves by the change so the bottom edge stays fixed.
            double yadjust = Height - e.VerticalChange;
            if (yadjust >= MinHeight)
            {
                Top += e.VerticalChange;
                Height = yadjust;
            }
        }

        private void ResizeBottom(object sender, DragDeltaEventArgs e)
        {
            double yadjust = Height + e.VerticalChange;
            if (yadjust >= MinHeight)
            {
                Height = yadjust;
            }
        }


        private void Close_Click(object sender, RoutedEventArgs e) {
            // A window opened with ShowDialog closes by its DialogResult (true: Pan_V2_Race reads it
            // as confirmed); one opened with Show has none to set and is closed.
            if (System.Windows.Interop.ComponentDispatcher.IsThreadModal) this.DialogResult = true;
            else this.Close();
        }
    }
}
