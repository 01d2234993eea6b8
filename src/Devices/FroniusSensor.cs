/*
 * One reading of a Fronius gateway: power in W, energy in kWh and, for an inverter string, its
 * parent. A null value passed to set leaves the stored one as it is.
 */
using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    public class FroniusSensor : SOLNOTECBaseDevice
    {
        public class PowerMeter
        {
            public bool hasPower;
            public bool hasEnergy;
        }

        #region " Public Fields Management "
        public Action<string>      onConsole;
        public readonly PowerMeter powerMeter = new PowerMeter();
        public bool                hasBatteryLevel;

        public string  Caption { get; }
        public double? Power   { get; private set; }
        public double? Energy  { get; private set; }
        public string  Parent  { get; private set; }
        #endregion

        public FroniusSensor(SOLNOTECFronius owner, string serial, string caption)
        {
            ID           = owner.SerialNumber + "-" + serial;
            SerialNumber = serial;
            Caption      = caption;
        }

        public bool set(double energy)                 => set(null, energy, null);
        public bool set(double power, double? energy)  => set(power, energy, null);

        /// <summary>
        /// Stores the values given and returns true only when one of them changed.
        /// </summary>
        public bool set(double? power, double? energy, string parent)
        {
            bool changed = power  != null && power  != Power
                        || energy != null && energy != Energy
                        || parent != null && parent != Parent;

            Power  = power  ?? Power;
            Energy = energy ?? Energy;
            Parent = parent ?? Parent;

            if (changed) onConsole?.Invoke($"{ID} : power={Power} energy={Energy} parent={Parent}");
            return changed;
        }
    }
}
