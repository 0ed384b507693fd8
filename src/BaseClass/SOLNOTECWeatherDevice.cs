using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Represents a single weather device with wind, rain, UV, solar, lightning, forecast, alert and sensor data.
    /// </summary>
    public class SOLNOTECWeatherDevice : SOLNOTECSensorDevice
    {
        #region Data

        /// <summary>
        /// Whether this device reports wind data.
        /// </summary>
        public bool hasWind { get; set; } = false;

        /// <summary>
        /// Current wind speed.
        /// </summary>
        public double windSpeed { get; set; } = 0;

        /// <summary>
        /// Current wind gust speed.
        /// </summary>
        public double windGust { get; set; } = 0;

        /// <summary>
        /// Current wind lull speed.
        /// </summary>
        public double windLull { get; set; } = 0;

        /// <summary>
        /// Current wind direction in degrees.
        /// </summary>
        public long windDirection { get; set; } = 0;

        /// <summary>
        /// Whether this device reports rain data.
        /// </summary>
        public bool hasRain { get; set; } = false;

        /// <summary>
        /// Whether it is currently raining.
        /// </summary>
        public bool isRaining { get; set; } = false;

        /// <summary>
        /// Current rain rate.
        /// </summary>
        public double rainRate { get; set; } = 0;

        /// <summary>
        /// Rainfall so far today.
        /// </summary>
        public double rainToday { get; set; } = 0;

        /// <summary>
        /// Whether this device reports UV index data.
        /// </summary>
        public bool hasUV { get; set; } = false;

        /// <summary>
        /// Current UV index value.
        /// </summary>
        public double uv { get; set; } = 0;

        /// <summary>
        /// Whether this device reports solar radiation data.
        /// </summary>
        public bool hasSolarRadiation { get; set; } = false;

        /// <summary>
        /// Current solar radiation level.
        /// </summary>
        public long solarRadiation { get; set; } = 0;

        /// <summary>
        /// Whether this device reports lightning detection data.
        /// </summary>
        public bool hasLightning { get; set; } = false;

        /// <summary>
        /// Distance of lightning strikes from the device.
        /// </summary>
        public long lightningDistance { get; set; } = 0;

        /// <summary>
        /// Count of lightning strikes.
        /// </summary>
        public long lightningCount { get; set; } = 0;

        /// <summary>
        /// Timestamp of the most recent lightning strike; equals DateTime.MinValue when unknown.
        /// </summary>
        public DateTime lightningTime { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Whether this device reports battery level data.
        /// </summary>
        public bool hasBattery { get; set; } = false;

        /// <summary>
        /// Current device battery voltage.
        /// </summary>
        public double batteryVolts { get; set; } = 0;

        /// <summary>
        /// Whether this device reports forecast data.
        /// </summary>
        public bool hasForecast { get; set; } = false;

        /// <summary>
        /// Current general description of conditions (e.g. 'Breezy', 'Sunny', 'Mostly Cloudy').
        /// </summary>
        public string conditions { get; set; } = string.Empty;

        /// <summary>
        /// Daily weather forecast list.
        /// </summary>
        public List<SOLNOTECWeatherForecast> forecast { get; set; } = new List<SOLNOTECWeatherForecast>();

        /// <summary>
        /// Time of the most recent update; equals DateTime.MinValue when unknown.
        /// </summary>
        public DateTime updated { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Whether this device has any weather alerts in effect.
        /// </summary>
        public bool hasAlerts { get; set; } = false;

        /// <summary>
        /// Weather alerts in effect; empty when none.
        /// </summary>
        public List<SOLNOTECWeatherAlert> alerts { get; set; } = new List<SOLNOTECWeatherAlert>();

        /// <summary>
        /// Whether this device has attached sensors.
        /// </summary>
        public bool hasSensors { get; set; } = false;

        /// <summary>
        /// Sensors attached to this device.
        /// </summary>
        public List<SOLNOTECWeatherSensor> sensors { get; set; } = new List<SOLNOTECWeatherSensor>();

        /// <summary>
        /// Whether this device reports a station air-pressure value rather than a mean sea-level value.
        /// </summary>
        public bool isStationPressure { get; set; } = false;

        /// <summary>
        /// Whether this device reports an elevation.
        /// </summary>
        public bool hasElevation { get; set; } = false;

        /// <summary>
        /// Elevation of this device.
        /// </summary>
        public double elevation { get; set; } = 0;

        #endregion

        #region Methods

        /// <summary>
        /// Returns a display friendly version of the weather device object.
        /// </summary>
        /// <returns>A string containing the display friendly details of this weather device object.</returns>
        public override string ToString()
        {
            // return the device values
            return $"ID={this.ID}, Name={this.Name}, Temp={((this.hasTemperature) ? string.Format("{0:F1}°", this.temperature) : "n/a")}, Humidity={((this.hasHumidity) ? string.Format("{0:F1}%", this.humidity) : "n/a")}, Wind={((this.hasWind) ? string.Format("{0:F1}/{1:F1}km/h, {2}°", this.windSpeed, this.windGust, this.windDirection) : "n/a")}, Rain={((this.hasRain) ? string.Format("{0}, {1:F1}mm", this.isRaining, this.rainToday) : "n/a")}, Lightning={((this.hasLightning) ? string.Format("{0} strikes/{1}km", this.lightningCount, this.lightningDistance) : "n/a")}, Forecast={this.forecast.Count}";
        }

        #endregion
    }

    /// <summary>
    /// Represents the forecast for a single day.
    /// </summary>
    public class SOLNOTECWeatherForecast
    {
        #region Data

        /// <summary>
        /// Calendar date of this forecast day; equals DateTime.MinValue when unknown.
        /// </summary>
        public DateTime date { get; set; } = DateTime.MinValue;

        /// <summary>
        /// General weather conditions for this forecast day (e.g. 'Sunny', 'Rain', 'Mostly Cloudy').
        /// </summary>
        public string conditions { get; set; } = string.Empty;

        /// <summary>
        /// Weather icon name for this forecast day.
        /// </summary>
        public string icon { get; set; } = string.Empty;

        /// <summary>
        /// Forecasted high temperature for this day.
        /// </summary>
        public double high { get; set; } = 0;

        /// <summary>
        /// Forecasted low temperature for this day.
        /// </summary>
        public double low { get; set; } = 0;

        /// <summary>
        /// Forecasted probability of precipitation for this day.
        /// </summary>
        public long precipChance { get; set; } = 0;

        #endregion

        #region Methods

        /// <summary>
        /// Returns a display friendly version of the weather forecast object.
        /// </summary>
        /// <returns>A string containing the display friendly details of this weather forecast object.</returns>
        public override string ToString()
        {
            // return the device values
            return $"date={this.date}, Conditions='{this.conditions}', High={this.high}°, Low={this.low}°, Precip={this.precipChance}%";
        }

        #endregion
    }

    /// <summary>
    /// Represents a single sensor attached to a weather device.
    /// </summary>
    public class SOLNOTECWeatherSensor
    {
        #region Data

        /// <summary>
        /// Device serial number
        /// </summary>
        public string id { get; set; } = string.Empty;

        /// <summary>
        /// Device name
        /// </summary>
        public string name { get; set; } = string.Empty;

        /// <summary>
        /// The general kind of measurement to expect from this device.
        /// </summary>
        public SOLNOTECWeatherSensorKind kind { get; set; }

        /// <summary>
        /// Whether this device is present and currently in use.
        /// </summary>
        public bool isPresent { get; set; } = false;

        /// <summary>
        /// Current temperature measured by the sensor.
        /// </summary>
        public double temperature { get; set; } = 0;

        /// <summary>
        /// Current relative humidity percent measured by the sensor; -1 when unknown.
        /// </summary>
        public long humidity { get; set; } = -1;

        /// <summary>
        /// Generic measurement value reported by the sensor depending on its kind.
        /// </summary>
        public double value { get; set; } = 0;

        /// <summary>
        /// Whether the sensor detects wet conditions.
        /// </summary>
        public bool isWet { get; set; } = false;

        #endregion

        #region Methods

        /// <summary>
        /// Returns a display friendly version of the weather sensor object.
        /// </summary>
        /// <returns>A string containing the display friendly details of this weather sensor object.</returns>
        public override string ToString()
        {
            // return the device values
            return $"id={this.id}, Name='{this.name}', Kind='{this.kind}'{((this.isPresent) ? string.Empty : " (not present)")}, Temperature={this.temperature}, Humidity={this.humidity}, Value={this.value}, isWet={this.isWet}";
        }

        #endregion
    }
}
