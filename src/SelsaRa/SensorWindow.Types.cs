/*
 * Declares the enums a sensor window uses for device state, head type, wavelength handling,
 * reconnection, the pyro energy read steps, connection type and command results, plus two counters
 * of the energy state machine.
 */
namespace SelsaRa
{
    public partial class SensorWindow
    {
        public enum DeviceState { IDLE, Measurement, FirmwareUpgrade }
        public enum SensorType { TH, PD, PY, WM, NO_HEAD }
        public enum WL_ChangeType { NOTHING, ADD, MODIFY, REMOVE }
        public enum WL_CurveType { NONE, DISCRETE, CONTINUOUS }
        public enum RenewConnectiontSate { IDLE, StartReconnect, TryAutoReconnect, UserAskReconnect, CheckDevice, CloseSensorWindow, ConnectionEnable }
        public enum EnergyReadState { IDLE = 0, WAIT_TRIGGER, INTEGRATION, PRINT, CHECK_NEW_VALUE_READY, FREQUENCY_UPDATE }
        public enum ConnectionType { EthernetTelnet = 0, RS232_USB }
        /// <summary>
        /// SendCommandComPort returns Connect for a closed port, Sending or Receiving for a failed
        /// write or read, and Reply when the expected text is missing.
        /// </summary>
        public enum CommandError { AllOk, Connect, Sending, Receiving, Reply }

        // The numbers are the modes the device receives in "CS <mode>"
        public enum ContinuousSendMode
        {
            NO_Continuous = 1,
            REGULAR_ASCII = 2,
            PYRO_FULL_ASCII = 3,
            PYRO_BINARY_CALC = 4,
            PYRO_BINARY_ADC_RAW = 6
        }

        // Energy state machine counters (ReadMeasurementEnergyPyroProcedure)
        int timer_EnergyReset = 0;
        int timer_FreqUpdate = 0;
    }
}
