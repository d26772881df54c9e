/*
 * The converters that UC_V2_MancheGrid.xaml uses as markup extensions: a bool to Visible/Collapsed,
 * and its inverse.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace NORRELIX.Helper.Converters
{
    public class BoolToVisibilityConverter : MarkupExtension, IValueConverter
    {
        /// <summary>
        /// Returning the converter itself lets XAML use it inline as a markup extension, with no
        /// resource entry needed.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider) => this;

        /// <summary>
        /// Only a boxed true counts as true, so null, false or a non-bool value all give Collapsed.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is true ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Both Hidden and Collapsed map back to false.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => value is Visibility.Visible;
    }

    public class BoolToInverseVisibilityConverter : MarkupExtension, IValueConverter
    {
        public override object ProvideValue(IServiceProvider serviceProvider) => this;

        /// <summary>
        /// Null or a non-bool value yields Visible here, the mirror of the converter above.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is true ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Only Visible maps back to false; Hidden and Collapsed give true.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => value is not Visibility.Visible;
    }
}
