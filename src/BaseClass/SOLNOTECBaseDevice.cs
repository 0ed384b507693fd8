using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Represents a device that a driver reports to the control system.
    /// </summary>
    public class SOLNOTECBaseDevice
    {
        #region Data

        /// <summary>
        /// Unique identifier of this device within its driver.
        /// </summary>
        public string ID { get; set; } = string.Empty;

        /// <summary>
        /// Friendly name.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Network address of the device.
        /// </summary>
        public string Address { get; set; } = string.Empty;

        /// <summary>
        /// Hardware (MAC) address or device id.
        /// </summary>
        public string MAC { get; set; } = string.Empty;

        /// <summary>
        /// Serial number.
        /// </summary>
        public string SerialNumber { get; set; } = string.Empty;

        /// <summary>
        /// Manufacturer name.
        /// </summary>
        public string Manufacturer { get; set; } = string.Empty;

        /// <summary>
        /// Hardware model.
        /// </summary>
        public string Model { get; set; } = string.Empty;

        /// <summary>
        /// Firmware version.
        /// </summary>
        public string FirmwareVersion { get; set; } = string.Empty;

        /// <summary>
        /// Whether the device currently responds.
        /// </summary>
        public bool isAvailable { get; set; } = false;

        /// <summary>
        /// Whether the device has received its first full state.
        /// </summary>
        public bool isInitialized { get; set; } = false;

        #endregion

        #region Events

        /// <summary>
        /// Trace output.
        /// </summary>
        public Action<string> onConsole;

        /// <summary>
        /// Exceptions, with the place they were caught.
        /// </summary>
        public Action<string, Exception> onException;

        #endregion
    }

    /// <summary>
    /// Represents a device with a single press command.
    /// </summary>
    public abstract class SOLNOTECButtonDevice : SOLNOTECBaseDevice
    {
        #region Commands

        /// <summary>
        /// Presses the button.
        /// </summary>
        public abstract void setPress();

        #endregion
    }

    /// <summary>
    /// Represents a device whose buttons form a list.
    /// </summary>
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        #region Data

        /// <summary>
        /// Kind of cover that the list's buttons drive.
        /// </summary>
        public string coverType { get; set; } = string.Empty;

        #endregion
    }

    /// <summary>
    /// Represents a device with temperature and humidity readings.
    /// </summary>
    public class SOLNOTECSensorDevice : SOLNOTECBaseDevice
    {
        #region Data

        /// <summary>
        /// Whether this device reports a temperature.
        /// </summary>
        public bool hasTemperature { get; set; } = false;

        /// <summary>
        /// Current temperature.
        /// </summary>
        public double temperature { get; set; } = 0;

        /// <summary>
        /// Whether this device reports a relative humidity.
        /// </summary>
        public bool hasHumidity { get; set; } = false;

        /// <summary>
        /// Current relative humidity percent.
        /// </summary>
        public double humidity { get; set; } = 0;

        #endregion
    }

    /// <summary>
    /// A weather alert in effect on a weather device.
    /// </summary>
    public class SOLNOTECWeatherAlert
    {
    }

    /// <summary>
    /// The general kind of measurement a weather sensor reports.
    /// </summary>
    public enum SOLNOTECWeatherSensorKind
    {
        unknown,
        temperature,
        humidity,
        wetness,
    }
}
