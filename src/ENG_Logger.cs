// WORK IN PROGRESS: signatures only, filled in by the ENG_Logger work (issue 4).
using System;
using System.Collections.Generic;

namespace NORRELIX
{
    public class ENG_Logger
    {
        public void Init(string path, bool append) => throw new NotImplementedException();
        public bool LogWrite(object message) => throw new NotImplementedException();
        public string PrintDatetime(DateTime time) => throw new NotImplementedException();
        public int? ConvertToMilliseconds(string text) => throw new NotImplementedException();
        public void Save_Drv_List(string path, List<DAT_Driver_in_Race> drivers) => throw new NotImplementedException();
        public void Save_Race_Status(string folder, string name, List<DAT_Driver_in_Race> drivers, bool xml) => throw new NotImplementedException();
        public void Save_Pract_Lane(UC_V2_Pract lane) => throw new NotImplementedException();
        public void Copy(string path) => throw new NotImplementedException();
        public void CreateExcel(string path, List<DAT_Driver_in_Race> drivers) => throw new NotImplementedException();
        public void PrintGrid(List<DAT_Driver_in_Race> drivers, string title) => throw new NotImplementedException();
        public void PrintRank(List<DAT_Driver_in_Race> drivers, string name, string title, bool details) => throw new NotImplementedException();
    }
}
