/*
 * Loads the print-options panel's markup; the constructor adds no further setup.
 */
using NORRELIX.Widget;
using System.Windows;
using System.Windows.Controls;

namespace NORRELIX
{
    public partial class UC_PrintOptions : UserControl
    {
        public UC_PrintOptions()
        {
            InitializeComponent();     
        }
    }
}
