/*
 * Shows one heat's driver slots in a ListBox bound to DrvItems, with the control as its own data
 * context, and reports user actions to the host through ExecuteAction or NotifyDriverIndex.
 * Dragging starts from the car-number text of a filled slot. Dropping hit-tests the target slot
 * and looks for the source heat among the sibling controls in the enclosing WrapPanel. It then
 * moves or swaps DAT_Driver_in_Race objects between slots, rewriting Starting_Lane and
 * Starting_Session from the slot index and each heat's Title. Edit, remove, double-click and
 * close-heat only raise events, and the per-slot actions skip slots whose ID is -1.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace NORRELIX
{
    /// <summary>
    /// Logique d'interaction pour UC_V2_MancheGrid.xaml
    /// </summary>
    public partial class UC_V2_MancheGrid : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Defaults to false; it is a dependency property so it can be bound or styled from XAML.
        /// </summary>
        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(
            nameof(IsReadOnly),
            typeof(bool),
            typeof(UC_V2_MancheGrid),
            new PropertyMetadata(false)
        );
        public bool IsReadOnly
        {
            get => (bool)GetValue(IsReadOnlyProperty);
            set => SetValue(IsReadOnlyProperty, value);
        }

        #region Events
        /// <summary>
        /// Action carries the name of an NORRELIX_Short_DriverList.OpAction member, so the host compares
        /// strings rather than enum values.
        /// </summary>
        public event EventHandler<DriverListEventArgs>? ExecuteAction;
        /// <summary>
        /// Carries the slot's index in DrvItems, not a driver ID.
        /// </summary>
        public event EventHandler<int>? NotifyDriverIndex;
        public class DriverListEventArgs : EventArgs
        {
            public int DriverID { get; set; }
            public string Action { get; set; }
            public int NewLane { get; set; }
            public int NewHeat { get; set; }
        }
        #endregion

        #region Properties
        private int _title;

        /// <summary>
        /// Holds the heat number. It is written into Starting_Session on drops and sent as DriverID
        /// when the heat is closed. Setting the same value again raises no PropertyChanged.
        /// </summary>
        public int Title
        {
            get => _title;
            set
            {
                if (_title != value)
                {
                    _title = value;
                    OnPropertyChanged(nameof(Title));
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public ObservableCollection<LbxDireverItem> DrvItems { get; set; } = [];

        public Brush BorderColor { get;set; }  = Brushes.White;
        #endregion

        #region DragnDrop
        public UC_V2_MancheGrid()
        {
            InitializeComponent();
            // Set after InitializeComponent so that {Binding DrvItems} in the XAML resolves
            // against this control and not against the DataContext attribute in the markup.
            this.DataContext = this;
        }

        private void List_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // The drag only begins while the left button is held, so plain hovering never starts
            // one.
            if (e.LeftButton != MouseButtonState.Pressed)
                return;

            if (sender is not ListBox list)
                return;

            // 1) Abort drag if currently over a Button (only check if the source is a DependencyObject)
            DependencyObject? original = e.OriginalSource as DependencyObject;
            DependencyObject? current = original;
            // Walks from the hit element up to the root. Any Button ancestor, such as the Edit and
            // Remove icons, cancels the drag so their clicks still work.
            while (current != null)
            {
                if (current is Button)
                    return;
                current = VisualTreeHelper.GetParent(current);
            }
            // 2) Abort if not over a list item
            if (list.ContainerFromElement(original) is not ListBoxItem)
                return;

            // 3) Locate the underlying LbxDireverItem
            LbxDireverItem? dragItem = null;
            // If source is TextBlock
            if (e.OriginalSource is TextBlock tb && tb.DataContext is LbxDireverItem li && tb.Name == "MainTextBlock")
            {
                // The item is read from the ListBoxItem container's DataContext, not from the
                // TextBlock, so only the car-number column of a real row can start a drag.
                dragItem = (list.ContainerFromElement(e.OriginalSource as DependencyObject) as ListBoxItem)?.DataContext as LbxDireverItem;
            }

            // 4) Only start drag if we found a valid LbxDireverItem
            if (dragItem != null && !string.IsNullOrEmpty(dragItem.Name))
                DragDrop.DoDragDrop(list, dragItem, DragDropEffects.Move);
        }
        private void List_Drop(object sender, DragEventArgs e)
        {
            if (sender is not ListBox targetList) return;

            // 1) Extract dragged LbxDireverItem
            var data = e.Data.GetData(typeof(LbxDireverItem));
            // Only LbxDireverItem payloads are accepted. Drops of any other data end here without
            // changes.
            if (data is not LbxDireverItem dragged) return;

            // 2) Determine the drop target item
            LbxDireverItem? target = null;
            // Finds the slot under the cursor by testing the drop point, converted to each
            // container's coordinates, against that container's descendant bounds. Items without a
            // generated container are skipped.
            foreach (object item in targetList.Items)
            {
                if (targetList.ItemContainerGenerator.ContainerFromItem(item) is ListBoxItem container)
                {
                    var bounds = VisualTreeHelper.GetDescendantBounds(container);
                    var p = e.GetPosition(container);
                    if (bounds.Contains(p))
                    {
                        target = item as LbxDireverItem;
                        break;
                    }
                }
            }
            // A drop outside every slot, or back onto the dragged slot itself, changes nothing.
            if (target is null || target == dragged)
                return;

            // 3) Grab collections and parent panels
            ObservableCollection<LbxDireverItem> targetItems = ((UC_V2_MancheGrid)targetList.DataContext).DrvItems;
            UC_V2_MancheGrid parentTarget = (UC_V2_MancheGrid)targetList.DataContext;

            // Sibling heats are found through the nearest WrapPanel ancestor; outside such a panel
            // the drop is ignored.
            var parentPanel = FindAncestor<WrapPanel>(this);
            if (parentPanel is null)
                return;

            // 4) Find which grid “owns” the dragged item (if different from target’s grid)
            var sourceGrid = parentPanel.Children
                                        .OfType<UC_V2_MancheGrid>()
                                        .FirstOrDefault(m => m.DrvItems.Contains(dragged));
            // This branch runs only when no heat control in the panel holds the dragged item.
            bool isSameGrid = sourceGrid is null;
            int indexInSource = (sourceGrid is null) ? -1 : sourceGrid.DrvItems.IndexOf(dragged);
            int indexInTarget = targetItems.IndexOf(target);

            // 5) Perform the move (different scenarios)
            if (isSameGrid)
            {
                // ---- The dragged came from the same heat ----
                dragged.TheDriver.Starting_Lane = targetItems[indexInTarget].TheDriver.Starting_Lane;
                dragged.TheDriver.Starting_Session = parentTarget.Title;
                if (string.IsNullOrWhiteSpace(target.Name))
                {
                    // Placement dans un slot vide existant
                    targetItems[indexInTarget].TheDriver = dragged.TheDriver;
                }
                else
                {
                    // Remplacer le pilote du slot cible
                    var temp = target.TheDriver;
                    // In the occupied case the lane copied from the target slot just above is
                    // overwritten by the slot index. The displaced driver is then reported with
                    // Remove before the Swap notice.
                    dragged.TheDriver.Starting_Lane = indexInTarget;
                    targetItems[indexInTarget].TheDriver = dragged.TheDriver;
                    // Notifier que le pilote en slot cible doit être retiré du DG
                    ExecuteAction?.Invoke(this, new DriverListEventArgs
                    {
                        DriverID = temp.ID_Driver,
                        Action = NORRELIX_Short_DriverList.OpAction.Remove.ToString()
                    });
                }
                // Notifier que l'on modifie le DG
                ExecuteAction?.Invoke(this, new DriverListEventArgs
                {
                    DriverID = dragged.TheDriver.ID_Driver,
                    Action = NORRELIX_Short_DriverList.OpAction.Swap.ToString()
                });
            }
            else
            {
                // ---- Glisser entre deux manches différentes ----
                var sourceItems = sourceGrid!.DrvItems;
                // In the cross-heat branch, neither case raises ExecuteAction.
                if (string.IsNullOrWhiteSpace(target.Name))
                {
                    // Déplacement vers un slot vide dans la cible
                    // Reprendre la Starting_Lane du slot cible
                    dragged.TheDriver.Starting_Lane = targetItems[indexInTarget].TheDriver.Starting_Lane;
                    dragged.TheDriver.Starting_Session = parentTarget.Title;

                    // Déplacer le glissé dans le slot vide
                    targetItems[indexInTarget].TheDriver = dragged.TheDriver;

                    // Vider le slot occupé dans sourceGrid
                    sourceItems[indexInSource].TheDriver = EmptyDriverTemplate(indexInSource);
                    // The source slot receives a new empty driver (ID -1, empty name, lane = its
                    // index), tagged with the source heat's number.
                    sourceItems[indexInSource].TheDriver.Starting_Session = sourceGrid.Title;
                }
                else
                {
                    // Effectuer un changement de grille en occupant une place déjà occupée
                    dragged.TheDriver.Starting_Lane = indexInTarget;
                    // Lanes and sessions are crossed before the swap. Example: dragging from heat
                    // 2 slot 1 onto a filled heat 3 slot 4 gives the dragged driver lane 4 and
                    // session 3, and the displaced driver lane 1 and session 2.
                    target.TheDriver.Starting_Lane = indexInSource;
                    dragged.TheDriver.Starting_Session = parentTarget.Title;
                    target.TheDriver.Starting_Session = sourceGrid.Title;

                    var t = target;
                    var d = dragged;
                    { 
                        // Both drivers are captured in temp and x before either slot is written,
                        // so neither assignment loses the other driver.
                        var temp = dragged.TheDriver;
                        { 
                            var x = target.TheDriver;


                            t.TheDriver = temp;
                            d.TheDriver = x;
                        }
                    }


                }
            }
        }
        #endregion

        #region Remove_Edit_Click
        /// <summary>
        /// Does not take the item out of DrvItems; it only asks the host to remove the driver.
        /// </summary>
        private void RemoveItem(LbxDireverItem item)
        {
            if (item is null) return;

            #region Remove
            // Si l'élément est vide, on ignore.
            if (item.ID == -1)
                return;

            // ON notifie une suppression
            ExecuteAction?.Invoke(this, new DriverListEventArgs
            {
                DriverID = item.ID,
                Action = NORRELIX_Short_DriverList.OpAction.Remove.ToString()
            });
            #endregion
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the row's LbxDireverItem, inherited from the item
            // template.
            if (sender is Button button && button.DataContext is LbxDireverItem item)
                RemoveItem(item);
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.DataContext is LbxDireverItem item)
            {
                if (item.ID == -1)
                    return;

                // Sends the row's ID with the Edit action; the host decides what editing means.
                ExecuteAction?.Invoke(this, new DriverListEventArgs
                {
                    DriverID = item.ID,
                    Action = NORRELIX_Short_DriverList.OpAction.Edit.ToString()
                });
            }
        }
        #endregion

        #region Methodex
        /// <summary>
        /// Returns child itself when it already is a T, otherwise the first T found while climbing
        /// VisualTreeHelper parents, or null once the root is passed.
        /// </summary>
        public static T? FindAncestor<T>(DependencyObject child) where T : class
        {
            while (child != null)
            {
                if (child is T tChild)
                    return tChild;

                child = VisualTreeHelper.GetParent(child);
            }
            return null;
        }

        public SolidColorBrush RandomBorderColor(int NumberBase)
        {
            SolidColorBrush color = new SolidColorBrush();
            // Each channel is sin(...)·127+128, which stays between 1 and 255, with alpha fixed at
            // 80. Example: NumberBase 0 gives red sin(0)·127+128 = 128, and green and blue about
            // 0.866·127+128 ≈ 237 after the byte cast truncates.
            color.Color = Color.FromArgb(80,
                (byte)((Math.Sin((double)NumberBase * 0.8D)) * 127.0D + 128.0D),
                (byte)((Math.Sin((double)NumberBase * 0.8D + 1.0471975511965976D)) * 127.0D + 128.0D),
                (byte)((Math.Sin((double)NumberBase * 0.8D + 2.0943951023931953D)) * 127.0D + 128.0D));
            return color;
        }

        /// <summary>
        /// Builds a placeholder driver for a vacated slot. ID_Driver -1 and an empty Name are what
        /// the drag, edit, remove and double-click handlers check for.
        /// </summary>
        public DAT_Driver_in_Race? EmptyDriverTemplate(int Lane)
        {
            return new DAT_Driver_in_Race()
            {
                ID_Driver = -1,
                Name = "",
                Starting_Lane = Lane
            };
        }
        private void CloseHeat_Click(object sender, RoutedEventArgs e)
        {
            // The DriverID field is reused to carry this heat's Title, not a driver.
            ExecuteAction?.Invoke(this, new DriverListEventArgs
            {
                DriverID = this.Title,
                Action = NORRELIX_Short_DriverList.OpAction.CloseHeat.ToString()
            });
        }

        private void ShowDriverInfo(object sender, MouseButtonEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected. Otherwise it is also the index into
            // DrvItems, because the ListBox's items come from that collection.
            if (LBX_ListHeat.SelectedIndex >= 0)
            {
                if (DrvItems[LBX_ListHeat.SelectedIndex].ID == -1)
                     return;

                NotifyDriverIndex?.Invoke(this, LBX_ListHeat.SelectedIndex);
            }
        }
        #endregion
    }
}
