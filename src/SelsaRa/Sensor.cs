/*
 * Holds, as plain public fields, what a sensor window knows about its connected head, and a
 * water-flow meter's alarm limits. Nothing here talks to the device, so the fields keep their
 * defaults, no head and an unknown unit and mode, until other code fills them.
 */
using System.Collections.Generic;

namespace SelsaRa
{
    // State of the head connected to a sensor window
    public class Sensor
    {
        public SensorWindow.SensorType Type = SensorWindow.SensorType.NO_HEAD;
        public GlobalFunctions.MeasurementUnit CurrentUnit = GlobalFunctions.MeasurementUnit.UNKNOWN;
        public GlobalFunctions.SpecialMode ExtraMode = GlobalFunctions.SpecialMode.UNKNOWN;
        public SensorWindow.ContinuousSendMode CS_Mode = SensorWindow.ContinuousSendMode.NO_Continuous;
        public SensorWindow.ContinuousSendMode tmpCS_Mode = SensorWindow.ContinuousSendMode.NO_Continuous;
        public bool CommandInCSmodePeriodFlag = false;
        public bool AUTO_RangeEn = false;
        public SensorWindow.WL_CurveType CurveTypeWL = SensorWindow.WL_CurveType.NONE;
        public int WL_MIN = 0;
        public int WL_MAX = 0;
        public int WL_MaxNumber = 0;
        public int WL_CurrentIndex = 0;
        public int WL_LastIndex = 0;
        /// <summary>
        /// Starts with 15 entries, all zero.
        /// </summary>
        public int[] LUT_for_WL_index = new int[15];
        public List<string> ListWLs = new List<string>();
        public string Name = "";
        public long SerialNumber = 0;
        public bool EnergyEnable = false;
        public bool FilterEN = false;
        public bool DiffuserEN = false;
        public double K_PYRO = 0;
        public double C_PYRO = 0;
        public double MaxValueCurrentScale = 0;
    }

    // Alarm limits of a water-flow meter (0 = no limit)
    public class WFA_Limits
    {
        /// <summary>
        /// Filled from the LM reply by WarningsFlowLimitsReading; a reply with fewer than five
        /// numbers sets the first ones and leaves the rest at 0.
        /// </summary>
        public double UserPowerMax = 0;
        public double FlowRateMin = 0;
        public double FlowRateMax = 0;
        public double DeltaTemperatureMax = 0;
        public double InputTemperatureMax = 0;
    }
}
