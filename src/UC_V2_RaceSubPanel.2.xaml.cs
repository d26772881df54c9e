/*
 * Displays a titled value tile whose title, value text, value brush and value font size are
 * dependency properties. XAML can therefore bind or style these four properties, and the control's
 * own markup reads them. Each has a default that is used until it is set: "SENSOR", "0000", white
 * and 48.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NORRELIX
{
    /// <summary>
    /// Interaction logic for UC_V2_RaceSubPanel.xaml
    /// </summary>
    public partial class UC_V2_RaceSubPanel : UserControl
    {
        public UC_V2_RaceSubPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The default "SENSOR" comes from the PropertyMetadata and shows until TitleText is set or
        /// bound.
        /// </summary>
        public static readonly DependencyProperty TitleTextProperty =
        DependencyProperty.Register("TitleText", typeof(string), typeof(UC_V2_RaceSubPanel), new PropertyMetadata("SENSOR"));

        public static readonly DependencyProperty ContentTextProperty =
            DependencyProperty.Register("ContentText", typeof(string), typeof(UC_V2_RaceSubPanel), new PropertyMetadata("0000"));

        /// <summary>
        /// Defaults to white, which callers can replace, for example to colour a changed reading.
        /// </summary>
        public static readonly DependencyProperty ContentForegroundProperty =
            DependencyProperty.Register("ContentForeground", typeof(System.Windows.Media.Brush), typeof(UC_V2_RaceSubPanel), new PropertyMetadata(System.Windows.Media.Brushes.White));
        /// <summary>
        /// The metadata default must be a double literal such as 48.0, because the property type is
        /// double.
        /// </summary>
        public static readonly DependencyProperty ContentFontSizeProperty =
            DependencyProperty.Register("ContentFontSize", typeof(double), typeof(UC_V2_RaceSubPanel), new PropertyMetadata(48.0));
        /// <summary>
        /// These wrappers only call GetValue and SetValue. WPF bindings set the value directly, so
        /// any logic added here would be skipped by bindings.
        /// </summary>
        public string TitleText
        {
            get => (string)GetValue(TitleTextProperty);
            set => SetValue(TitleTextProperty, value);
        }

        public string ContentText
        {
            get => (string)GetValue(ContentTextProperty);
            set => SetValue(ContentTextProperty, value);
        }

        public Brush ContentForeground
        {
            get => (Brush)GetValue(ContentForegroundProperty);
            set => SetValue(ContentForegroundProperty, value);
        }
        public double ContentFontSize
        {
            get => (double)GetValue(ContentFontSizeProperty);
            set => SetValue(ContentFontSizeProperty, value);
        }
    }
}
