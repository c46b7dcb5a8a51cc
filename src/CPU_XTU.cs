/*
 * Wraps one tuning library instance in public fields that other code reads directly. init_xtu must
 * run first: it creates the library, which the other three methods all use, and fills the values
 * that don't change. Read_XTU_INFO then refreshes the live readings in the same CPUData and
 * MemoryData objects. Writes are queued by control id and reach the library only when
 * Write_package2_WMI3 runs.
 */
using System.Collections.Generic;
using System.Linq;
using XtuStandIn;

namespace CC.SystemMonitor
{
    /// <summary>
    /// Plain holder of fields. The code here sets only the name, the turbo range, the three power
    /// limit defaults and four live readings.
    /// </summary>
    public class CPUData
    {
        public string CPU_NAME = "";
        public int Turbo_min;
        public int Turbo_max;
        public int Current_freq_speed;
        public double Current_voltage;
        public int Current_usage;
        public int Current_Temp;
        public decimal PL1_Default;
        public decimal PL2_Default;
        public decimal PLTime_Default;
        public decimal Current_PL1;
        public decimal Current_PL2;
        public int Current_PLTime;
        public decimal Current_VR;
        public bool Current_VRAuto;
        public bool Current_Voltage_mode;
        public int Current_Voltage_Offset;
        public decimal Current_Voltage_override;
        public int Current_Ratio1;
        public int Current_Ratio2;
        public int Current_Ratio3;
        public int Current_Ratio4;
        public int Current_Ratio5;
        public int Current_Ratio6;
        public int Current_Ratio7;
        public int Current_Ratio8;
        public int Current_CacheRatio;
    }

    public class MemoryData
    {
        public int speed_max;
        public int current_freq_speed;
    }

    /// <summary>
    /// The service's view of the XTU tuning library: its controls, the CPU and memory data read
    /// through it, and values staged by Write_XTU until Write_package2_WMI3 applies them together.
    /// </summary>
    public class CPU_XTU
    {
        public TuningLibrary tuningInfo = null;
        public List<TuningControl> TuningControls = new List<TuningControl>();
        public CPUData myCPUData = new CPUData();
        public MemoryData myMemoryData = new MemoryData();
        /// <summary>
        /// Pending control values keyed by control id; writing the same id again replaces the
        /// earlier value.
        /// </summary>
        private Dictionary<int, decimal> package = new Dictionary<int, decimal>();

        public void init_xtu()
        {
            tuningInfo = new TuningLibrary();
            TuningControls = tuningInfo.GetAvailableControls();
            myCPUData.CPU_NAME = tuningInfo.ProcessorName;
            // Find returns null when no control has the id, so init_xtu throws unless controls 29,
            // 48, 47 and 66 all exist. With supported values 8 through 50, Turbo_min is 8 and
            // Turbo_max is 50.
            List<decimal> ratios = TuningControls.Find(x => x.Id == 29).SupportedValues;
            myCPUData.Turbo_min = (int)ratios.Min();
            myCPUData.Turbo_max = (int)ratios.Max();
            myCPUData.PL1_Default = TuningControls.Find(x => x.Id == 48).DefaultValue;
            myCPUData.PL2_Default = TuningControls.Find(x => x.Id == 47).DefaultValue;
            myCPUData.PLTime_Default = TuningControls.Find(x => x.Id == 66).DefaultValue;
            myMemoryData.speed_max = tuningInfo.MemoryMaxSpeed;
        }

        public void Read_XTU_INFO()
        {
            myCPUData.Current_freq_speed = tuningInfo.CpuFrequency;
            myCPUData.Current_voltage = tuningInfo.CpuVoltage;
            myCPUData.Current_usage = tuningInfo.CpuUtilization;
            myCPUData.Current_Temp = tuningInfo.CpuTemperature;
            myMemoryData.current_freq_speed = tuningInfo.MemoryFrequency;
        }

        public void Write_XTU(int id, decimal value)
        {
            package[id] = value;
        }

        public void Write_package2_WMI3()
        {
            // Clearing after Apply makes the next batch start empty; if Apply throws, the queued
            // values stay for the next call.
            tuningInfo.Apply(package);
            package.Clear();
        }
    }
}
