// Stands for the program's hidden strings: the string tables that the code calls (it.rr, ia.qr, RR,
// SR, uC_finalRank, Strings, AppStrings, Keys, NORRELIXConst, LangResources,
// DAT_Global_Translator_Enums and the *Str() and constant members that no class declared). Their
// text is not in this tree; each member returns its own name. A member whose value must parse
// (a format string, a regex, a colour, a number) is marked so below: its call stays as it is.
namespace it
{
    public static class rr
    {
        public static string @do() => nameof(@do);
        public static string @if() => nameof(@if);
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
        public static string BW() => nameof(BW);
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
        public static string ca() => nameof(ca);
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
        public static string ce() => nameof(ce);
        public static string CF() => nameof(CF);
        public static string Cf() => nameof(Cf);
        public static string cF() => nameof(cF);
        public static string cf() => nameof(cf);
        public static string CG() => nameof(CG);
        public static string Cg() => nameof(Cg);
        public static string cG() => nameof(cG);
        public static string cg() => nameof(cg);
        public static string CH() => nameof(CH);
        public static string Ch() => nameof(Ch);
        public static string cH() => nameof(cH);
        public static string ch() => nameof(ch);
        public static string CI() => nameof(CI);
        public static string Ci() => nameof(Ci);
        public static string cI() => nameof(cI);
        public static string ci() => nameof(ci);
        // Cj + CJ start every NORRELIX line (ENG_System AUX framing); the prefixes, left as names, share only the empty start.
        public static string CJ() => "";
        // See CJ (ENG_System AUX framing, which prefixes the line from CJ on with Cj).
        public static string Cj() => "";
        public static string cJ() => nameof(cJ);
        public static string cj() => nameof(cj);
        // A Bluetooth service GUID (ENG_System): hidden, so it does not parse.
        public static string CK() => nameof(CK);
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
        public static string Dg() => nameof(Dg);
        public static string DH() => nameof(DH);
        public static string Dh() => nameof(Dh);
        public static string DI() => nameof(DI);
        public static string Di() => nameof(Di);
        // The race files that Pan_RaceFinal writes as "log_" + name + ".xml" (Pan_Data_Cat searches them).
        public static string DJ() => "log_*.xml";
        public static string Dj() => nameof(Dj);
        public static string DK() => nameof(DK);
        public static string Dk() => nameof(Dk);
        public static string DL() => nameof(DL);
        public static string Dl() => nameof(Dl);
        public static string dL() => nameof(dL);
        // The file-name date of LogName that Pan_V2_Start sets (Pan_Data_Cat).
        public static string DM() => "yyyyMMdd_HHmm";
        public static string Dm() => nameof(Dm);
        public static string DN() => nameof(DN);
        public static string Dn() => nameof(Dn);
        public static string dn() => nameof(dn);
        public static string dO() => nameof(dO);
        // The text WPF gives PreviewTextInput for Enter (UC_CarPopup).
        public static string dP() => "\r";
        public static string dp() => nameof(dp);
        public static string dR() => nameof(dR);
        public static string Ea() => nameof(Ea);
        public static string eA() => nameof(eA);
        public static string EB() => nameof(EB);
        public static string Eb() => nameof(Eb);
        public static string eB() => nameof(eB);
        public static string eb() => nameof(eb);
        public static string EC() => nameof(EC);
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
        public static string Eg() => nameof(Eg);
        public static string EH() => nameof(EH);
        public static string Eh() => nameof(Eh);
        public static string EI() => nameof(EI);
        public static string Ei() => nameof(Ei);
        public static string EJ() => nameof(EJ);
        public static string Ej() => nameof(Ej);
        public static string EK() => nameof(EK);
        public static string Ek() => nameof(Ek);
        public static string EL() => nameof(EL);
        public static string El() => nameof(El);
        public static string EM() => nameof(EM);
        public static string Em() => nameof(Em);
        public static string EN() => nameof(EN);
        public static string En() => nameof(En);
        public static string EO() => nameof(EO);
        public static string Eo() => nameof(Eo);
        public static string EP() => nameof(EP);
        public static string Ep() => nameof(Ep);
        public static string EQ() => nameof(EQ);
        public static string Eq() => nameof(Eq);
        public static string ER() => nameof(ER);
        public static string Er() => nameof(Er);
        public static string ES() => nameof(ES);
        public static string Es() => nameof(Es);
        public static string ET() => nameof(ET);
        public static string Et() => nameof(Et);
        public static string et() => nameof(et);
        public static string EU() => nameof(EU);
        public static string Eu() => nameof(Eu);
        public static string eU() => nameof(eU);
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
        public static string FB() => nameof(FB);
        public static string FJ() => nameof(FJ);
        public static string Fq() => nameof(Fq);
        public static string FR() => nameof(FR);
        public static string fX() => nameof(fX);
        public static string fx() => nameof(fx);
        public static string fy() => nameof(fy);
        public static string fZ() => nameof(fZ);
        public static string Gb() => nameof(Gb);
        public static string gE() => nameof(gE);
        public static string ge() => nameof(ge);
        public static string gF() => nameof(gF);
        public static string gf() => nameof(gf);
        public static string gG() => nameof(gG);
        public static string gg() => nameof(gg);
        public static string gi() => nameof(gi);
        public static string gj() => nameof(gj);
        public static string gm() => nameof(gm);
        public static string gn() => nameof(gn);
        public static string GV() => nameof(GV);
        public static string Gv() => nameof(Gv);
        public static string GW() => nameof(GW);
        public static string Gw() => nameof(Gw);
        public static string GX() => nameof(GX);
        public static string Gx() => nameof(Gx);
        public static string GY() => nameof(GY);
        public static string Gy() => nameof(Gy);
        public static string GZ() => nameof(GZ);
        public static string Gz() => nameof(Gz);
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
        public static string He() => nameof(He);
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
        // A time format (ENG_System speech): hidden, so it does not parse.
        public static string hP() => nameof(hP);
        public static string hp() => nameof(hp);
        public static string hQ() => nameof(hQ);
        public static string hq() => nameof(hq);
        public static string hR() => nameof(hR);
        public static string hr() => nameof(hr);
        public static string hS() => nameof(hS);
        public static string hs() => nameof(hs);
        public static string hT() => nameof(hT);
        public static string ht() => nameof(ht);
        public static string hU() => nameof(hU);
        public static string hu() => nameof(hu);
        public static string hV() => nameof(hV);
        public static string hz() => nameof(hz);
        public static string IA() => nameof(IA);
        public static string Ia() => nameof(Ia);
        public static string IB() => nameof(IB);
        public static string iE() => nameof(iE);
        public static string ie() => nameof(ie);
        public static string iF() => nameof(iF);
        public static string Ig() => nameof(Ig);
        public static string iG() => nameof(iG);
        public static string ig() => nameof(ig);
        public static string IH() => nameof(IH);
        public static string Ih() => nameof(Ih);
        public static string iH() => nameof(iH);
        public static string ih() => nameof(ih);
        public static string II() => nameof(II);
        public static string Ii() => nameof(Ii);
        public static string iI() => nameof(iI);
        public static string IJ() => nameof(IJ);
        public static string Ij() => nameof(Ij);
        public static string IK() => nameof(IK);
        public static string iL() => nameof(iL);
        public static string il() => nameof(il);
        public static string iM() => nameof(iM);
        public static string im() => nameof(im);
        public static string Ir() => nameof(Ir);
        public static string ir() => nameof(ir);
        public static string IS() => nameof(IS);
        public static string k() => nameof(k);
        // The rotation separator that Pan_V2_Pract parses, also the no-port marker (ENG_System.InitCom) and placeholder.
        public static string l() => "-";
        public static string M() => nameof(M);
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
        public static string @as() => nameof(@as);
        // The login button's name in Pan_Intro.xaml.
        public static string @do() => "BTN_Go";
        public static string al() => nameof(al);
        public static string aO() => nameof(aO);
        public static string ao() => nameof(ao);
        public static string aP() => nameof(aP);
        public static string ap() => nameof(ap);
        public static string aQ() => nameof(aQ);
        public static string aq() => nameof(aq);
        public static string aR() => nameof(aR);
        public static string ar() => nameof(ar);
        public static string aS() => nameof(aS);
        public static string aT() => nameof(aT);
        public static string at() => nameof(at);
        public static string aU() => nameof(aU);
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
        public static string Bh() => nameof(Bh);
        // The driver list that ENG_Initialization.Init_Drivers reads (Pan_V2_DriversTeams).
        public static string Bl() => "DriverList.xml";
        public static string bN() => nameof(bN);
        public static string bT() => nameof(bT);
        public static string bz() => nameof(bz);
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
        public static string Cn() => nameof(Cn);
        public static string CO() => nameof(CO);
        public static string Co() => nameof(Co);
        public static string dN() => nameof(dN);
        public static string dn() => nameof(dn);
        // A colour (Pan_Intro background, through ChangeColor): hidden, so it does not parse.
        public static string dO() => nameof(dO);
        // The Slot button's name in Pan_Intro.xaml.
        public static string dP() => "BTN_Enter";
        // The RC button's name in Pan_Intro.xaml.
        public static string dp() => "BTN_Enter_RC";
        public static string dQ() => nameof(dQ);
        public static string dq() => nameof(dq);
        // The users file that Pan_Sett writes (Pan_Intro reads it at login).
        public static string dR() => it.rr.ah();
        public static string dr() => nameof(dr);
        public static string dS() => nameof(dS);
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
        public static string i() => nameof(i);
        public static string J() => nameof(J);
        public static string j() => nameof(j);
        // The driver list that ENG_Initialization.Init_Drivers reads (ENG_General).
        public static string K() => "DriverList.xml";
        public static string k() => nameof(k);
        public static string L() => nameof(L);
        public static string l() => nameof(l);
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
        public static string bI() => nameof(bI);
        public static string Ej() => nameof(Ej);
        public static string Fq() => nameof(Fq);
        public static string Ge() => nameof(Ge);
        public static string GF() => nameof(GF);
        public static string Gf() => nameof(Gf);
        public static string Gm() => nameof(Gm);
        public static string GO() => nameof(GO);
        public static string Go() => nameof(Go);
        public static string GP() => nameof(GP);
        public static string Gq() => nameof(Gq);
        public static string h() => nameof(h);
        public static string IY() => nameof(IY);
        public static string Iy() => nameof(Iy);
        public static string IZ() => nameof(IZ);
        public static string Iz() => nameof(Iz);
        public static string l() => nameof(l);
        public static string V() => nameof(V);
    }

    public static class SR
    {
        // The car list that ENG_Initialization.Init_Cars reads (Update_Car).
        public const string DE = "CarList.xml";
        public const string De = nameof(De);
        public const string dR = nameof(dR);
        public const string dy = nameof(dy);
        public const string er = nameof(er);
        // The new line that Update_Car's TB_T (AcceptsReturn) gets for Enter.
        public const string F = "\r\n";
        public const string gZ = nameof(gZ);
        public const string H = nameof(H);
        // The empty text that Update_Car puts in place of the new line.
        public const string h = "";
        public const string V = nameof(V);
    }

    public static class uC_finalRank
    {
        public const string fonttttt = nameof(fonttttt);
        public const string messageBlock1 = nameof(messageBlock1);
        public const string messageBlock10 = nameof(messageBlock10);
        public const string messageBlock11 = nameof(messageBlock11);
        public const string messageBlock12 = nameof(messageBlock12);
        public const string messageBlock13 = nameof(messageBlock13);
        public const string messageBlock14 = nameof(messageBlock14);
        public const string messageBlock15 = nameof(messageBlock15);
        public const string messageBlock16 = nameof(messageBlock16);
        public const string messageBlock17 = nameof(messageBlock17);
        public const string messageBlock18 = nameof(messageBlock18);
        public const string messageBlock19 = nameof(messageBlock19);
        public const string messageBlock2 = nameof(messageBlock2);
        public const string messageBlock20 = nameof(messageBlock20);
        public const string messageBlock21 = nameof(messageBlock21);
        public const string messageBlock23 = nameof(messageBlock23);
        public const string messageBlock24 = nameof(messageBlock24);
        public const string messageBlock25 = nameof(messageBlock25);
        public const string messageBlock26 = nameof(messageBlock26);
        public const string messageBlock27 = nameof(messageBlock27);
        public const string messageBlock28 = nameof(messageBlock28);
        public const string messageBlock29 = nameof(messageBlock29);
        public const string messageBlock3 = nameof(messageBlock3);
        public const string messageBlock30 = nameof(messageBlock30);
        public const string messageBlock31 = nameof(messageBlock31);
        public const string messageBlock4 = nameof(messageBlock4);
        public const string messageBlock5 = nameof(messageBlock5);
        public const string messageBlock6 = nameof(messageBlock6);
        public const string messageBlock7 = nameof(messageBlock7);
        public const string messageBlock8 = nameof(messageBlock8);
        public const string messageBlock9 = nameof(messageBlock9);
    }

    public static class Strings
    {
        public static string h() => nameof(h);
        public static string rr_a() => nameof(rr_a);
        public static string rr_r() => nameof(rr_r);
        public static string rr_s() => nameof(rr_s);
        public static string rr_ww() => nameof(rr_ww);
        public static string rr_xx() => nameof(rr_xx);
        public static string rr_yy() => nameof(rr_yy);
        public static string rr_z() => nameof(rr_z);
        public static string rr_zz() => nameof(rr_zz);
    }

    public static class AppStrings
    {
        public const string AverageLaps = nameof(AverageLaps);
        public const string ColorBest = nameof(ColorBest);
        public const string ColorDebounceLap = nameof(ColorDebounceLap);
        public const string ColorFirstLap = nameof(ColorFirstLap);
        public const string ColorLap100 = nameof(ColorLap100);
        public const string ColorLap5 = nameof(ColorLap5);
        public const string ColorShortLap = nameof(ColorShortLap);
        public const string ColorSlowLap = nameof(ColorSlowLap);
        public const string ColorZeroLap = nameof(ColorZeroLap);
        public const string ExtraLap = nameof(ExtraLap);
        public const string Lane = nameof(Lane);
        public const string Lap = nameof(Lap);
        public const string Lap100 = nameof(Lap100);
        public const string LapNumberFormat = nameof(LapNumberFormat);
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
            public const string Notification1 = nameof(Notification1);
            public const string StatusRace = nameof(StatusRace);
            public const string StatusReady = nameof(StatusReady);
            public const string StatusTransfer = nameof(StatusTransfer);
        }

        public static class KeyString
        {
            public const string Clear = nameof(Clear);
            public const string Null = nameof(Null);
        }

        public static class String_FormatDict
        {
            // A time format string: hidden, so it does not parse.
            public const string no = nameof(no);
        }
    }

    public static partial class DAT_Global
    {
        // INT_GLNodata is a colour and Regex_InputAllChar a regex: hidden, so the colour does not parse.
        public const string COR_ConfirmRemove = nameof(COR_ConfirmRemove);
        public const string COR_Time = nameof(COR_Time);
        public const string CST_LblNA = nameof(CST_LblNA);
        public const string CST_SplitHeat = nameof(CST_SplitHeat);
        public const string CST_SplitLaps = nameof(CST_SplitLaps);
        public const string DeleteDriver = nameof(DeleteDriver);
        public const string EmptyConst = nameof(EmptyConst);
        public const string INT_Attention = nameof(INT_Attention);
        public const string INT_GLNodata = nameof(INT_GLNodata);
        public const string MnoLane = nameof(MnoLane);
        public const string Regex_InputAllChar = nameof(Regex_InputAllChar);
        public const string SES = nameof(SES);
        public const string Start = nameof(Start);
        public const string msgCaption = nameof(msgCaption);

        public static class MRM
        {
            // digit_3 and digit_filter are a number format and a regex, LaneOneColor a colour: hidden, so they do not parse.
            public const string _1 = nameof(_1);
            public const string Best_Lap = nameof(Best_Lap);
            public const string digit_3 = nameof(digit_3);
            public const string digit_filter = nameof(digit_filter);
            public const string EmptyString = nameof(EmptyString);
            public const string GapSlash = nameof(GapSlash);
            public const string LaneOneColor = nameof(LaneOneColor);
            public const string NewLine = nameof(NewLine);
            public const string Nrisposto = nameof(Nrisposto);
            public const string PFR = nameof(PFR);
            public const string Spazio = nameof(Spazio);
            public const string TB_sector = nameof(TB_sector);
            public const string UMgiro = nameof(UMgiro);
            public const string UMsec = nameof(UMsec);
        }
    }

    public partial class ENG_General
    {
        public string AddDriverErrorStr() => nameof(AddDriverErrorStr);
        public string AllFilesXMLStr() => nameof(AllFilesXMLStr);
        public string AskStr() => nameof(AskStr);
        public string AttentionStr() => nameof(AttentionStr);
        public string BlankNumberOnly() => nameof(BlankNumberOnly);
        public string BlankStr() => nameof(BlankStr);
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
        public string OpenDriverListFilter() => nameof(OpenDriverListFilter);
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
        internal static string Global_3 => nameof(Global_3);
        internal static string Global_5 => nameof(Global_5);
        internal static string HW_VERS => nameof(HW_VERS);
        internal static string NO_ASD => nameof(NO_ASD);
        internal static string NO_DATA => nameof(NO_DATA);
        internal static string OFF => nameof(OFF);
        // The no-port marker that ENG_System.InitCom skips (DAT_Setting.Init).
        internal static string STR_NONE => it.rr.l();
        internal static string VERSION => nameof(VERSION);
    }
}
