/*
 * Hosts any user control as the sole content of a borderless, draggable window. Init sets the
 * title and docks the panel so it fills the space left under the close button. Closing works by
 * setting DialogResult, which WPF allows only on a window opened with ShowDialog.
 */
using SkiaSharp;
using NORRELIX.plot;
using NORRELIX;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Extensions;
using LiveChartsCore.SkiaSharpView.Drawing;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using LiveChartsCore.SkiaSharpView.WPF;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace NORRELIX
{
    /// <summary>
    /// Interaction logic for Frm_PanOut.xaml
    /// </summary>
    public partial class Frm_PanOut : Window
    {
        public Frm_PanOut()
        {
            InitializeComponent();
        }
        public void Init(string name_win, UserControl Pan)
        {
            this.Title = name_win;
            // WPF lets an element have only one parent, so Pan must not still be attached
            // elsewhere.
            Dock_Main.Children.Add(Pan);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // OnSourceInitialized runs once the native window handle exists, which the resize
            // setup needs.
            NativeResizeHelper.EnableNativeResize(this, thickness: 6);
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
