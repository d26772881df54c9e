// WORK IN PROGRESS: the race set-up panel, filled in by issue 6.
using System.Collections.Generic;
using System.Windows.Controls;

namespace NORRELIX
{
    public partial class Pan_V2_Start : UserControl
    {
        public enum PanelSet { Race, Relo, FromQual, FromNextHeat }

        public Pan_V2_Start(ref DockPanel dock, PanelSet set)
        {
            InitializeComponent();
        }

        public Pan_V2_Start(ref DockPanel dock, PanelSet set, List<DAT_Driver_in_Race> drivers, List<Heat> heats) : this(ref dock, set)
        {
        }
    }
}
