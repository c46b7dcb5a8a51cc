// Stand-in for the XTU tuning library, the XTU service behind it and the processor it tunes,
// which can't be had here: a fixed set of tuning controls whose active values live in this
// process, and readings that follow the applied values.
using System.Collections.Generic;

namespace XtuStandIn
{
    public class TuningControl
    {
        public int Id;
        public decimal DefaultValue;
        public decimal ActiveValue;
        public List<decimal> SupportedValues;
    }

    public class TuningLibrary
    {
        // The value a control takes when the processor chooses it by itself.
        public const decimal Auto = decimal.MaxValue;

        private static readonly object sync = new object();
        private static readonly List<TuningControl> controls = CreateControls();

        public string ProcessorName { get { return "Stand-in Processor @ 2.40GHz"; } }
        public int MemoryMaxSpeed { get { return 3200; } }
        public int MemoryFrequency { get { return 2933; } }
        public int CpuUtilization { get { return 12; } }
        public int CpuTemperature { get { return 48; } }

        // MHz: 100 MHz per step of the core-1 ratio.
        public int CpuFrequency
        {
            get { lock (sync) { return (int)Active(29) * 100; } }
        }

        // The override when one is set, else the base voltage moved by the offset in mV.
        public double CpuVoltage
        {
            get
            {
                lock (sync)
                {
                    decimal voltage = Active(2) != 0 ? Active(2) : 1.0m + Active(34) / 1000;
                    return (double)voltage;
                }
            }
        }

        public List<TuningControl> GetAvailableControls()
        {
            lock (sync)
            {
                return controls.ConvertAll(c => new TuningControl { Id = c.Id, DefaultValue = c.DefaultValue, ActiveValue = c.ActiveValue, SupportedValues = new List<decimal>(c.SupportedValues) });
            }
        }

        public void Apply(IDictionary<int, decimal> package)
        {
            lock (sync)
            {
                foreach (KeyValuePair<int, decimal> pair in package)
                {
                    TuningControl control = controls.Find(c => c.Id == pair.Key);
                    if (control != null)
                    {
                        control.ActiveValue = pair.Value;
                    }
                }
            }
        }

        private static decimal Active(int id)
        {
            return controls.Find(c => c.Id == id).ActiveValue;
        }

        private static List<TuningControl> CreateControls()
        {
            List<TuningControl> list = new List<TuningControl>();
            list.Add(Control(2, 0, new List<decimal> { 0, 1.0m, 1.1m, 1.2m, 1.3m }));
            list.Add(Control(34, 0, Range(-250, 250, 10, false)));
            foreach (int id in new[] { 29, 30, 31, 32, 42, 43, 96, 97 })
            {
                list.Add(Control(id, 45, Range(8, 50, 1, false)));
            }
            list.Add(Control(47, 90, Range(15, 115, 1, true)));
            list.Add(Control(48, 45, Range(15, 65, 1, true)));
            list.Add(Control(49, 1, Range(0, 1, 1, false)));
            list.Add(Control(66, 28, new List<decimal> { Auto, 1, 2, 4, 8, 16, 28, 32, 56, 64, 96, 128 }));
            list.Add(Control(76, 40, Range(8, 45, 1, false)));
            list.Add(Control(102, Auto, Range(50, 200, 10, true)));
            return list;
        }

        private static TuningControl Control(int id, decimal value, List<decimal> supported)
        {
            return new TuningControl { Id = id, DefaultValue = value, ActiveValue = value, SupportedValues = supported };
        }

        // Auto, where a control has it, comes first in the supported values.
        private static List<decimal> Range(int from, int to, int step, bool auto)
        {
            List<decimal> list = new List<decimal>();
            if (auto)
            {
                list.Add(Auto);
            }
            for (int value = from; value <= to; value += step)
            {
                list.Add(value);
            }
            return list;
        }
    }
}
