/*
 * Shows one heat as a list of lane slots held in DrvItems and turns user gestures into requests
 * raised through ExecuteAction and NotifyDriverIndex, leaving most data changes to whoever handles
 * them. There are two drag paths. Pressing and moving on the header drags the whole control, which
 * another instance receives in MancheGrid_PreviewDrop. Dragging a driver's name carries its
 * LbxDireverItem to List_Drop on the target list. List_Drop is the one place that edits slots
 * directly, moving or swapping TheDriver objects between this and sibling heats found in the
 * enclosing WrapPanel, while IsReadOnly blocks header drags and heat-to-heat drops.
 */
using Hardware.Info;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NORRELIX
{
    /// <summary>
    /// Logica di interazione per UC_V2_MancheGrid.xaml
    /// </summary>
    public partial class UC_V2_MancheGrid : UserControl, INotifyPropertyChanged
    {
        private int _title; // Campo privato di supporto
        /// <summary>
        /// Position relative to this control where the header press began; Header_PreviewMouseMove
        /// measures drag distance from it.
        /// </summary>
        private Point _dragStartPoint;
        /// <summary>
        /// True only between a header press outside any button and a release, a move without the
        /// left button, or the start of a drag.
        /// </summary>
        private bool _isHeaderPressed;
        /// <summary>
        /// Defaults to false. When true, header drags never start and heat drops are refused,
        /// whether this control is the source or the target.
        /// </summary>
        public static readonly DependencyProperty IsReadOnlyProperty =
DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(UC_V2_MancheGrid), new PropertyMetadata(false));
        public bool IsReadOnly
        {
            get => (bool)GetValue(IsReadOnlyProperty);
            set => SetValue(IsReadOnlyProperty, value);
        }
        /// <summary>
        /// Payload for ExecuteAction; which fields are filled depends on Action: driver actions set
        /// only DriverID, while the heat drop also sets NewHeat and both control references.
        /// </summary>
        public class DriverListEventArgs : EventArgs
        {
            public int DriverID { get; set; }
            public string Action { get; set; } // Azione da compiere (es. "Aggiungi", "Modifica", "Rimuovi"
            public int NewLane { get; set; } // Corsia per la nuova istanza
            public int NewHeat { get; set; } // Heat per la nuova istanza

            public UC_V2_MancheGrid SourceHeat { get; set; }
            public UC_V2_MancheGrid TargetHeat { get; set; }

        }

        // Definizione dell'evento
        // Evento per notificare il cambiamento
        public event EventHandler<DriverListEventArgs> ExecuteAction;
        /// <summary>
        /// Raised on double-click with the selected row's index in DrvItems, never for a
        /// placeholder row.
        /// </summary>
        public event EventHandler<int> NotifyDriverIndex;
        /// <summary>
        /// One entry per lane slot, bound to LBX_ListHeat; List_Drop replaces TheDriver inside
        /// existing entries rather than adding or removing entries, so the count stays fixed during
        /// drops.
        /// </summary>
        public ObservableCollection<LbxDireverItem> DrvItems { get; set; } = new ObservableCollection<LbxDireverItem>();

        /// <summary>
        /// Heat number shown in the header; it is written into Starting_Session on drops and sent
        /// as DriverID for heat-level actions.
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
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        private Brush _borderColor = Brushes.White;
        /// <summary>
        /// Fill of the background rectangle behind the control, white until a caller sets one, for
        /// example a brush from RandomBorderColor.
        /// </summary>
        public Brush BorderColor
        {
            get { return _borderColor; }
            set
            {
                if (_borderColor != value)
                {
                    _borderColor = value;
                    OnPropertyChanged(nameof(BorderColor));
                }
            }
        }
        /// <summary>
        /// Because the control is its own DataContext, LBX_ListHeat inherits it too, which
        /// List_Drop depends on when it casts the list's DataContext back to UC_V2_MancheGrid.
        /// </summary>
        public UC_V2_MancheGrid()
        {
            InitializeComponent();

            // Imposta il DataContext per il binding
            this.DataContext = this;
        }

        private void Header_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (IsReadOnly) return; // <<< blocco drag-and-drop moduli

            // Se il click è su un pulsante, non avviare il drag
            DependencyObject originalSource = e.OriginalSource as DependencyObject;
            // Walks up the visual tree from the clicked element so a press on the close button, or
            // any other button inside the header, never arms a drag.
            while (originalSource != null)
            {
                if (originalSource is Button)
                    return;
                originalSource = VisualTreeHelper.GetParent(originalSource);
            }

            // Recorded relative to this control so the move handler compares positions in the same
            // coordinate space.
            _dragStartPoint = e.GetPosition(this);
            _isHeaderPressed = true;
        }

        private void Header_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isHeaderPressed = false;
        }

        private void Header_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // A move after release disarms the drag, so a later move cannot start one from a stale
            // start point.
            if (!_isHeaderPressed || e.LeftButton != MouseButtonState.Pressed)
            {
                _isHeaderPressed = false;
                return;
            }
            if (IsReadOnly) return; // <<< blocco drag-and-drop moduli

            Point currentPos = e.GetPosition(this);
            Vector diff = _dragStartPoint - currentPos;
            // Either axis exceeding the system drag threshold is enough; smaller jitter while
            // clicking is ignored.
            if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
            {
                // Disarmed before DoDragDrop, which blocks until the drop ends, so moves
                // afterwards do not start a second drag.
                _isHeaderPressed = false;
                // The control itself is the payload, keyed by its type, which is exactly what
                // PreviewDragOver and PreviewDrop look for.
                DataObject data = new DataObject(typeof(UC_V2_MancheGrid), this);
                DragDrop.DoDragDrop(this, data, DragDropEffects.Move);
            }
        }

        private void MancheGrid_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Only heat drags are handled here; driver drags carry an LbxDireverItem and fall
            // through to the list's Drop handler.
            if (e.Data.GetDataPresent(typeof(UC_V2_MancheGrid)))
            {
                if (IsReadOnly)
                {
                    e.Effects = DragDropEffects.None;   // non consentire drop
                }
                else
                {
                    e.Effects = DragDropEffects.Move;
                }
                // Marking the event handled stops further routing, so the chosen effect is what
                // the drag shows.
                e.Handled = true;
            }
        }

        // StepN : Drop Do Drag -> Drop Destination -> Do job!
        // ATTENZIONE : Questo è il MODULO DESTINATARIO, ovvero il Modulo in cui viene trascinato l'intestazione di un'altro modulo.
        private void MancheGrid_PreviewDrop(object sender, DragEventArgs e)
        {
            // Null when the dragged data is a driver rather than a heat, in which case this
            // handler does nothing.
            UC_V2_MancheGrid sourceControl = e.Data.GetData(typeof(UC_V2_MancheGrid)) as UC_V2_MancheGrid;
            if (sourceControl != null)
            {
                // Avviene il cambio solo se i due moduli sono differenti e non nelle modalità
                if (sourceControl != this && !IsReadOnly && !sourceControl.IsReadOnly)
                {
                    // Only a request is raised: the source heat's Title travels in DriverID and
                    // this heat's Title in NewHeat, with both controls attached, and the handler
                    // performs the move.
                    ExecuteAction?.Invoke(this, new DriverListEventArgs()
                    {
                        DriverID = sourceControl.Title,
                        Action = "DrgDrp:MoveDriverHeat",
                        NewHeat = this.Title,
                        SourceHeat = sourceControl,
                        TargetHeat = this
                    });

                }

                // Handled even when refused, such as dropping a heat on itself, so the drop goes
                // no further.
                e.Handled = true;
            }
        }

        // Gestione del drag tra elementi della ListBox
        private void List_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Plain mouse movement does nothing; a driver drag needs the left button held over a
            // row.
            if (e.LeftButton != MouseButtonState.Pressed)
                return;

            ListBox lbx = sender as ListBox;
            if (lbx == null)
                return;

            // Se il click è su un pulsante all'interno della ListBox, non avviare il drag
            DependencyObject originalSource = e.OriginalSource as DependencyObject;
            while (originalSource != null)
            {
                if (originalSource is Button)
                    return;
                originalSource = VisualTreeHelper.GetParent(originalSource);
            }

            // Verifica se il click è sopra un elemento
            if (lbx.ContainerFromElement(e.OriginalSource as DependencyObject) is ListBoxItem item)
            {
                ListBoxItem listBoxItem = null;
                // A drag starts only when the pointer is over the driver-name TextBlock of a
                // driver row, so the row's icon and padding don't start drags.
                if (e.OriginalSource is TextBlock textBlock && textBlock.DataContext is LbxDireverItem && textBlock.Name == "lbxTxbDrv")
                {
                    listBoxItem = lbx.ContainerFromElement(e.OriginalSource as DependencyObject) as ListBoxItem;
                }

                if (listBoxItem?.DataContext is LbxDireverItem dragItem)
                {
                    // Verifica se l'elemento è stato trovato
                    if (!string.IsNullOrEmpty(dragItem.Name))
                    {
                        // Rows with an empty Name are not dragged; the payload is the row object
                        // itself, which List_Drop reads back by its type. DoDragDrop blocks until
                        // the drop completes.
                        DragDrop.DoDragDrop(lbx, dragItem, DragDropEffects.Move);
                    }
                }
            }
        }

        private void List_Drop(object sender, DragEventArgs e)
        {
            ListBox targetListBox = sender as ListBox;
            if (targetListBox == null)
                return;

            // Recuper il Driver
            object droppedData = e.Data.GetData(typeof(LbxDireverItem));
            LbxDireverItem draggedItem = droppedData as LbxDireverItem;
            if (draggedItem == null)
                return;


            LbxDireverItem targetItem = null;

            // Finds the row under the pointer by testing the drop position against each realized
            // container's bounds; rows the virtualizing panel has not generated give a null
            // container and are skipped.
            foreach (var item in targetListBox.Items)
            {
                var container = targetListBox.ItemContainerGenerator.ContainerFromItem(item) as ListBoxItem;
                if (container != null)
                {
                    Rect itemBounds = VisualTreeHelper.GetDescendantBounds(container);
                    Point relativePoint = e.GetPosition(container);
                    if (itemBounds.Contains(relativePoint))
                    {
                        targetItem = item as LbxDireverItem;
                        break;
                    }
                }
            }

            // Dropping outside any row, or onto the dragged row itself, changes nothing.
            if (targetItem == null || targetItem == draggedItem)
                return;

            // Resolves to this control, because the list inherits the control's DataContext.
            var itemsCollection = ((UC_V2_MancheGrid)targetListBox.DataContext).DrvItems;
            UC_V2_MancheGrid currentHeat = ((UC_V2_MancheGrid)targetListBox.DataContext);

            // Sibling heats are searched in the nearest WrapPanel above this control; without one
            // the drop is ignored.
            WrapPanel parentPanel = FindAncestor<WrapPanel>(this);
            if (parentPanel == null)
                return;

            // The source heat is whichever sibling holds the dragged row; if none holds it, the
            // row came from somewhere other than these heats.
            UC_V2_MancheGrid manchGridSource = parentPanel.Children
                    .OfType<UC_V2_MancheGrid>()
                    .FirstOrDefault(m => m.DrvItems.Contains(draggedItem));


            bool SourcetIsNotFound = manchGridSource == null;
            // -1 stands for the missing source and is only read in the branch that has a source.
            int SourceIndex = manchGridSource == null ? -1 : manchGridSource.DrvItems.IndexOf(draggedItem);
            int TargetIndex = itemsCollection.IndexOf(targetItem);

            // La sorgente è un nuovo dirver senza modulo di origine
            if (SourcetIsNotFound)
            {
                // Assegno nuovo DataContext
                draggedItem.TheDriver.Starting_Lane = itemsCollection[TargetIndex].TheDriver.Starting_Lane;
                // The incoming driver takes the target slot's lane and this heat's number before
                // being placed.
                draggedItem.TheDriver.Starting_Session = currentHeat.Title;

                // Se il target è vuoto ci sto solo io
                if (String.IsNullOrWhiteSpace(targetItem.Name))
                {
                    // salva il Title dell'heat
                    itemsCollection[TargetIndex].TheDriver = draggedItem.TheDriver;
                }
                else // target occupato uno sposta dove era l'altro
                {
                    // The displaced driver is kept so its ID can be sent with Manager:RmvDrw; the
                    // events go out as removal first, then Manager:AddDrw for the newcomer.
                    DAT_Driver_in_Race targetDriver = targetItem.TheDriver;

                    // Poi setto la nuova posizione come fosse una nuova posizione  
                    draggedItem.TheDriver.Starting_Lane = TargetIndex;
                    // Here the lane is the slot index, overriding the lane copied from the target
                    // above; dropping on the third row gives lane 2.
                    itemsCollection[TargetIndex].TheDriver = draggedItem.TheDriver;

                    ExecuteAction?.Invoke(this, new DriverListEventArgs()
                    {
                        DriverID = targetDriver.ID_Driver,
                        Action = "Manager:RmvDrw"
                    });
                }
                // Notifico la aggiunta.
                ExecuteAction?.Invoke(this, new DriverListEventArgs()
                {
                    DriverID = draggedItem.TheDriver.ID_Driver,
                    Action = "Manager:AddDrw"
                });
            }
            // il destination si trova ella collection sorgente
            // Destination se vuoto prende l'Index di sorgente 
            // Destination se occupato => source diventa driver vuoto 
            else
            {
                // Source and target can be the same heat, in which case both indexes refer to one
                // collection and the move or swap happens inside it.
                var sourceItemsCollection = manchGridSource.DrvItems;

                if (String.IsNullOrWhiteSpace(targetItem.Name))
                {
                    // setto l'elemento trovato col trinome del driver e spostato
                    draggedItem.TheDriver.Starting_Lane = itemsCollection[TargetIndex].TheDriver.Starting_Lane;
                    draggedItem.TheDriver.Starting_Session = currentHeat.Title;
                    // The same driver object now sits in the target slot; the source slot gets a
                    // new placeholder below, so no driver is shared between the two rows.
                    itemsCollection[TargetIndex].TheDriver = draggedItem.TheDriver;

                    // setto il vecchio elemento a quadrato vuoto
                    sourceItemsCollection[SourceIndex].TheDriver = EmptyDriverTemplate(SourceIndex);
                    // The placeholder's lane is the source index and its session is the source
                    // heat, so the emptied slot still belongs to its heat.
                    sourceItemsCollection[SourceIndex].TheDriver.Starting_Session = manchGridSource.Title;
                }
                else // Sta scambiando di posizione
                {
                    // Lanes and sessions are set on the driver objects before swapping, so each
                    // driver carries its new values into the other row. Dragging from index 0 of
                    // heat 1 onto index 3 of heat 2 leaves the dragged driver with lane 3 and
                    // session 2, and the other with lane 0 and session 1.
                    draggedItem.TheDriver.Starting_Lane = TargetIndex;
                    targetItem.TheDriver.Starting_Lane = SourceIndex; // Setto l'oriodnamento come era prima


                    draggedItem.TheDriver.Starting_Session = currentHeat.Title;
                    targetItem.TheDriver.Starting_Session = manchGridSource.Title;
                    // InverTi i Campi TheDriver tra i due Oggetti
                    (targetItem.TheDriver, draggedItem.TheDriver) = (draggedItem.TheDriver, targetItem.TheDriver);
                }
            }
        }

        /// <summary>
        /// Only asks for removal through Manager:RmvDrw; the row stays until the handler acts. Null
        /// items and placeholder rows with ID -1 are ignored.
        /// </summary>
        private void RemoveItem(LbxDireverItem item)
        {
            if (item == null) return;
            if (item.ID == -1) // -1 indica empty placeholder
                return;

            ExecuteAction?.Invoke(this, new DriverListEventArgs()
            {
                DriverID = item.ID,
                Action = "Manager:RmvDrw"
            });

        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the row's LbxDireverItem, supplied by the item template.
            if (sender is Button btn && btn.DataContext is LbxDireverItem item)
            {
                RemoveItem(item);
            }
        }

        /// <summary>
        /// Raises Manager:EditDrw with the row's ID and skips placeholders, so the edit itself
        /// happens in the handler.
        /// </summary>
        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is LbxDireverItem item)
            {
                if (item.ID == -1) // -1 indica empty placeholder
                    return;

                ExecuteAction?.Invoke(this, new DriverListEventArgs()
                {
                    DriverID = item.ID,
                    Action = "Manager:EditDrw"
                });
            }
        }


        /// <summary>
        /// Starts with the element itself, so a child that is already of type T is returned;
        /// reaching the root without a match returns null.
        /// </summary>
        public static T FindAncestor<T>(DependencyObject child) where T : class
        {
            DependencyObject parent = child;
            while (parent != null)
            {
                if (parent is T typedParent)
                    return typedParent;

                parent = VisualTreeHelper.GetParent(parent);
            }
            return null;
        }


        /// <summary>
        /// Derives a colour from a number with three sine waves 60 degrees apart, one per channel,
        /// each mapped from -1..1 to about 1..255, with alpha fixed at 80. For NumberBase 0, red is
        /// 0*127+128 = 128, while green and blue are 0.866*127+128 ≈ 237.98, truncated to 237.
        /// Consecutive numbers step the phase by 0.8 radians, so neighbouring numbers get different
        /// hues.
        /// </summary>
        public SolidColorBrush RandomBorderColor(int NumberBase)
        {
            return new SolidColorBrush
            {
                Color = Color.FromArgb(
                80,
                (byte)(Math.Sin(NumberBase * 0.8) * 127 + 128),
                (byte)(Math.Sin(NumberBase * 0.8 + Math.PI / 3) * 127 + 128),
                (byte)(Math.Sin(NumberBase * 0.8 + 2 * Math.PI / 3) * 127 + 128)
                )
            };
        }

        /// <summary>
        /// Builds the empty-lane driver: ID_Driver -1 and name "--" at the given lane.
        /// Starting_Session is left unset, so callers assign it, as List_Drop does.
        /// </summary>
        public DAT_Driver_in_Race EmptyDriverTemplate(int Lane)
        {
            DAT_Driver_in_Race tmpDrivr = new DAT_Driver_in_Race();
            tmpDrivr.ID_Driver = -1;
            tmpDrivr.Name = "--";
            tmpDrivr.Starting_Lane = Lane;
            return tmpDrivr;
        }

        /// <summary>
        /// Asks the handler to close this heat, passing Title as DriverID.
        /// </summary>
        private void CloseHeat_Click(object sender, RoutedEventArgs e)
        {
            ExecuteAction?.Invoke(this, new DriverListEventArgs()
            {
                DriverID = this.Title,
                Action = "Head:CloseHeat"
            });

        }

        private void ShowDriverInfo(object sender, MouseButtonEventArgs e)
        {
            // Relies on the double-click having selected the row; with no selection the index is
            // -1 and nothing is raised.
            if (LBX_ListHeat.SelectedIndex >= 0)
            {
                // The index is checked against DrvItems directly because LBX_ListHeat shows that
                // collection in the same order.
                if (DrvItems[LBX_ListHeat.SelectedIndex].ID == -1)  // è un empty placeholder
                    return;

                NotifyDriverIndex?.Invoke(this, LBX_ListHeat.SelectedIndex);
            }
        }
    }
}
