// Stands for the program's hidden strings: the string tables that the code calls (it.rr, ia.qr, RR,
// SR, uC_finalRank, Strings, AppStrings, Keys, NORRELIXConst, LangResources,
// DAT_Global_Translator_Enums and the *Str() and constant members that no class declared). Their
// text is not in this tree; each member returns its own name, but for a value that data, a file or
// a control needs in a form (a format, colour, separator, file name, key): the comment above such a
// member names the caller that fixes it.
namespace it
{
    public static class rr
    {
        // Search pattern: Pan_Sett, Pan_V2_Pract, UC_CarPopup refuse a typed character it matches in their number boxes, as UC_V2_AddCom.PreviewTextInput.
        public static string @do() => "[^0-9]+";
        // Win_WarmUp LaneCountdown.ColorBrush: the property it notifies.
        public static string @if() => "ColorBrush";
        // The club logo folder that MainWindow reads (Pan_Sett).
        public static string ae() => "Logos\\";
        // The settings file that ENG_Initialization.Get_Init_Settings reads (Pan_Sett saves it).
        public static string aF() => "Setting.xml";
        // The track file that Pan_V2_Track saves and loads (Pan_Sett reads it).
        public static string aG() => "/_TRACK_DAT.dat";
        public static string ah() => nameof(ah);
        // The club logo folder that MainWindow reads (Pan_Sett).
        public static string ai() => "Logos\\";
        public static string aj() => nameof(aj);
        public static string Bc() => nameof(Bc);
        public static string bg() => nameof(bg);
        public static string bH() => nameof(bH);
        public static string bI() => nameof(bI);
        public static string BL() => nameof(BL);
        // The licence file that ENG_License.CheckLicense reads (Pan_Sett copies to it).
        public static string Bl() => "License.tmp";
        public static string bn() => nameof(bn);
        public static string bO() => nameof(bO);
        public static string bo() => nameof(bo);
        public static string bP() => nameof(bP);
        public static string bp() => nameof(bp);
        // The XmlWriter indentation, its default (ENG_Serialization.SerializeToXml).
        public static string bQ() => "  ";
        // The encoding that the StringWriter declares (ENG_Serialization.SerializeToXml).
        public static string bq() => "utf-16";
        // The encoding that SaveXML writes (ENG_Serialization.SerializeToXml).
        public static string bR() => "utf-8";
        public static string br() => nameof(br);
        public static string bS() => nameof(bS);
        public static string bs() => nameof(bs);
        // The interface name that Pan_V2_Race compares (Pan_Sett stores it).
        public static string bT() => "DSx00-USB Dragster";
        public static string bt() => nameof(bt);
        public static string bU() => nameof(bU);
        public static string bu() => nameof(bu);
        public static string bV() => nameof(bV);
        public static string bv() => nameof(bv);
        // TimeSpan format: UC_V2_EditLap.BTN_Save_Click, PrintDatetime's form, as its twin UC_V2_EditLap.2.xaml.cs spells it.
        public static string BW() => @"hh\:mm\:ss\:fff";
        public static string bW() => nameof(bW);
        public static string bw() => nameof(bw);
        public static string bX() => nameof(bX);
        public static string bx() => nameof(bx);
        // The path separator that Pan_RaceFinal builds the race folder with (Pan_Data_Cat).
        public static string BY() => "/";
        // Its replacement in Pan_RaceFinal's category folder (Pan_Data_Cat).
        public static string By() => "@";
        public static string bY() => nameof(bY);
        public static string by() => nameof(by);
        public static string bZ() => nameof(bZ);
        public static string bz() => nameof(bz);
        public static string CA() => nameof(CA);
        public static string Ca() => nameof(Ca);
        // Number format: ENG_System logs the command bytes, "X2" as ENG_System.2.cs spells it.
        public static string ca() => "X2";
        public static string CB() => nameof(CB);
        public static string Cb() => nameof(Cb);
        // The separator that Pan_Intro and Pan_Sett split users-file lines on.
        public static string cB() => ":";
        public static string cb() => nameof(cb);
        public static string CC() => nameof(CC);
        public static string Cc() => nameof(Cc);
        public static string cC() => nameof(cC);
        public static string cc() => nameof(cc);
        public static string CD() => nameof(CD);
        public static string Cd() => nameof(Cd);
        public static string cD() => nameof(cD);
        public static string cd() => nameof(cd);
        public static string CE() => nameof(CE);
        public static string Ce() => nameof(Ce);
        public static string cE() => nameof(cE);
        // Number format: ChartUtils.CreateHistogram bounds of buckets under 0.15 wide, one decimal more than M.
        public static string ce() => "F2";
        public static string CF() => nameof(CF);
        public static string Cf() => nameof(Cf);
        public static string cF() => nameof(cF);
        public static string cf() => nameof(cf);
        public static string CG() => nameof(CG);
        public static string Cg() => nameof(Cg);
        public static string cG() => nameof(cG);
        // Colour: ChartUtils.Axis heading once laps were set aside.
        public static string cg() => "Red";
        public static string CH() => nameof(CH);
        public static string Ch() => nameof(Ch);
        // Colour: ChartUtils.Axis outlier text in the tooltip.
        public static string cH() => "White";
        public static string ch() => nameof(ch);
        public static string CI() => nameof(CI);
        public static string Ci() => nameof(Ci);
        // Colour: ChartUtils.Axis tooltip background.
        public static string cI() => "Black";
        // Colour: ChartUtils.Axis tooltip border.
        public static string ci() => "Gray";
        // Cj + CJ start every NORRELIX line (ENG_System AUX framing); the prefixes, left as names, share only the empty start.
        public static string CJ() => "";
        // See CJ (ENG_System AUX framing, which prefixes the line from CJ on with Cj).
        public static string Cj() => "";
        // Colour: ChartUtils.Axis and the UC_DataPlotting constructor, chart box border.
        public static string cJ() => "Gray";
        // Colour: ChartUtils.Axis and the UC_DataPlotting constructor, chart box background.
        public static string cj() => "Black";
        // GUID: ENG_System.NUS_SERVICE_UUID, the Nordic UART Service, spelled so in ENG_System.2.cs.
        public static string CK() => "6e400001-b5a3-f393-e0a9-e50e24dcca9e";
        public static string Cm() => nameof(Cm);
        public static string CN() => nameof(CN);
        public static string Cn() => nameof(Cn);
        public static string CO() => nameof(CO);
        public static string Co() => nameof(Co);
        public static string CP() => nameof(CP);
        public static string Cp() => nameof(Cp);
        public static string CQ() => nameof(CQ);
        public static string Cq() => nameof(Cq);
        public static string CR() => nameof(CR);
        public static string Cr() => nameof(Cr);
        public static string CS() => nameof(CS);
        public static string CT() => nameof(CT);
        public static string Ct() => nameof(Ct);
        public static string CU() => nameof(CU);
        public static string Cu() => nameof(Cu);
        // The club logo pattern that MainWindow searches (Pan_Sett).
        public static string cU() => "ASDLogo.*";
        // The club logo path that MainWindow loads (Pan_Sett writes it).
        public static string cu() => @"Logos\ASDLogo";
        public static string Cv() => nameof(Cv);
        public static string cV() => nameof(cV);
        public static string CW() => nameof(CW);
        public static string Cw() => nameof(Cw);
        public static string cW() => nameof(cW);
        public static string CX() => nameof(CX);
        public static string Cx() => nameof(Cx);
        public static string cx() => nameof(cx);
        public static string CY() => nameof(CY);
        public static string CZ() => nameof(CZ);
        public static string Cz() => nameof(Cz);
        public static string da() => nameof(da);
        public static string Db() => nameof(Db);
        public static string dB() => nameof(dB);
        // The car list that ENG_Initialization.Init_Cars reads (Pan_Car, UC_CarPopup).
        public static string DE() => "CarList.xml";
        public static string De() => nameof(De);
        public static string DF() => nameof(DF);
        public static string Df() => nameof(Df);
        // Dialog filter: Pan_Data_Cat.BTN_ViewRace_Click/BTN_Pract_Click and Pan_V2_Pract.BTN_Driver_Click open log_*.xml races, .XMLP turns and driver lists saved with no extension.
        public static string Dg() => "*.*|*.*";
        public static string DH() => nameof(DH);
        public static string Dh() => nameof(Dh);
        public static string DI() => nameof(DI);
        public static string Di() => nameof(Di);
        // The race files that Pan_RaceFinal writes as "log_" + name + ".xml" (Pan_Data_Cat searches them).
        public static string DJ() => "log_*.xml";
        public static string Dj() => nameof(Dj);
        public static string DK() => nameof(DK);
        public static string Dk() => nameof(Dk);
        // Separator: Pan_Data_Cat.BTN_ViewCategory_Click, the standings table's fields, Properties.Resources.Comma in Pan_Data_Cat.2.xaml.cs.
        public static string DL() => ",";
        // File suffix: Pan_Data_Cat.BTN_ViewCategory_Click, the standings table, Properties.Resources.CSV in Pan_Data_Cat.2.xaml.cs.
        public static string Dl() => ".csv";
        public static string dL() => nameof(dL);
        // The file-name date of LogName that Pan_V2_Start sets (Pan_Data_Cat).
        public static string DM() => "yyyyMMdd_HHmm";
        public static string Dm() => nameof(Dm);
        // Regex of rejected input: Pan_V2_Pract, Pan_Sett and Pan_Data_Cat rotation and points boxes, as Pan_V2_Track spells it.
        public static string DN() => "[^0-9-]+$";
        public static string Dn() => nameof(Dn);
        public static string dn() => nameof(dn);
        public static string dO() => nameof(dO);
        // The text WPF gives PreviewTextInput for Enter (UC_CarPopup).
        public static string dP() => "\r";
        public static string dp() => nameof(dp);
        // Regex of rejected input: UC_V2_EditLap lap-time box, as its twin UC_V2_EditLap.2.xaml.cs spells it.
        public static string dR() => @"^[^0-9:,.]+$";
        public static string Ea() => nameof(Ea);
        public static string eA() => nameof(eA);
        public static string EB() => nameof(EB);
        public static string Eb() => nameof(Eb);
        public static string eB() => nameof(eB);
        public static string eb() => nameof(eb);
        // Date format: the Pan_Sett constructor and Pan_Sett.BTN_Register_Click, expiry date, as MainWindow.OnRegistrationCheckCompleted prints it.
        public static string EC() => "dd/MM/yyyy";
        public static string Ec() => nameof(Ec);
        public static string eC() => nameof(eC);
        public static string ec() => nameof(ec);
        public static string ED() => nameof(ED);
        public static string Ed() => nameof(Ed);
        public static string eD() => nameof(eD);
        public static string ed() => nameof(ed);
        public static string EE() => nameof(EE);
        public static string Ee() => nameof(Ee);
        // The Windows program that opens a folder (Pan_Sett Process.Start).
        public static string eE() => "explorer.exe";
        public static string ee() => nameof(ee);
        public static string EF() => nameof(EF);
        public static string Ef() => nameof(Ef);
        public static string eF() => nameof(eF);
        public static string ef() => nameof(ef);
        public static string EG() => nameof(EG);
        // Number format: Pan_Sett.BTN_Send_Cfg_Click Duration, Debounce, Penalty of the configuration line.
        public static string Eg() => "D";
        // Pan_V2_Pract live-data line: the field separator, as Pan_V2_Race spells that line (Pan_Sett's configuration lines too).
        public static string EH() => "\t";
        // Number format: UC_V2_Pract.Update lap number, "D2" as its twin NORRELIX_UC_V2_Pract.xaml.cs; also Pan_Sett.BTN_Send_Cfg_Click TimeOut.
        public static string Eh() => "D2";
        public static string EI() => nameof(EI);
        public static string Ei() => nameof(Ei);
        public static string EJ() => nameof(EJ);
        // Number format: Pan_V2_Pract.RankInit/RefreshRank lane numbers; Pan_Sett.BTN_SdAuxCfg_Click mode and baud index.
        public static string Ej() => "D";
        // Number format: Pan_Sett.BTN_SdAuxCfg_Click bridge baud.
        public static string EK() => "D";
        // Pan_V2_Pract live-data line: its end, as Pan_V2_Race spells that line (Pan_Sett's AUX configuration line too).
        public static string Ek() => ";";
        public static string EL() => nameof(EL);
        public static string El() => nameof(El);
        // Number: Pan_Sett.TB_Rate_TextInput lower limit of the speech rate (-10..10).
        public static string EM() => "-10";
        // Number: Pan_Sett.TB_Rate_TextInput upper limit of the speech rate (-10..10).
        public static string Em() => "10";
        // Number: Pan_Sett.TB_Rate_TextInput, what a non-numeric speech rate becomes.
        public static string EN() => "0";
        // Dialog filter: Pan_Sett.BTN_Register_Click licence file, which ENG_License.CheckLicense reads under any name.
        public static string En() => "*.*|*.*";
        public static string EO() => nameof(EO);
        public static string Eo() => nameof(Eo);
        public static string EP() => nameof(EP);
        public static string Ep() => nameof(Ep);
        // Dialog filter: Pan_Sett.BTN_Logo_Click club logo, read by BitmapImage.
        public static string EQ() => "*.png;*.jpg;*.bmp|*.png;*.jpg;*.bmp";
        // Dialog filter: Pan_Sett.BTN_Upload_FW_Click encrypted firmware file, any name.
        public static string Eq() => "*.*|*.*";
        public static string ER() => nameof(ER);
        public static string Er() => nameof(Er);
        public static string ES() => nameof(ES);
        public static string Es() => nameof(Es);
        public static string ET() => nameof(ET);
        public static string Et() => nameof(Et);
        public static string et() => nameof(et);
        public static string EU() => nameof(EU);
        public static string Eu() => nameof(Eu);
        // Pan_V2_Pract live-data line: its start, as Pan_V2_Race spells that line.
        public static string eU() => "LaneNumber=";
        public static string eu() => nameof(eu);
        public static string EV() => nameof(EV);
        public static string Ev() => nameof(Ev);
        public static string eV() => nameof(eV);
        public static string ev() => nameof(ev);
        public static string EW() => nameof(EW);
        public static string Ew() => nameof(Ew);
        public static string eW() => nameof(eW);
        public static string ew() => nameof(ew);
        public static string EX() => nameof(EX);
        public static string eX() => nameof(eX);
        public static string ex() => nameof(ex);
        public static string Ey() => nameof(Ey);
        public static string eY() => nameof(eY);
        public static string ey() => nameof(ey);
        public static string eZ() => nameof(eZ);
        public static string ez() => nameof(ez);
        // The line end that ENG_System.GetCompleteLines consumes (one char, '\r' trimmed) and LoadXML's header end.
        public static string F() => "\n";
        public static string Fa() => nameof(Fa);
        // Number format: Pan_V2_Pract.RefreshRank places and UC_V2_Race_Vert.Update_Lane/Update sector gap (ints).
        public static string FB() => "D";
        public static string FJ() => nameof(FJ);
        public static string Fq() => nameof(Fq);
        public static string FR() => nameof(FR);
        public static string fX() => nameof(fX);
        public static string fx() => nameof(fx);
        public static string fy() => nameof(fy);
        public static string fZ() => nameof(fZ);
        public static string Gb() => nameof(Gb);
        public static string gi() => nameof(gi);
        public static string gj() => nameof(gj);
        public static string gm() => nameof(gm);
        public static string gn() => nameof(gn);
        public static string GV() => nameof(GV);
        public static string Gv() => nameof(Gv);
        public static string GW() => nameof(GW);
        public static string Gw() => nameof(Gw);
        // UC_V2_EditLap.BTN_AddSubLap_Click: the + button's x:Name in UC_V2_EditLap.xaml.
        public static string GX() => "psb";
        // UC_V2_EditLap.BTN_AddSubLap_Click: the - button's x:Name in UC_V2_EditLap.xaml.
        public static string Gx() => "mns";
        // UC_V2_EditLap.BTN_AddSubLap_Click: the - button's x:Name in UC_V2_EditLap.xaml.
        public static string GY() => "mns";
        public static string Gy() => nameof(Gy);
        // Regex: UC_V2_EditLap.BTN_Save_Click, PrintDatetime's HH:mm:ss:fff, as its twin UC_V2_EditLap.2.xaml.cs spells it.
        public static string GZ() => @"^([0-9]{2}):([0-9]{2}):([0-9]{2}):([0-9]{3})$";
        // TimeSpan format: UC_V2_EditLap.BTN_Save_Click, first of the two tried, as its twin UC_V2_EditLap.2.xaml.cs spells it.
        public static string Gz() => @"mm\:ss\:ff\:fff";
        public static string H() => nameof(H);
        // The empty text that ENG_System seeds its buffers with and Pan_Car clears its search boxes to.
        public static string h() => "";
        public static string Ha() => nameof(Ha);
        public static string HB() => nameof(HB);
        public static string Hb() => nameof(Hb);
        public static string HC() => nameof(HC);
        public static string Hc() => nameof(Hc);
        public static string HD() => nameof(HD);
        public static string Hd() => nameof(Hd);
        public static string HE() => nameof(HE);
        // TimeSpan format: Win_WarmUp and Win_RaceSummaryModal durations, as Pan_V2_Race.UIupdate prints a duration.
        public static string He() => @"m\:ss";
        public static string HF() => nameof(HF);
        public static string Hf() => nameof(Hf);
        public static string HG() => nameof(HG);
        public static string Hg() => nameof(Hg);
        public static string HH() => nameof(HH);
        public static string Hh() => nameof(Hh);
        public static string HK() => nameof(HK);
        public static string Hk() => nameof(Hk);
        public static string HL() => nameof(HL);
        public static string Hl() => nameof(Hl);
        public static string HM() => nameof(HM);
        public static string Hm() => nameof(Hm);
        public static string HN() => nameof(HN);
        public static string Hn() => nameof(Hn);
        public static string HO() => nameof(HO);
        // TimeSpan format: ENG_System.Interpreter spoken lap time, as ENG_System.2.cs spells it.
        public static string hP() => @"h\:mm\:ss";
        // TimeSpan format: ENG_System.Interpreter spoken lap time, as ENG_System.2.cs spells it.
        public static string hp() => @"h\:mm\:ss";
        public static string hQ() => nameof(hQ);
        // GUID: ENG_System.ConnectBARTAsync, the NUS TX characteristic (also in ENG_System.2.cs), as the Nordic UART Service fixes it.
        public static string hq() => "6e400003-b5a3-f393-e0a9-e50e24dcca9e";
        // GUID: ENG_System.ConnectBARTAsync, the NUS RX characteristic (also in ENG_System.2.cs), as the Nordic UART Service fixes it.
        public static string hR() => "6e400002-b5a3-f393-e0a9-e50e24dcca9e";
        public static string hr() => nameof(hr);
        public static string hS() => nameof(hS);
        public static string hs() => nameof(hs);
        public static string hT() => nameof(hT);
        public static string ht() => nameof(ht);
        public static string hU() => nameof(hU);
        public static string hu() => nameof(hu);
        public static string hV() => nameof(hV);
        public static string hz() => nameof(hz);
        // Number format: ChartUtils.CreateHistogram an outlier lap in seconds.
        public static string IA() => "F3";
        public static string Ia() => nameof(Ia);
        // UC_V2_EditLap.FinalChange: the time box x:Name in UC_V2_EditLap.xaml (comment beside it).
        public static string IB() => "TB_Bottom";
        // Win_WarmUp LaneCountdown.LaneName: the property it notifies.
        public static string iE() => "LaneName";
        // Win_WarmUp LaneCountdown.DriverName: the property it notifies.
        public static string ie() => "DriverName";
        // Win_WarmUp LaneCountdown.Remaining: the property it notifies.
        public static string iF() => "Remaining";
        public static string Ig() => nameof(Ig);
        // Win_WarmUp LaneCountdown.ProgressPercent: the property it notifies.
        public static string iG() => "ProgressPercent";
        // Win_WarmUp LaneCountdown.ProgressPercent/CarVerticalOffset: the property it notifies.
        public static string ig() => "CarMargin";
        public static string IH() => nameof(IH);
        public static string Ih() => nameof(Ih);
        // Win_WarmUp LaneCountdown.ProgressPercent: the property it notifies.
        public static string iH() => "ProgressWidth";
        // Win_WarmUp LaneCountdown.CarVerticalOffset: the property it notifies.
        public static string ih() => "CarVerticalOffset";
        public static string II() => nameof(II);
        public static string Ii() => nameof(Ii);
        // Win_WarmUp LaneCountdown.Opacity: the property it notifies.
        public static string iI() => "Opacity";
        public static string IJ() => nameof(IJ);
        public static string Ij() => nameof(Ij);
        public static string IK() => nameof(IK);
        public static string iL() => nameof(iL);
        public static string il() => nameof(il);
        public static string iM() => nameof(iM);
        public static string im() => nameof(im);
        public static string Ir() => nameof(Ir);
        // UC_V2_Race_Vert.PenaltyFlag: the text UC_V2_Race_4.PenaltyFlag shows the flag for.
        public static string ir() => "true";
        public static string IS() => nameof(IS);
        // Number format "0": ChartUtils.Axis Y-axis counts; also Pan_Car Format_date's pad, the zero of UC_V2_Pract/Win_WarmUp, Pan_Sett's off flag.
        public static string k() => "0";
        // The rotation separator that Pan_V2_Pract parses, also the no-port marker (ENG_System.InitCom) and placeholder.
        public static string l() => "-";
        // Number format: ChartUtils.CreateHistogram bucket bounds.
        public static string M() => "F1";
        public static string O() => nameof(O);
        public static string Q() => nameof(Q);
        // The interface name that Pan_V2_Race compares (Pan_Sett stores it).
        public static string u() => "NORRELIX RF Master";
        // The character that Pan_RaceFinal replaces in the category folder (Pan_Data_Cat).
        public static string V() => "/";
    }
}

namespace ia
{
    public static class qr
    {
        // Time: DSx00_interface.RxTranslate, the first lap's fixed time, for DateTime.Parse.
        public static string @as() => "00:00:00";
        // The login button's name in Pan_Intro.xaml.
        public static string @do() => "BTN_Go";
        public static string al() => nameof(al);
        // Pan_V2_DriversTeams.TabC_SelChanged: the driver tab's Tag in Pan_V2_DriversTeams.xaml (DSx00 countdown text too).
        public static string aO() => "Driver";
        public static string ao() => nameof(ao);
        public static string aP() => nameof(aP);
        public static string ap() => nameof(ap);
        public static string aQ() => nameof(aQ);
        public static string aq() => nameof(aq);
        public static string aR() => nameof(aR);
        public static string ar() => nameof(ar);
        public static string aS() => nameof(aS);
        // Number format: DSx00_interface.RxTranslate, a BCD byte's two digits (and the hex dump).
        public static string aT() => "X2";
        // DSx00_interface.RxTranslate: time separator that DateTime.Parse reads.
        public static string at() => ":";
        // DSx00_interface.RxTranslate: separator before the fraction digits, for DateTime.Parse.
        public static string aU() => ".";
        public static string au() => nameof(au);
        public static string aV() => nameof(aV);
        public static string av() => nameof(av);
        public static string aW() => nameof(aW);
        public static string aw() => nameof(aw);
        public static string aX() => nameof(aX);
        public static string ax() => nameof(ax);
        public static string aY() => nameof(aY);
        public static string ay() => nameof(ay);
        public static string aZ() => nameof(aZ);
        public static string az() => nameof(az);
        public static string b() => nameof(b);
        public static string BA() => nameof(BA);
        public static string Ba() => nameof(Ba);
        public static string BB() => nameof(BB);
        public static string Bb() => nameof(Bb);
        public static string BC() => nameof(BC);
        public static string Bc() => nameof(Bc);
        public static string BD() => nameof(BD);
        public static string Bd() => nameof(Bd);
        public static string BE() => nameof(BE);
        public static string Be() => nameof(Be);
        // Regex of rejected input: Pan_V2_DriversTeams.PreviewTextInput, as Pan_V2_Champ.PreviewTextInput spells it.
        public static string Bh() => "[^0-9.-]+";
        // The driver list that ENG_Initialization.Init_Drivers reads (Pan_V2_DriversTeams).
        public static string Bl() => "DriverList.xml";
        // Pan_V2_DriversTeams.LV_Driver_MouseClick/LV_Team_MouseClick/Lsb_Drv_Insert photo extension: SaveAsPng writes PNG.
        public static string bN() => ".png";
        public static string bT() => nameof(bT);
        // Regex of rejected input: Pan_V2_DriversTeams.PreviewRank, as Pan_V2_Champ.PreviewRank spells it.
        public static string bz() => "[^0-9-]+";
        public static string Cd() => nameof(Cd);
        public static string Cg() => nameof(Cg);
        public static string CH() => nameof(CH);
        public static string Ch() => nameof(Ch);
        public static string CI() => nameof(CI);
        public static string Ci() => nameof(Ci);
        public static string CJ() => nameof(CJ);
        public static string Cj() => nameof(Cj);
        public static string CK() => nameof(CK);
        public static string Ck() => nameof(Ck);
        public static string CL() => nameof(CL);
        // The team list that ENG_Initialization.Init_Teams reads (Pan_V2_DriversTeams).
        public static string Cl() => "TeamList.xml";
        public static string CM() => nameof(CM);
        public static string Cm() => nameof(Cm);
        public static string CN() => nameof(CN);
        // Dialog filter: Pan_V2_DriversTeams.ImgDriver_MouseLeftButtonDown photo, read by BitmapImage.
        public static string Cn() => "*.png;*.jpg;*.bmp|*.png;*.jpg;*.bmp";
        // Pan_V2_DriversTeams.ImgDriver_MouseLeftButtonDown photo name: ID + bN, as the loader builds it.
        public static string CO() => "{0}.png";
        // Pan_V2_DriversTeams.TabC_SelChanged: the team tab's Tag in Pan_V2_DriversTeams.xaml.
        public static string Co() => "Team";
        public static string dN() => nameof(dN);
        public static string dn() => nameof(dn);
        // Colour: the Pan_Intro constructor's background through ChangeColor; nothing fixes it: a neutral colour.
        public static string dO() => "Gray";
        // The Slot button's name in Pan_Intro.xaml.
        public static string dP() => "BTN_Enter";
        // The RC button's name in Pan_Intro.xaml.
        public static string dp() => "BTN_Enter_RC";
        public static string dQ() => nameof(dQ);
        public static string dq() => nameof(dq);
        // The users file that Pan_Sett writes (Pan_Intro reads it at login).
        public static string dR() => it.rr.ah();
        public static string dr() => nameof(dr);
        // Format: Pan_Intro.BTN_Enter_Click login log line of the date and the user; nothing fixes it: both printed plainly.
        public static string dS() => "{0} {1}";
        public static string ds() => nameof(ds);
        public static string dT() => nameof(dT);
        public static string dt() => nameof(dt);
        public static string dU() => nameof(dU);
        public static string du() => nameof(du);
        public static string dV() => nameof(dV);
        public static string dv() => nameof(dv);
        public static string dW() => nameof(dW);
        public static string F() => nameof(F);
        public static string f() => nameof(f);
        public static string G() => nameof(G);
        public static string g() => nameof(g);
        public static string H() => nameof(H);
        public static string h() => nameof(h);
        public static string I() => nameof(I);
        // Separator: ENG_General joins first and family names, and a name and the spoken lap time.
        public static string i() => " ";
        public static string J() => nameof(J);
        public static string j() => nameof(j);
        // The driver list that ENG_Initialization.Init_Drivers reads (ENG_General).
        public static string K() => "DriverList.xml";
        public static string k() => nameof(k);
        public static string L() => nameof(L);
        // One-character separator that ENG_General.Syntet joins name and time with and splits on: no name holds it.
        public static string l() => "|";
        // The separator that ENG_Initialization writes into voice names (ENG_General.Syntet).
        public static string M() => " - ";
        public static string m() => nameof(m);
        // The rotation separator that Pan_V2_Track and Pan_V2_Pract parse (ENG_General.GenerateSequence).
        public static string N() => "-";
    }
}

namespace NORRELIX.ENG
{
    public static class LangResources
    {
        public const string Gen_ErrorReceivedOn = nameof(Gen_ErrorReceivedOn);
        public const string Gen_InitPage2dot0 = nameof(Gen_InitPage2dot0);
        public const string Gen_OpenPage2dot0_2 = nameof(Gen_OpenPage2dot0_2);
        public const string Gen_OpenPage2dot0_3 = nameof(Gen_OpenPage2dot0_3);
        public const string Gen_RaceTag = nameof(Gen_RaceTag);
        public const string Gen_RequestPage2dot0_0 = nameof(Gen_RequestPage2dot0_0);
        public const string Gen_RequestPage2dot0_1 = nameof(Gen_RequestPage2dot0_1);
        public const string Gen_RequestPage2dot0_4 = nameof(Gen_RequestPage2dot0_4);
        public const string Gen_RequestPage2dot0_5 = nameof(Gen_RequestPage2dot0_5);
        public const string Gen_RequestPage2dot0_6 = nameof(Gen_RequestPage2dot0_6);
        public const string Gen_RequestPage2dot0_7 = nameof(Gen_RequestPage2dot0_7);
        public const string Gen_RequestPage2dot0_8 = nameof(Gen_RequestPage2dot0_8);
        public const string Gen_RequestPage2dot0_9 = nameof(Gen_RequestPage2dot0_9);
        public const string Gen_UserCommand_0050 = nameof(Gen_UserCommand_0050);
        public const string Gen_UserCommand_0100 = nameof(Gen_UserCommand_0100);
    }
}

namespace NORRELIX
{
    public static class RR
    {
        public static string GO() => nameof(GO);
        public static string Go() => nameof(Go);
        public static string GP() => nameof(GP);
        // Number format: UC_Gauge.Update, as its twin NORRELIX_UC_Gauge.xaml.cs spells it.
        public static string h() => "D";
        public static string IY() => nameof(IY);
        public static string Iy() => nameof(Iy);
        public static string IZ() => nameof(IZ);
        // Number format: UC_Gauge.Update, as its twin NORRELIX_UC_Gauge.xaml.cs spells it.
        public static string Iz() => "N2";
    }

    public static class SR
    {
        // The car list that ENG_Initialization.Init_Cars reads (Update_Car).
        public const string DE = "CarList.xml";
        public const string De = nameof(De);
        public const string dy = nameof(dy);
        public const string er = nameof(er);
        // The new line that Update_Car's TB_T (AcceptsReturn) gets for Enter.
        public const string F = "\r\n";
        public const string H = nameof(H);
        // The empty text that Update_Car puts in place of the new line.
        public const string h = "";
        public const string V = nameof(V);
    }

    public static class uC_finalRank
    {
        public const string fonttttt = nameof(fonttttt);
        public const string messageBlock1 = nameof(messageBlock1);
        // DateTime format: UC_V2_FinalRank.BTN_EditDriver_Click qualifying time, in a form that the same handler reads back.
        public const string messageBlock10 = @"HH\:mm\:ss\.fff";
        public const string messageBlock11 = nameof(messageBlock11);
        public const string messageBlock12 = nameof(messageBlock12);
        // ControlTemplate: UC_V2_FinalRank.BTN_EditDriver_Click XamlReader.Parse, the buttons' own Background, border and content.
        public const string messageBlock13 = "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" TargetType=\"Button\"><Border Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\" BorderThickness=\"{TemplateBinding BorderThickness}\"><ContentPresenter HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\"/></Border></ControlTemplate>";
        // Colour: UC_V2_FinalRank.BTN_EditDriver_Click car button.
        public const string messageBlock14 = "Gray";
        public const string messageBlock15 = nameof(messageBlock15);
        public const string messageBlock16 = nameof(messageBlock16);
        // Colour: UC_V2_FinalRank.BTN_EditDriver_Click Cancel button.
        public const string messageBlock17 = "Gray";
        // Colour: UC_V2_FinalRank.BTN_EditDriver_Click Cancel border.
        public const string messageBlock18 = "Gray";
        // Colour: UC_V2_FinalRank.BTN_EditDriver_Click Cancel shadow.
        public const string messageBlock19 = "Black";
        public const string messageBlock2 = nameof(messageBlock2);
        public const string messageBlock20 = nameof(messageBlock20);
        // Colour: UC_V2_FinalRank.BTN_EditDriver_Click Save button.
        public const string messageBlock21 = "Gray";
        // Colour: UC_V2_FinalRank.BTN_EditDriver_Click Save text.
        public const string messageBlock23 = "White";
        // Colour: UC_V2_FinalRank.BTN_EditDriver_Click Save shadow.
        public const string messageBlock24 = "Black";
        // Regex: UC_V2_FinalRank.BTN_EditDriver_Click, the messageBlock10 form.
        public const string messageBlock25 = @"^\d{2}:\d{2}:\d{2}\.\d{3}$";
        // Date prefix: UC_V2_FinalRank.BTN_EditDriver_Click, as Win_Driver_Editing.UpdateTqual spells it.
        public const string messageBlock26 = "01/01/0001 ";
        public const string messageBlock27 = nameof(messageBlock27);
        public const string messageBlock28 = nameof(messageBlock28);
        public const string messageBlock29 = nameof(messageBlock29);
        public const string messageBlock3 = nameof(messageBlock3);
        public const string messageBlock30 = nameof(messageBlock30);
        // Colour: UC_V2_FinalRank.BuildLapsGrid border of the race's best lap.
        public const string messageBlock31 = "White";
        public const string messageBlock4 = nameof(messageBlock4);
        // Regex of rejected input: UC_V2_FinalRank.PreviewTextInput, the integer points boxes.
        public const string messageBlock5 = "[^0-9-]+";
        public const string messageBlock6 = nameof(messageBlock6);
        public const string messageBlock7 = nameof(messageBlock7);
        public const string messageBlock8 = nameof(messageBlock8);
        public const string messageBlock9 = nameof(messageBlock9);
    }

    public static class Strings
    {
        public static string rr_a() => nameof(rr_a);
        // DAT_Driver_in_Race.Car raises its change under this property name (also CarDisplay's text with no car).
        public static string rr_r() => "Car";
        public static string rr_s() => nameof(rr_s);
        // DAT_Driver_in_Race.Car also raises CarDisplay, the property that shows it.
        public static string rr_ww() => "CarDisplay";
        // DAT_Driver_in_Race.Tqual raises its change under this property name.
        public static string rr_xx() => "Tqual";
        // DAT_Driver_in_Race.Tqual and TqualFormatted raise TqualFormatted, the property that shows it.
        public static string rr_yy() => "TqualFormatted";
        public static string rr_z() => nameof(rr_z);
        // DAT_Driver_in_Race.RankPos raises its change under this property name.
        public static string rr_zz() => "RankPos";
    }

    public static class AppStrings
    {
        public const string AverageLaps = nameof(AverageLaps);
        // Colour: the FloatingWindow constructor's average line, "Red" as its twin FloatingWindow.2.xaml.cs spells it.
        public const string ColorBest = "Red";
        // Brush key: the FloatingWindow constructor, as its twin FloatingWindow.2.xaml.cs spells it.
        public const string ColorDebounceLap = "DarkGreen";
        // Brush key: the FloatingWindow constructor, as its twin FloatingWindow.2.xaml.cs spells it.
        public const string ColorFirstLap = "White";
        // Colour: the FloatingWindow constructor's filtered average, as its twin FloatingWindow.2.xaml.cs spells it.
        public const string ColorLap100 = "Magenta";
        // Colour: the FloatingWindow constructor's average-laps line, as its twin FloatingWindow.2.xaml.cs spells it.
        public const string ColorLap5 = "Blue";
        // Colour: the FloatingWindow constructor, as its twin FloatingWindow.2.xaml.cs spells it.
        public const string ColorShortLap = "DarkGreen";
        // Brush key: the FloatingWindow constructor, as its twin FloatingWindow.2.xaml.cs spells it.
        public const string ColorSlowLap = "Orange";
        // Brush key: the FloatingWindow constructor, as its twin FloatingWindow.2.xaml.cs spells it.
        public const string ColorZeroLap = "Black";
        public const string ExtraLap = nameof(ExtraLap);
        public const string Lane = nameof(Lane);
        public const string Lap = nameof(Lap);
        public const string Lap100 = nameof(Lap100);
        // Number format: the FloatingWindow constructor's lap number, as its twin FloatingWindow.2.xaml.cs spells it.
        public const string LapNumberFormat = "{00,00}";
        public const string NumLap = nameof(NumLap);
        public const string NumOutliers = nameof(NumOutliers);
        public static string RoundRobinEmpty() => nameof(RoundRobinEmpty);
        public static string RoundRobinHeatsAway() => nameof(RoundRobinHeatsAway);
        public static string RoundRobinNextHeat() => nameof(RoundRobinNextHeat);
        public const string Zero = nameof(Zero);
    }

    public static class Keys
    {
        public const string A_APP_NAME = nameof(A_APP_NAME);
        public const string ASK_UPLOAD = nameof(ASK_UPLOAD);
        public const string ERROR = nameof(ERROR);
        public const string ERROR1 = nameof(ERROR1);
        public const string FINISH_QUIT_MESSAGE = nameof(FINISH_QUIT_MESSAGE);
        public const string LANE = nameof(LANE);
        public const string LOCAL = nameof(LOCAL);
        public const string LOG_FTP_1 = nameof(LOG_FTP_1);
        public const string LOG_FTP_3 = nameof(LOG_FTP_3);
        public const string MESSAGE_RETURN = nameof(MESSAGE_RETURN);
        public const string RETRIVE_STANDING_MANUAL = nameof(RETRIVE_STANDING_MANUAL);
        public const string SAVED_AND_SENT = nameof(SAVED_AND_SENT);
        public const string SUCCESS = nameof(SUCCESS);
        public const string SUCCESS1 = nameof(SUCCESS1);
    }

    public static class NORRELIXConst
    {
        public const string CMDcharGetLog = nameof(CMDcharGetLog);
        // The auxiliary interface name that Pan_Sett stores (Pan_Home asks it for GetAuxCfg).
        public static readonly string InterfAuxCan = it.rr.bS();
        // The NORRELIX interface name that Pan_Sett stores (Pan_Home asks it for GetHwCfg).
        public static readonly string InterfCan = it.rr.u();
        // The DSx00 interface name that Pan_Sett stores: the serial one giving GO/END/ABORT and no CFG (Pan_Home).
        public static readonly string InterfChr = it.rr.bT();
        public const string SRSHW = nameof(SRSHW);
    }

    public static class DAT_Global_Translator_Enums
    {
        public static class KeyDict
        {
            public const string StatusRace = nameof(StatusRace);
            public const string StatusReady = nameof(StatusReady);
            public const string StatusTransfer = nameof(StatusTransfer);
        }

        public static class KeyString
        {
            public const string Null = nameof(Null);
        }

        public static class String_FormatDict
        {
            // TimeSpan format: UC_V2_TurnTime.Update, as its twin NORRELIX_UC_V2_TurnTime.xaml.cs spells it.
            public const string no = @"hh\:mm\:ss\.fff";
        }
    }

    public static partial class DAT_Global
    {
        public const string COR_ConfirmRemove = nameof(COR_ConfirmRemove);
        public const string COR_Time = nameof(COR_Time);
        public const string CST_LblNA = nameof(CST_LblNA);
        public const string CST_SplitHeat = nameof(CST_SplitHeat);
        public const string CST_SplitLaps = nameof(CST_SplitLaps);
        public const string DeleteDriver = nameof(DeleteDriver);
        public const string EmptyConst = nameof(EmptyConst);
        public const string INT_Attention = nameof(INT_Attention);
        // Colour: UC_DriverEdit.InitDrv no lane, "White" as UC_V2_Sect.2.xaml.cs InitDrv spells it.
        public const string INT_GLNodata = "White";
        public const string MnoLane = nameof(MnoLane);
        // Regex of rejected input: UC_V2_TurnTime.PreviewTextInput the turn count, "[^0-9]+" as its twin NORRELIX_UC_V2_TurnTime.xaml.cs spells it.
        public const string Regex_InputAllChar = "[^0-9]+";
        public const string SES = nameof(SES);
        public const string Start = nameof(Start);
        public const string msgCaption = nameof(msgCaption);

        public static class MRM
        {
            public const string Best_Lap = nameof(Best_Lap);
            // Number format: UC_V2_Race_X.Update lap number, "00" as its twin UC_V2_Race_X.2.xaml.cs spells it.
            public const string digit_3 = "00";
            public const string EmptyString = nameof(EmptyString);
            public const string GapSlash = nameof(GapSlash);
            // UC_V2_Race_X.Update: the mark after the lap number, "." as its twin UC_V2_Race_X.2.xaml.cs spells it.
            public const string Nrisposto = ".";
            public const string PFR = nameof(PFR);
            public const string Spazio = nameof(Spazio);
            public const string UMgiro = nameof(UMgiro);
            public const string UMsec = nameof(UMsec);
        }
    }

    public partial class ENG_General
    {
        public string AddDriverErrorStr() => nameof(AddDriverErrorStr);
        // Search pattern: Pan_Qual.BTN_Rank_Click, the race files Pan_RaceFinal writes ("log_" + name + ".xml").
        public string AllFilesXMLStr() => "log_*.xml";
        public string AskStr() => nameof(AskStr);
        public string AttentionStr() => nameof(AttentionStr);
        // Regex of rejected input: Pan_Qual.PreviewTime, the qualifying time that ENG_Logger.ConvertToMilliseconds reads, as Win_Driver_Editing spells it.
        public string BlankNumberOnly() => "^[^0-9:'\"]+$";
        // Separator: Pan_Qual.TxtNameSearch_TextChanged searches "first name + blank + family name", as its comment says.
        public string BlankStr() => " ";
        public string BlueLight() => nameof(BlueLight);
        public string CalculateFinalStr() => nameof(CalculateFinalStr);
        public string CarChangedStr() => nameof(CarChangedStr);
        // The car list that ENG_Initialization.Init_Cars reads (Pan_Qual).
        public string CarXMLFile() => "CarList.xml";
        public string CleanName() => nameof(CleanName);
        public string DbChangedStr() => nameof(DbChangedStr);
        public string DriverAlreadyRaceStr() => nameof(DriverAlreadyRaceStr);
        public string DriverStr() => nameof(DriverStr);
        // The driver list that ENG_Initialization.Init_Drivers reads (Pan_Qual).
        public string DriverXMLFile() => "DriverList.xml";
        public string ErrorInDriverListStr() => nameof(ErrorInDriverListStr);
        public string ErrorStr() => nameof(ErrorStr);
        public string ID() => nameof(ID);
        public string LaneForQualStr() => nameof(LaneForQualStr);
        public string NoCar() => nameof(NoCar);
        public string NoCarChangeStr() => nameof(NoCarChangeStr);
        public string NoDbChangeStr() => nameof(NoDbChangeStr);
        public string NoDriverForRandomStr() => nameof(NoDriverForRandomStr);
        public string NoDriverFoundStr() => nameof(NoDriverFoundStr);
        public string NoDriverSelectedStr() => nameof(NoDriverSelectedStr);
        public string NoLaneSelectedStr() => nameof(NoLaneSelectedStr);
        public string NoSelectionStr() => nameof(NoSelectionStr);
        public string NoTagStr() => nameof(NoTagStr);
        public string NoTextEntryStr() => nameof(NoTextEntryStr);
        public string NotInDBStr() => nameof(NotInDBStr);
        public string NotInQualStr() => nameof(NotInQualStr);
        public string NotValidRaceStr() => nameof(NotValidRaceStr);
        // Dialog filter: Pan_Qual.BTN_List_Click lists ENG_Logger.Save_Drv_List writes with no extension.
        public string OpenDriverListFilter() => "*.*|*.*";
        public string PleaseConfirmStr() => nameof(PleaseConfirmStr);
        public string PositionStr() => nameof(PositionStr);
        public string QualyFileSubFolderStr() => nameof(QualyFileSubFolderStr);
        public string RankingErrorStr() => nameof(RankingErrorStr);
        public string ReadErrorStr() => nameof(ReadErrorStr);
        public string StandingsDriverStr() => nameof(StandingsDriverStr);
        public string StopGo() => nameof(StopGo);
        public string TextEntry() => nameof(TextEntry);
        public string TotalBestStr() => nameof(TotalBestStr);
        public string TotalStr() => nameof(TotalStr);
        public string WaitStr() => nameof(WaitStr);
        public string WarnDataStr() => nameof(WarnDataStr);
        public string WarningStr() => nameof(WarningStr);
    }
}

namespace NORRELIX.Properties
{
    internal partial class Resources
    {
        internal static string CULTURE => nameof(CULTURE);
        internal static string HW_VERS => nameof(HW_VERS);
        internal static string NO_ASD => nameof(NO_ASD);
        internal static string NO_DATA => nameof(NO_DATA);
        internal static string OFF => nameof(OFF);
        // The no-port marker that ENG_System.InitCom skips (DAT_Setting.Init).
        internal static string STR_NONE => it.rr.l();
        internal static string VERSION => nameof(VERSION);
    }
}

namespace NORRELIX
{
    public partial class ENG_Cripto
    {
        private string FirmwareSecret() => nameof(FirmwareSecret);
        private string IvSecret() => nameof(IvSecret);
    }
}
