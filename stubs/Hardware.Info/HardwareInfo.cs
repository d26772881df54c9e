// Stand-in for the Hardware.Info package (not served): the CPU, BIOS and motherboard lists that
// ENG_Initialization reads, filled from WMI through the served System.Management package
// (Windows only; elsewhere the refresh throws PlatformNotSupportedException).
using System.Collections.Generic;
using System.Management;

namespace Hardware.Info
{
    public class CPU { public string Name { get; set; } public string ProcessorId { get; set; } }
    public class BIOS { public string SerialNumber { get; set; } }
    public class Motherboard { public string SerialNumber { get; set; } }

    public class HardwareInfo
    {
        public List<CPU> CpuList { get; private set; } = new List<CPU>();
        public List<BIOS> BiosList { get; private set; } = new List<BIOS>();
        public List<Motherboard> MotherboardList { get; private set; } = new List<Motherboard>();

        /// <summary>
        /// The three arguments are ignored here and only Name and ProcessorId are filled, whereas
        /// Hardware.Info uses them to measure processor load and fills many more CPU properties.
        /// </summary>
        public void RefreshCPUList(bool includePercentProcessorTime = true, int millisecondsDelayBetweenTwoMeasurements = 500, bool includePerformanceCounters = true)
        {
            CpuList = new List<CPU>();
            foreach (var o in Query("SELECT Name, ProcessorId FROM Win32_Processor"))
                CpuList.Add(new CPU { Name = o["Name"]?.ToString(), ProcessorId = o["ProcessorId"]?.ToString() });
        }

        public void RefreshBIOSList()
        {
            BiosList = new List<BIOS>();
            foreach (var o in Query("SELECT SerialNumber FROM Win32_BIOS"))
                BiosList.Add(new BIOS { SerialNumber = o["SerialNumber"]?.ToString() });
        }

        public void RefreshMotherboardList()
        {
            MotherboardList = new List<Motherboard>();
            foreach (var o in Query("SELECT SerialNumber FROM Win32_BaseBoard"))
                MotherboardList.Add(new Motherboard { SerialNumber = o["SerialNumber"]?.ToString() });
        }

        private static IEnumerable<ManagementBaseObject> Query(string wql)
        {
            using var searcher = new ManagementObjectSearcher(wql);
            foreach (var o in searcher.Get()) yield return o;
        }
    }
}
