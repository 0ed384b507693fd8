/*
 * Checks the text the weather model classes give from ToString, and that an interlocked list keeps
 * one current mode. The test class is its own ICPLLCOwner so it can own the list.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class ModelTests : ICPLLCOwner
    {
        [Fact]
        public void WeatherDeviceShowsEachReadingOrNa()
        {
            var device = new SOLNOTECWeatherDevice() { ID = "W1", Name = "Roof" };
            // A reading whose has-flag is false shows n/a, and Forecast is the number of forecast
            // entries.
            Assert.Equal("ID=W1, Name=Roof, Temp=n/a, Humidity=n/a, Wind=n/a, Rain=n/a, Lightning=n/a, Forecast=0", device.ToString());
            device.hasTemperature = device.hasHumidity = device.hasWind = device.hasRain = device.hasLightning = true;
            device.temperature = 21.26;
            device.humidity = 55;
            device.windSpeed = 10;
            device.windGust = 20.5;
            device.windDirection = 270;
            device.isRaining = true;
            device.rainToday = 3.26;
            device.lightningCount = 4;
            device.lightningDistance = 12;
            device.forecast.Add(new SOLNOTECWeatherForecast());
            // Values are rounded to one decimal, so 21.26 gives 21.3 and 3.26 gives 3.3. Wind
            // shows speed/gust in km/h, then the direction.
            Assert.Equal("ID=W1, Name=Roof, Temp=21.3°, Humidity=55.0%, Wind=10.0/20.5km/h, 270°, Rain=True, 3.3mm, Lightning=4 strikes/12km, Forecast=1", device.ToString());
        }

        [Fact]
        public void ForecastAndSensorShowTheirReadings()
        {
            var forecast = new SOLNOTECWeatherForecast() { date = new DateTime(2026, 12, 14), conditions = "Sunny", high = 8, low = -2, precipChance = 10 };
            // The expected date uses the same DateTime formatting, so the check holds in any
            // culture.
            Assert.Equal($"date={forecast.date}, Conditions='Sunny', High=8°, Low=-2°, Precip=10%", forecast.ToString());
            var sensor = new SOLNOTECWeatherSensor() { id = "S1", name = "Pool", kind = SOLNOTECWeatherSensorKind.temperature, temperature = 24.5 };
            // An unset sensor is not present, with humidity -1 and value 0.
            Assert.Equal("id=S1, Name='Pool', Kind='temperature' (not present), Temperature=24.5, Humidity=-1, Value=0, isWet=False", sensor.ToString());
            sensor.isPresent = true;
            Assert.DoesNotContain("not present", sensor.ToString());
        }

        [Fact]
        public void InterlockListHasOneCurrentMode()
        {
            var list = new CPLLCSDKDeviceListInterlock(this, new SOLNOTECListButtonsDevice() { Name = "Shade", coverType = "roller" }, "Mode");
            string trace = string.Empty;
            list.onConsole = line => trace = line;
            // Current is empty until a mode is set. Each setMode replaces it and writes the device
            // name and mode to onConsole.
            Assert.Equal(string.Empty, list.Current);
            list.setMode("Open");
            list.setMode("Closed");
            Assert.Equal("Closed", list.Current);
            Assert.Equal("Shade Device In Mode: Closed", trace);
        }
    }
}
