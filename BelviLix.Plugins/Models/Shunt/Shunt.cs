using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace BelviLix.Plugins.Models.Shunt
{
    public class Shunt
    {
        public string Handle { get; set; }

        public string ProductID { get; set; }

        public string ProductCode { get; set; }

        public short SizingMode { get; set; }

        public string QpdFileName { get; set; }

        [XmlIgnore]
        public MemoryStream QpdMemoryStream { get; set; }

        public PrimaryCircuit PrimCircuit { get; set; } = new PrimaryCircuit();

        public SecondaryCircuit SecCircuit { get; set; } = new SecondaryCircuit();

        public ControlValve CValve { get; set; } = new ControlValve();

        public BalancingValve BValve { get; set; }
    }

    public class PipeCircuitData
    {
        public string SystemId1 { get; set; }

        public string SystemId2 { get; set; }

        public string TempSupply { get; set; }

        public string TempReturn { get; set; }
    }

    public class PrimaryCircuit : PipeCircuitData
    {
        public double Flow_ls { get; set; }

        public double DrivingPressure_Pa { get; set; }
    }

    public class SecondaryCircuit : PipeCircuitData
    {
        public double Flow_ls { get; set; }

        public double PressureDrop_pa { get; set; }
    }

    public class ControlValve
    {
        public int Type { get; set; }

        public short Position { get; set; }

        public double KVS { get; set; }

        public double KV { get; set; }

        public double KVSMin { get; set; }

        public double KVSMax { get; set; }

        public double PressureDrop_Pa { get; set; }

        public double DPMin_Pa { get; set; }

        public double DPMax_Pa { get; set; }
    }

    public class BalancingValve
    {
        public double KvForMinDp { get; set; }

        public double KvForMaxDp { get; set; }

        public double CalcMinPressureDropWithKv(double flow_ls)
        {
            return PressureDropKPa(flow_ls, KvForMinDp);
        }

        public double CalcMaxPressureDropWithKv(double flow_ls)
        {
            return PressureDropKPa(flow_ls, KvForMaxDp);
        }

        // Kv rule: dp [bar] = (Q [m3/h] / Kv)^2; 1 L/s = 3.6 m3/h, 1 bar = 100 kPa.
        private static double PressureDropKPa(double flow_ls, double kv)
        {
            return Math.Pow(flow_ls * 3.6 / kv, 2) * 100;
        }
    }

    public abstract class ShuntService
    {
        public abstract bool InsertShunt(Shunt shunt);

        public abstract bool UpdateShuntUnit(Shunt belviLixShunt, Shunt updatedShunt);

        public abstract bool ReplaceShuntUnit(Shunt belviLixShunt, Shunt updatedShunt);

        public abstract void UpdateShuntData(ref Shunt shunt, List<BelviLixProjectSystem> supplySystems, List<BelviLixProjectSystem> returnSystems);

        public abstract void UpdateShuntPressureReq(ref Shunt shunt, double? primaryPressure);

        public abstract PrimaryCircuit ReadPrimaryCircuitDataFromSystem(List<BelviLixProjectSystem> supplySystems, List<BelviLixProjectSystem> returnSystems, List<string> systemIds);

        public abstract SecondaryCircuit ReadSecCircuitPipeData(List<BelviLixProjectSystem> supplySystems, List<BelviLixProjectSystem> returnSystems);

        public abstract double? ReadPrimCircuitPipeData(List<BelviLixProjectSystem> systems);

        public abstract Shunt ShuntSelection(string prompt);

        public abstract List<Shunt> ShuntSelections(string prompt);
    }
}
