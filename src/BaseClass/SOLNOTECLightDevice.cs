using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// How a light's colour is set.
    /// </summary>
    public enum SOLNOTECLightMode
    {
        hsv,
        cct,
    }

    /// <summary>
    /// A closed range of whole values.
    /// </summary>
    public class SOLNOTECRange
    {
        public int min { get; set; } = 0;
        public int max { get; set; } = 0;
    }

    /// <summary>
    /// Maps a device's own units onto 0..1.
    /// </summary>
    public class SOLNOTECScale
    {
        #region Data

        /// <summary>
        /// Device value for 0.
        /// </summary>
        public double deviceMin { get; set; } = 0;

        /// <summary>
        /// Device value for 1.
        /// </summary>
        public double deviceMax { get; set; } = 1;

        #endregion

        #region Methods

        /// <summary>
        /// Converts a device value to 0..1.
        /// </summary>
        public double fromDevice(double value)
        {
            return Math.Max(0.0, Math.Min(1.0, (value - deviceMin) / (deviceMax - deviceMin)));
        }

        /// <summary>
        /// Converts 0..1 to the nearest whole device value.
        /// </summary>
        public double toDevice(double value)
        {
            return Math.Round(deviceMin + Math.Max(0.0, Math.Min(1.0, value)) * (deviceMax - deviceMin));
        }

        #endregion
    }

    /// <summary>
    /// Represents a light with level, colour (HSV or RGB) and colour temperature. A caller sets the
    /// values, then calls the matching command to send them.
    /// </summary>
    public abstract class SOLNOTECLightDevice : SOLNOTECBaseDevice
    {
        #region Data

        private double hue, saturation;
        private int kelvin;

        /// <summary>
        /// Whether the light is on.
        /// </summary>
        public bool isOn { get; set; } = false;

        /// <summary>
        /// Level, 0..1.
        /// </summary>
        public double I { get; set; } = 0;

        /// <summary>
        /// Hue, 0..1; setting it puts the light in HSV mode.
        /// </summary>
        public double H { get { return hue; } set { hue = value; Mode = SOLNOTECLightMode.hsv; } }

        /// <summary>
        /// Saturation, 0..1; setting it puts the light in HSV mode.
        /// </summary>
        public double S { get { return saturation; } set { saturation = value; Mode = SOLNOTECLightMode.hsv; } }

        /// <summary>
        /// Red, 0..1.
        /// </summary>
        public double R { get; set; } = 0;

        /// <summary>
        /// Green, 0..1.
        /// </summary>
        public double G { get; set; } = 0;

        /// <summary>
        /// Blue, 0..1.
        /// </summary>
        public double B { get; set; } = 0;

        /// <summary>
        /// Colour temperature in kelvin; setting it puts the light in CCT mode.
        /// </summary>
        public int T { get { return kelvin; } set { kelvin = value; Mode = SOLNOTECLightMode.cct; } }

        /// <summary>
        /// Transition time in milliseconds.
        /// </summary>
        public int TT { get; set; } = 0;

        /// <summary>
        /// Smallest transition step that the device takes, in milliseconds.
        /// </summary>
        public int TTunitMs { get; set; } = 1;

        /// <summary>
        /// Whether the level can be set.
        /// </summary>
        public bool isDimmable { get; set; } = false;

        /// <summary>
        /// Whether the colour temperature can be set.
        /// </summary>
        public bool isCCT { get; set; } = false;

        /// <summary>
        /// Whether the colour can be set.
        /// </summary>
        public bool isColor { get; set; } = false;

        /// <summary>
        /// Colour temperature range in kelvin.
        /// </summary>
        public SOLNOTECRange cct { get; set; } = new SOLNOTECRange();

        /// <summary>
        /// Current colour mode.
        /// </summary>
        public SOLNOTECLightMode Mode { get; set; } = SOLNOTECLightMode.hsv;

        /// <summary>
        /// Level in device units.
        /// </summary>
        public SOLNOTECScale IScale { get; } = new SOLNOTECScale();

        /// <summary>
        /// Saturation in device units.
        /// </summary>
        public SOLNOTECScale SScale { get; } = new SOLNOTECScale();

        #endregion

        #region Commands

        /// <summary>
        /// Turns the light on.
        /// </summary>
        public abstract void setOn();

        /// <summary>
        /// Turns the light off.
        /// </summary>
        public abstract void setOff();

        /// <summary>
        /// Sends I.
        /// </summary>
        public abstract void setI();

        /// <summary>
        /// Sends H.
        /// </summary>
        public abstract void setH();

        /// <summary>
        /// Sends S.
        /// </summary>
        public abstract void setS();

        /// <summary>
        /// Sends H, S and I.
        /// </summary>
        public abstract void setHSV();

        /// <summary>
        /// Sends T.
        /// </summary>
        public abstract void setT();

        /// <summary>
        /// Sends T and I.
        /// </summary>
        public abstract void setTV();

        /// <summary>
        /// Sends R, G and B.
        /// </summary>
        public abstract void setRGB();

        #endregion

        #region Methods

        /// <summary>
        /// Sets a light's H, S and I from its R, G and B.
        /// </summary>
        public static void RGBtoHSV(SOLNOTECLightDevice light)
        {
            double max = Math.Max(light.R, Math.Max(light.G, light.B));
            double min = Math.Min(light.R, Math.Min(light.G, light.B));
            double d = max - min;
            double h = 0;
            if (d > 0)
            {
                if (max == light.R)
                {
                    h = (light.G - light.B) / d;
                }
                else if (max == light.G)
                {
                    h = 2 + (light.B - light.R) / d;
                }
                else
                {
                    h = 4 + (light.R - light.G) / d;
                }
            }
            light.H = (h < 0 ? h + 6 : h) / 6;
            light.S = max > 0 ? d / max : 0;
            light.I = max;
        }

        #endregion
    }
}
