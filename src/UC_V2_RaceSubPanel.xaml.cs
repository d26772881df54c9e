/*
 * Shows a title above a large content text inside a grey-bordered black box. The four dependency
 * properties feed the XAML labels through bindings to the UserControl ancestor, so setting a
 * property updates its label.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NORRELIX
{
    /// <summary>
    /// Sub-panel for a lane that shows a title and a content text.
    /// </summary>
    public partial class UC_V2_RaceSubPanel : UserControl
    {
        public UC_V2_RaceSubPanel()
        {
            InitializeComponent();
        }

        // ── Dependency properties ──────────────────────────────────────────
        public static readonly DependencyProperty TitleTextProperty =
            DependencyProperty.Register(it.rr.gE(), typeof(string), typeof(UC_V2_RaceSubPanel), new PropertyMetadata(it.rr.ge()));
        /// <summary>
        /// Text of the top label.
        /// </summary>
        public string TitleText
        {
            get => (string)GetValue(TitleTextProperty);
            set => SetValue(TitleTextProperty, value);
        }

        public static readonly DependencyProperty ContentTextProperty =
           DependencyProperty.Register(it.rr.gF(), typeof(string), typeof(UC_V2_RaceSubPanel), new PropertyMetadata(it.rr.gf()));
        /// <summary>
        /// Main text, shown centred in the rest of the panel.
        /// </summary>
        public string ContentText
        {
            get => (string)GetValue(ContentTextProperty);
            set => SetValue(ContentTextProperty, value);
        }

        /// <summary>
        /// Content text defaults to a white brush.
        /// </summary>
        public static readonly DependencyProperty ContentForegroundProperty =
            DependencyProperty.Register(it.rr.gG(), typeof(Brush), typeof(UC_V2_RaceSubPanel), new PropertyMetadata(Brushes.White));
        public Brush ContentForeground
        {
            get => (Brush)GetValue(ContentForegroundProperty);
            set => SetValue(ContentForegroundProperty, value);
        }

        /// <summary>
        /// Content font size defaults to 48, much larger than the title's fixed 20.
        /// </summary>
        public static readonly DependencyProperty ContentFontSizeProperty =
            DependencyProperty.Register(it.rr.gg(), typeof(double), typeof(UC_V2_RaceSubPanel), new PropertyMetadata(48.0));
        public double ContentFontSize
        {
            get => (double)GetValue(ContentFontSizeProperty);
            set => SetValue(ContentFontSizeProperty, value);
        }
    }
}
