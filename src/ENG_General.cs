/*
 * Provides race engine helpers: gradient and contrast brushes, checks on lane rotations and entry
 * lists, heat setup and rotation, driver registration, spoken announcements, ranking, lane
 * sequences and group sizes. A heat is a list of Heat slots, each pairing a lane with a driver.
 * PrepareHeat or PrepareReload fills it from the drivers of the current session and pads empty
 * lanes with placeholders from Init(). RotateHeat then moves drivers one slot per manche until the
 * session ends. The driver registry, settings, manche counter and session total are read from and
 * written to DAT_Global.
 */
using LiveChartsCore.SkiaSharpView;
using SkiaSharp;
using NORRELIX;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Speech.Synthesis;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Xaml;

/*norrelixModule is a custom module to this program. Here all the "engine" code goes, all the core custom classes and methods
 * It's supposed to work even if no graphic interface is inserted around it, for automated stuff, or to create new ways
 * to use the existing module without rebuikding from scratch.
 */
namespace NORRELIX
{
    public partial class ENG_General
    {

        /// <summary>
        /// Pending announcements for Syntet, each stored as name, separator and time; only the call
        /// that finds a single entry drains it, while later calls just append.
        /// </summary>
        private readonly List<string> VoiceBox = new List<string>();
        /// <summary>
        /// Builds a diagonal gradient from top-left to bottom-right. The start stop is the base
        /// colour; the end stop lowers each RGB channel by gradRate, clamped at 0, and keeps alpha.
        /// Example: #FF8040 with gradRate 50 ends at R 205, G 78, B 14.
        /// </summary>
        public LinearGradientBrush ChangeColor(object colorBR, int gradRate)
        {
            SolidColorBrush baseColor;
            String colorString;

            switch (colorBR)
            {
                case string stringValue:
                    colorString = stringValue;
                    // An unparsable string jumps to the default branch, so bad text yields opaque
                    // black instead of an exception, as does any argument that is neither a string
                    // nor a SolidColorBrush.
                    try { baseColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorString)); }
                    catch (FormatException) { goto default; }

                    break;
                case SolidColorBrush solidColorBrush:
                    baseColor = solidColorBrush;

                    break;
                default:
                    baseColor = new SolidColorBrush { Color = Color.FromRgb(0, 0, 0) };

                    break;
            }
            LinearGradientBrush gradientBrush = new LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(1, 1)
            };

            GradientStop baseGradientStop = new GradientStop
            {
                Color = baseColor.Color,
                Offset = 0
            };

            GradientStop gradientStop = new GradientStop
            {
                Color = Color.FromArgb(baseColor.Color.A,(byte)Math.Max(0, baseColor.Color.R - gradRate),(byte)Math.Max(0, baseColor.Color.G - gradRate),(byte)Math.Max(0, baseColor.Color.B - gradRate)),
                Offset = 1
            };

            gradientBrush.GradientStops.Add(baseGradientStop);
            gradientBrush.GradientStops.Add(gradientStop);

            return gradientBrush;
        }
        /// <summary>
        /// Chooses black text above a weighted luminance of 128 on the 0 to 255 scale, otherwise
        /// white; alpha is ignored. Example: yellow (255, 255, 0) scores about 226 and gets black,
        /// while pure blue scores about 29 and gets white.
        /// </summary>
        public SolidColorBrush ContrastColor(Color bg)
        {
            double luminance = (0.299 * bg.R + 0.587 * bg.G + 0.114 * bg.B);
            return luminance > 128 ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.White;
        }

        #region Inizialization of Competition
        /// <summary>
        /// Accepts a rotation with at least LaneNumber entries, no repeated value, and every lane
        /// from 0 to LaneNumber - 1; other values such as -1 may appear as extras. Example with
        /// LaneNumber 3: [2, 0, 1] passes, [0, 1, 1] fails on the duplicate, and [0, 1, 3] fails
        /// because lane 2 is missing. Any failure shows a warning box before returning false.
        /// </summary>
        public bool ValidateRotation(List<int>LaneRotationSequence,int LaneNumber)
        {
            bool Result = true;
            if (LaneRotationSequence.Count<LaneNumber)
            {
                Result = false;
            }
            // Create a HashSet to track unique elements
            HashSet<int> uniqueElements = new HashSet<int>();

            // Check for duplicates using Add method
            foreach (int element in LaneRotationSequence)
            {
                // HashSet.Add returns false for a value already present, which marks the first
                // duplicate and ends the scan.
                if (!uniqueElements.Add(element))
                {
                    Result = false;
                    break;
                }
            }
            List<int> b=new List<int>();
            for (int i = 0; i < LaneNumber; i++)
            {
                b.Add(i);
            }
            if (Result)
            {
                Result = b.All(element => uniqueElements.Contains(element));
            }
                
            if (!Result)
            {
                MessageBox.Show(ia.qr.F(), ia.qr.f(), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return Result;
        }
        /// <summary>
        /// Returns true for an empty list or when all checks pass. It fails with a warning for a
        /// driver whose Starting_Session is below a positive CurrentSession, for neighbouring
        /// entries sharing session and lane, and, in Rc races, for a null Tag or one equal to
        /// ia.qr.b(). Car values that are null or equal to ia.qr.b() are only counted, and a yes/no
        /// box then decides the result.
        /// </summary>
        public bool DriverIntegrityCheckV2(List<DAT_Driver_in_Race>ElencoDriver, int CurrentSession)
        {
            int i = 0;
            
            if (ElencoDriver.Count > 0)
            {
                // A single entry skips the loop below, so it is tested on its own with the same
                // strict less-than as the loop.
                if (ElencoDriver.Count==1 && ElencoDriver[0].Starting_Session< CurrentSession && CurrentSession>0)
                {
                    MessageBox.Show(String.Format(ia.qr.G(), DAT_Global.dict[ia.qr.g()],ElencoDriver[0].Family, ElencoDriver[0].Name), ia.qr.f(), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
                // Stops one before the end so j + 1 stays in range; only neighbours are compared,
                // so entries sharing a session and lane are caught only when they sit next to each
                // other.
                for (int j = 0; j < ElencoDriver.Count - 1; j++)
                {
                    if (ElencoDriver[j].Starting_Session < CurrentSession && CurrentSession > 0)
                    {
                        MessageBox.Show(String.Format(ia.qr.G(), DAT_Global.dict[ia.qr.g()],ElencoDriver[j].Family, ElencoDriver[j].Name), ia.qr.f(), MessageBoxButton.OK, MessageBoxImage.Warning);
                        return false;
                    }
                    if (ElencoDriver[j].Starting_Session == ElencoDriver[j + 1].Starting_Session && ElencoDriver[j].Starting_Lane == ElencoDriver[j + 1].Starting_Lane)
                    {
                        MessageBox.Show(String.Format(ia.qr.G(), DAT_Global.dict[ia.qr.g()],ElencoDriver[j].Family, ElencoDriver[j].Name), ia.qr.f(), MessageBoxButton.OK, MessageBoxImage.Warning);
                        return false;
                    }
                }
                for (int k = 0; k < ElencoDriver.Count; k++)
                {
                    if (DAT_Global.Race==DAT_Global.RaceType.Rc)
                    {
                        if (ElencoDriver[k].Tag == null)
                        {
                            MessageBox.Show(String.Format(ia.qr.G(), DAT_Global.dict[ia.qr.H()],ElencoDriver[k].Family, ElencoDriver[k].Name), ia.qr.f(), MessageBoxButton.OK, MessageBoxImage.Warning);
                            return false;
                        }
                        if (ElencoDriver[k].Tag.Equals(ia.qr.b()))
                        {
                            MessageBox.Show(String.Format(ia.qr.G(), DAT_Global.dict[ia.qr.H()],ElencoDriver[k].Family, ElencoDriver[k].Name), ia.qr.f(), MessageBoxButton.OK, MessageBoxImage.Warning);
                            return false;
                        }
                    }
                    if (ElencoDriver[k].Car == null)
                    {
                        i++;
                    }
                    else if (ElencoDriver[k].Car.Equals(ia.qr.b()))
                    {
                        i++;
                    }
                }
                if (i > 0)
                {
                    // If any entry was counted, Yes accepts the list and No rejects it.
                    return MessageBox.Show(String.Format(ia.qr.h(), DAT_Global.dict[ia.qr.I()]), ia.qr.f(), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
                }
            }
            return true;
        }

        /// <summary>
        /// While currManche is below the slot count, it raises currManche in place and rotates
        /// drivers. It returns 1 if some driver reached LaneNumber manches and was marked EndHeat,
        /// otherwise 0. Once currManche reaches the slot count, every driver is marked EndRace, and
        /// it returns 3 when CurrentSession equals totSession, otherwise 2.
        /// </summary>
        public int RotateHeat(List<Heat>LocalHeat,ref int currManche, int LaneNumber, int CurrentSession, int totSession)
        {
            int result=0;
            if (currManche < LocalHeat.Count)
            {
                 
                currManche+=1;  
                
                foreach (var item in LocalHeat)
                {
                    // The extra increment moves the driver past LaneNumber, so this equality does
                    // not match the same driver on later calls.
                    if (item.Driver.CurrentManches==LaneNumber)
                    {
                        item.Driver.driverRaceStatus = DAT_Global.RaceStatus.EndHeat;
                        item.Driver.CurrentManches += 1;
                        result = 1;
                    }
                }

                // Lanes stay on their slots while drivers shift forward by one and the last wraps
                // to the first. Example: A, B, C, D in slots 0 to 3 become D, A, B, C.
                DAT_Driver_in_Race endIt= LocalHeat.Last().Driver;
                for (int i = LocalHeat.Count-1; i > 0; i--)
                {
                    LocalHeat[i].Driver = LocalHeat[i -1].Driver;
                }
                LocalHeat[0].Driver=endIt;
                
                // Counts the new manche for whoever now sits on a real lane, placeholders
                // included; slots with lane -1 or LaneNumber and above are not counted.
                for (int i = 0; i < LocalHeat.Count; i++)
                {
                    if (LocalHeat[i].Lane != -1 && LocalHeat[i].Lane < LaneNumber)
                    {
                        LocalHeat[i].Driver.CurrentManches += 1;
                    }
                }
            }
            else
            {
                
                if (CurrentSession == totSession)
                {
                    foreach (var item in LocalHeat)
                    {
                        item.Driver.driverRaceStatus = DAT_Global.RaceStatus.EndRace;
                    }
                    result = 3;
                }
                else
                {
                    foreach (var item in LocalHeat)
                    {
                        item.Driver.driverRaceStatus = DAT_Global.RaceStatus.EndRace;
                    }
                    result = 2;
                }

            }
            return result;
        }
        /// <summary>
        /// Appends slots to LocalHeat without clearing it. Drivers whose Starting_Session equals
        /// CurrentSession are taken in list order and set to Manche. Slots follow the order of
        /// LaneRotationSequence, and each slot gets the driver whose Starting_Lane equals its lane.
        /// The final loop counts this first manche.
        /// </summary>
        public void PrepareHeat(List<Heat> LocalHeat, List<DAT_Driver_in_Race> DriverList,
            int CurrentSession, int LaneNumber,List<int>LaneRotationSequence)
        {
            #region Heat Preparation
            int i = 0;
            List<DAT_Driver_in_Race> TmpDriverList = new List<DAT_Driver_in_Race>();
            // RIEMPIMENTO DELLE CORSIE

            foreach (DAT_Driver_in_Race item in DriverList)
            {
                if (item.Starting_Session== CurrentSession)
                {
                    i++;
                    TmpDriverList.Add(item);
                    item.driverRaceStatus = DAT_Global.RaceStatus.Manche;
                }
            }
            
            
            // Pads TmpDriverList with placeholders up to LaneNumber; nothing is added when the
            // session fills or exceeds the lanes.
            for (int j = i; j < LaneNumber; j++)
            {
                DAT_Driver_in_Race InitDriver = new DAT_Driver_in_Race();
                InitDriver.Init();
                TmpDriverList.Add(InitDriver);
            }

            // With no more drivers than lanes, only entries naming a real lane get a slot, and a
            // lane without a matching driver gets a fresh placeholder. Example: LaneNumber 4 and
            // rotation [0, 1, 2, 3, -1] give slots for lanes 0 to 3.
            if (i<=LaneNumber)
            {
                foreach (int rotationLane in LaneRotationSequence)
                {
                    Heat slot = new Heat();

                    if (rotationLane!=-1 && rotationLane < LaneNumber)
                    {
                        slot.Lane = rotationLane;
                        slot.Driver = TmpDriverList.Find(x => x.Starting_Lane == rotationLane);
                        if (slot.Driver==null)
                        {
                            DAT_Driver_in_Race InitDriver = new DAT_Driver_in_Race();
                            InitDriver.Init();
                            slot.Driver = InitDriver;
                        }
                        
                        LocalHeat.Add(slot);
                    }

                    
                }

            }
            else if (i == LaneRotationSequence.Count)
            {
                // a questo punto le corsie del sistema sono pieni
                foreach (int rotationLane in LaneRotationSequence)
                {
                    // Here every rotation entry gets a slot, with no lane range filter.
                    Heat slot = new Heat();
                    slot.Lane = rotationLane;
                    slot.Driver = TmpDriverList.Find(x => x.Starting_Lane == rotationLane);
                    LocalHeat.Add(slot);
                }
            }
            else 
            {
                // Makes slots for rotation entries in order until i of them exist, counting i
                // down; the remaining entries get none.
                foreach (int rotationLane in LaneRotationSequence)
                {
                    Heat slot = new Heat();
               
                    if (i>0)
                    {
                        slot.Lane = rotationLane;
                        slot.Driver = TmpDriverList.Find(x => x.Starting_Lane == rotationLane);
                        LocalHeat.Add(slot);
                        i--;
                    }
                }

            }


            for (int j = 0; j < LocalHeat.Count; j++)
            {
                if (LocalHeat[j].Lane!=-1 && LocalHeat[j].Lane<LaneNumber)
                {
                    LocalHeat[j].Driver.CurrentManches += 1;
                }
            }
            #endregion
        }
        /// <summary>
        /// Lays out a session part way through its manches. Unlike PrepareHeat, it leaves driver
        /// status and CurrentManches alone and places each driver using DAT_Global.currManche.
        /// </summary>
        public void PrepareReload(List<Heat> LocalHeat, List<DAT_Driver_in_Race> DriverList,
            int CurrentSession, int LaneNumber, List<int> LaneRotationSequence)
        {
            #region Heat Preparation
            int i = 0;
            // DriverList must be non-empty, because Last throws otherwise, and ordered with the
            // highest session last.
            DAT_Global.totSession = DriverList.Last().Starting_Session;
            List<DAT_Driver_in_Race> TmpDriverList = new List<DAT_Driver_in_Race>();
            // RIEMPIMENTO DELLE CORSIE

            foreach (DAT_Driver_in_Race item in DriverList)
            {
                if (item.Starting_Session == CurrentSession)
                {
                    i++;
                    TmpDriverList.Add(item);

                }
            }
            // Proprietà per l'utilizzo corretto quando una
            // sessione può essere di più manches. In memoria creiao un 
            // array temporaneo dei driver e lo riempio con dei "fake drivers"




            for (int j = i; j < LaneNumber; j++)
            {
                DAT_Driver_in_Race InitDriver = new DAT_Driver_in_Race();
                InitDriver.Init();

                TmpDriverList.Add(InitDriver);


            }

            // strangolo la griglia partenza alla corsie disponibili.
            List<int> LaneRotLst=LaneRotationSequence.ToList();
            // Padding keeps TmpDriverList at LaneNumber or more, so any surplus lane also means
            // more than LaneNumber lanes, and each pass removes the highest. Example: LaneNumber
            // 4, rotation [0, 1, 2, 3, 4, 5] and two drivers remove 5, then 4.
            while (LaneRotLst.Count > TmpDriverList.Count)
            {
                if (LaneRotLst.Count >LaneNumber)
                {
                    LaneRotLst.Remove(LaneRotLst.Max());
                }


            }
            // One placeholder slot per lane in rotation order, stopping when slots equal entries;
            // real drivers overwrite them below.
            foreach (int rotationLane in LaneRotLst)
            {
                Heat slot = new Heat();
                slot.Lane = rotationLane;
                slot.Driver = new DAT_Driver_in_Race();
                slot.Driver.Init();
                LocalHeat.Add(slot);
                if (LocalHeat.Count == TmpDriverList.Count)
                {
                    break;
                }
            }
            // in questo modo aggiungo i corridori in griglia partenza.
            foreach (var drv in TmpDriverList)
            {
                #region
                // Only entries with an ID_Driver other than -1 are placed; all other slots keep
                // the placeholders set above.
                if (drv.ID_Driver != -1)
                {

                    // Shifts the start slot by the heats already run, the same as currManche-1
                    // forward rotations in RotateHeat; e.g. slot 1 of 4 in heat 3 becomes slot 3.
                    // A lane not in the slots gives -1, which is shifted the same way; if it stays
                    // negative, the first slot still holding a placeholder is used.
                    int slotIndex = LocalHeat.FindIndex(x => x.Lane == drv.Starting_Lane);
                    // correzione per inseirmeto della corsia (se LaneRotSeq!=di un numero sequenziale
                    // l'inisieme in griglia prende sempre la prima corsia dispononibile)
                    slotIndex = (slotIndex + (DAT_Global.currManche -1 )) % LocalHeat.Count;
                    if (slotIndex < 0)
                    {
                        slotIndex = LocalHeat.FindIndex(x => x.Driver.ID_Driver == -1);
                        if (slotIndex < 0)
                        {
                            continue;
                        }
                    }


                    // Restores laps already run on the slot's lane from MancheLaps; for a lane
                    // beyond the configured count, LapsForRestoredrace is left as it was.
                    if (LocalHeat[slotIndex].Lane < DAT_Global.CurrentSetting.RaceTrack.LaneNumber)
                    {
                        drv.LapsForRestoredrace = drv.MancheLaps[LocalHeat[slotIndex].Lane];
                    }
                    LocalHeat[slotIndex].Driver = drv;
                }
                #endregion
            }

            #endregion

        }
        #endregion
        #region Race Manager 
        /// <summary>
        /// Opens a frmSector dialog for tmpDrv with name and team. Any result other than true, null
        /// included, registers the driver through AddMissingDriver with the dialog's Sectors value
        /// as team, stores the ID on tmpDrv and returns true; a true result returns false and
        /// changes nothing.
        /// </summary>
        public bool MissingDriver(DAT_Driver_in_Race tmpDrv, string team)
        {


            frmSector ss = new frmSector();
            // controllo di questo driver
            ss.SetName(tmpDrv.Name + ia.qr.i() + tmpDrv.Family,team,-1);
            // Positions the dialog relative to the active window; if no window is active the
            // default position is kept.
            Window currentActiveWindow = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
            if (currentActiveWindow != null)
            {
                ss.Left = currentActiveWindow.Left + 300;
                ss.Top = currentActiveWindow.Top + 300;
            }

            if (ss.ShowDialog() != true)
            {
                tmpDrv.ID_Driver = AddMissingDriver(tmpDrv.Name, tmpDrv.Family,ss.Sectors,true);
                return true;
            }
            return false;
        }
        /// <summary>
        /// A case-insensitive match on first and family name reuses that ID and adds nothing.
        /// Otherwise, a false AlertPresent first asks the user, and No returns the ID from InitStar
        /// unregistered. A new driver gets the highest ID plus one, is appended, and the whole
        /// registry is saved to XML, with the outcome logged.
        /// </summary>
        public int AddMissingDriver(string name, string family,string Team, bool AlertPresent)
        {
            ENG_Serialization Eng_Serial = new ENG_Serialization();
            DAT_Driver Driver = new DAT_Driver();
            Driver.InitStar();
            Driver.First_Name = name;
            Driver.Family_Name = family;
            Driver.Team=Team;
            int od = DAT_Global.ElencoDriver.FindIndex(x => x.First_Name.ToLower() == Driver.First_Name.ToLower() && x.Family_Name.ToLower() == Driver.Family_Name.ToLower());
            if (od>=0)
            {
                Driver.ID = DAT_Global.ElencoDriver[od].ID;
                if (AlertPresent)
                {
                    MessageBox.Show(ia.qr.J(), ia.qr.f(), MessageBoxButton.OK,MessageBoxImage.Warning);
                }
                
            }
            else
            {
                // When AlertPresent is already true, the new driver is added without asking.
                if (!AlertPresent)
                {
                    if (MessageBoxResult.Yes == MessageBox.Show(name + ia.qr.i() + family + ia.qr.j(), ia.qr.f(),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning))
                    {
                        AlertPresent = true;
                    }
                }

                if (AlertPresent)
                {
                    try
                    {
                        int i = 0;
                        
                        // Starting from 0 means an empty registry gives ID 1. Example: IDs 3, 7
                        // and 5 give 8.
                        foreach (var item in DAT_Global.ElencoDriver)
                        {
                            if (item.ID > i)
                            {
                                i = item.ID;
                            }
                        }

                        i++;
                        Driver.ID = i;
                    }
                    catch
                    {
                        Driver.ID = 0;
                    }
                    DAT_Global.ElencoDriver.Add(Driver);
                    try
                    {
                        // A failed save is only logged, and the driver stays in the in-memory
                        // list.
                        Eng_Serial.SaveXML(DAT_Global.CurrentSetting.DriverFolder + ia.qr.K(),
                        DAT_Global.ElencoDriver);
                        DAT_Global.Log.LogWrite(ia.qr.k());
                    }
                    catch
                    {
                        DAT_Global.Log.LogWrite(ia.qr.L());
                    }
                }
            }
            return Driver.ID;
        }
        /// <summary>
        /// Queues text and speaks queued entries in order until the queue is empty, including
        /// entries added meanwhile. VoiceSel 0 drops the queue without speaking. The name is the
        /// text before the first ia.qr.l(), and the time starts one character after it.
        /// </summary>
        public void Syntet(string ReadName, string ReadTime)
        {
            VoiceBox.Add(ReadName + ia.qr.l() + ReadTime);
            if (VoiceBox.Count == 1)
            {
                using SpeechSynthesizer synth = new SpeechSynthesizer();
                if (DAT_Global.CurrentSetting.VoiceSel!=0)
                {
                    while (VoiceBox.Count > 0)
                    {
                        ReadName = VoiceBox[0].Substring(0, VoiceBox[0].IndexOf(ia.qr.l()));
                        ReadTime = VoiceBox[0].Substring(VoiceBox[0].IndexOf(ia.qr.l()) + 1);
                        synth.SetOutputToDefaultAudioDevice();
                        // The voice name is the part of the availableVoice entry at VoiceSel
                        // before ia.qr.M().
                        synth.SelectVoice(DAT_Global.availableVoice[DAT_Global.CurrentSetting.VoiceSel].Substring(0,DAT_Global.availableVoice[DAT_Global.CurrentSetting.VoiceSel].IndexOf(ia.qr.M())));
                        synth.Rate = DAT_Global.CurrentSetting.VoiceRate;
                        synth.Volume = 100;
                        if (ReadTime.StartsWith(ia.qr.m()))
                        {
                            ReadTime = ReadTime.Substring(1);
                        }

                        try
                        {
                            // Speak blocks until done; failures are ignored, so the entry is still
                            // removed and the queue advances.
                            synth.Speak(ReadName + ia.qr.i() + ReadTime);

                        }
                        catch
                        {
                        }


                        VoiceBox.RemoveAt(0);
                    }
                }
                else
                {
                    VoiceBox.Clear();
                }

            }
        }

        /// <summary>
        /// Returns a new list and leaves the caller's order unchanged. Mode 1 sorts by laps, then
        /// earlier last passing; mode 2 by laps, sectors, session and lane. With FinishLane, the
        /// laps-then-passing order is split into two groups; otherwise it sorts by laps, sectors
        /// and the smallest time of day in Best_Laps. Last and Min throw on empty progrTime or
        /// Best_Laps.
        /// </summary>
        public List<DAT_Driver_in_Race> RankOrder(List<DAT_Driver_in_Race>Rank,bool FinishLane,int NoneProgStart, long DurationMillis)
        {
            List<DAT_Driver_in_Race> ranked = new List<DAT_Driver_in_Race>();
            if (NoneProgStart == 1)
            {
                ranked = Rank.OrderByDescending(order => order.RealTotalLaps).ThenBy(order =>
                            order.progrTime.Last()).ToList();
                return ranked;
            }
            else if (NoneProgStart == 2)
            {
                ranked = Rank.OrderByDescending(order => order.RealTotalLaps).ThenByDescending(order =>
                            order.Total_Sectors).ThenBy(order => order.Starting_Session)
                            .ThenBy(order => order.Starting_Lane).ToList();
                return ranked;
            }
            else if (FinishLane)
            {
                Rank = Rank.OrderByDescending(order => order.RealTotalLaps).ThenBy(order =>
                            order.progrTime.Last()).ToList();
                foreach (var item in Rank)
                {
                    // Finishers past the duration come first, then the rest, each keeping the lap
                    // order. A passing exactly at DurationMillis falls in the second group.
                    if (item.progrTime.Last().TimeOfDay.TotalMilliseconds>DurationMillis)
                    {
                        ranked.Add(item);
                    }
                }
                foreach (var item in Rank)
                {
                    if (item.progrTime.Last().TimeOfDay.TotalMilliseconds <= DurationMillis)
                    {
                        ranked.Add(item);
                    }
                }
            }
            else
            {
                ranked = Rank.OrderByDescending(order => order.RealTotalLaps).ThenByDescending(order =>
                            order.Total_Sectors).ThenBy(order =>
                            order.Best_Laps.Min(t => t.TimeOfDay)).ToList();
            }
            return ranked;
        }
        /// <summary>
        /// Lanes are numbered from 1 and joined with ia.qr.N(). Order 1 puts odd lanes up, then
        /// even lanes down; six lanes give 1, 3, 5, 6, 4, 2. Any other order besides 0 returns
        /// originalSeq.
        /// </summary>
        public string GenerateSequence(string originalSeq, int Lanes,int order)
        {
            if (order==0)
            {
                
                return string.Join(ia.qr.N(), Enumerable.Range(1, Lanes));
                
            }
            else if (order==1)
            {
                var oddNumbers = Enumerable.Range(1, Lanes).Where(x => x % 2 != 0);
                var evenNumbers = Enumerable.Range(1, Lanes).Where(x => x % 2 == 0).Reverse();
                return string.Join(ia.qr.N(), oddNumbers.Concat(evenNumbers));

            }

            return originalSeq;
        }
        #endregion
        #region Graphic
        
        /// <summary>
        /// Splits X items into groups that differ in size by at most one, aiming at N + m, and
        /// splits again into ceil(X / N) groups if one falls below N. Example: X 10, N 3, m 1 give
        /// three groups [4, 3, 3]. X must be positive, since Min throws on no groups.
        /// </summary>
        public List<int> CreateGroups(int X, int N, int m)
        {
            int k = N + m;
            int g = (int)Math.Ceiling((double)X / k);

            List<int> splitGroups(int g)
            {
                // The first remainder groups get one extra: X 11 in 3 groups gives [4, 4, 3].
                int baseSize = X / g;
                int remainder = X % g;

                List<int> groups = new List<int>();
                for (int i = 0; i < g; i++)
                {
                    groups.Add(baseSize + (remainder-- > 0 ? 1 : 0));
                }

                return groups;
            }
            List<int> groups = splitGroups(g);
            if (groups.Min()<N)
            {
                // se mi trovo un numero di elementi minori di N nella coppia allora
                // effettuo nuovamente lo split dividendo il gruppo totale per N
                g = (int)Math.Ceiling((double)X / N);
                groups = splitGroups(g);
            }
            // devo verificare che ci siano gruppi minori di N
            var backward = groups.Where(x => x < N).OrderBy(x => x).ToList();
            var forward = groups.Where(x => x >= N).OrderByDescending(x => x).ToList();
            if (backward.Any())
            {
                backward.AddRange(forward);
            }
            else
            {
                backward = forward;
            }
            return backward;
        }

        
        #endregion
    }
}
