using System;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
	// Nanoleaf panel light (HSV + CT)
	public class NanoleafLight : SOLNOTECLightDevice
	{
		// Type
		public const int kelvinMin = 1200;
		public const int kelvinMax = 6500;
		// Init
		internal NanoleafLight(NanoleafController controller)
		{
			setController(controller);
			// ID falls back from serial to device id to address, e.g. an empty serial with device
			// id "abc" gives ID "abc".
			ID = controller.Serial != String.Empty ? controller.Serial : controller.DeviceId != String.Empty ? controller.DeviceId : controller.Address;
			MAC = controller.DeviceId;
			SerialNumber = controller.Serial;
			Name = controller.Name;
			Address = controller.Address;
			Manufacturer = "Nanoleaf";
			Model = controller.Model == String.Empty ? "Light" : controller.Model;
			FirmwareVersion = controller.Firmware;
			// The intensity scale maps to a device range of 0–100, and SScale gets the same range.
			IScale.deviceMin = 0.0;
			IScale.deviceMax = 100.0;
			SScale.deviceMin = 0.0;
			SScale.deviceMax = 100.0;
			TTunitMs = 1000;
			isDimmable = true;
			isCCT = true;
			isColor = true;
			// Default temperature range; updateState narrows it when the device reports a valid ct
			// min and max.
			cct = new SOLNOTECRange() { min = kelvinMin, max = kelvinMax };
			T = 4000;
			Mode = SOLNOTECLightMode.hsv;
			isAvailable = true;
			isInitialized = true;
		}
		// Controller
		private NanoleafController controller;
		public NanoleafController Controller
		{
			get { return controller; }
		}
		private void setController(NanoleafController value)
		{
			controller = value;
		}
		// Properties
		private bool effectActive;
		public bool isEffect
		{
			get { return effectActive; }
		}
		private void setIsEffect(bool value)
		{
			effectActive = value;
		}
		private string effect = String.Empty;
		public string Effect
		{
			get { return effect; }
		}

		internal void setEffect(string value)
		{
			effect = value;
		}
		private int panels;
		public int PanelCount
		{
			get { return panels; }
		}
		public override string ToString()
		{
			return String.Format(
				"ID: {0}" +
				"\r - Name: {1}" +
				"\r - Address: {2}{3}" +
				"\r - Power: {4}" +
				"\r - Level: {5}" +
				"\r - Mode: {6}" +
				"\r - Hue: {7}" +
				"\r - Saturation: {8}" +
				"\r - Temp: {9}" +
				"\r - Effect: {10}",
				ID,
				Name,
				Address, isAvailable ? String.Empty : " (Offline)",
				isOn ? "On" : "Off",
				level,
				Mode,
				H, S, T,
				Effect
			);
		}
		// Feedback
		private double level = 1.0;
		internal void updateState(JObject state, string selected)
		{
			onConsole?.Invoke("NanoleafLight.feedback: " + ID);
			try
			{
				if (selected != null)
				{
					setEffect(selected);
				}
				if (state != null)
				{
					JObject ct = state["ct"] as JObject;
					// A missing ct object or field yields 0, which fails the check below and keeps
					// the previous range; e.g. min 1200 with max 6500 is accepted, but min 0, or a
					// max not above min, is ignored.
					int minK = ct?.Value<int?>("min") ?? 0;
					int maxK = ct?.Value<int?>("max") ?? 0;
					if (minK >= 1000 && maxK > minK)
					{
						cct = new SOLNOTECRange() { min = minK, max = maxK };
					}

					updateValue(2, (state["brightness"] as JObject)?["value"]);
					updateValue(3, (state["hue"] as JObject)?["value"]);
					updateValue(4, (state["sat"] as JObject)?["value"]);
					updateValue(5, ct?["value"]);
					updateValue(6, state["colorMode"]);
					updateValue(1, (state["on"] as JObject)?["value"]);
				}
			}
			catch (Exception e)
			{
				onException?.Invoke("NanoleafLight.feedback: " + ID, e);
			}
		}
		internal void updateValue(int attribute, JToken value)
		{
			// Absent fields and JSON null leave the current value untouched.
			if ((value == null) || (value.Type == JTokenType.Null))
			{
				return;
			}

			onConsole?.Invoke(String.Format(
				"NanoleafLight.feedback: {0} [{1}] {2}",
				ID, attribute, value
			));
			try
			{
				switch (attribute)
				{
					case 1:
						isOn = (bool)value;
						break;
					case 2:
						int brightness = (int)value;
						// Brightness 0 does not overwrite level, keeping the last visible level
						// for the next turn-on.
						if (brightness > 0) level = IScale.fromDevice(brightness);
						break;
					case 3:
						// Device hue is in degrees, e.g. 180 becomes 0.5; saturation below is a
						// percentage, e.g. 50 becomes 0.5.
						setHue((int)value / 360.0);
						break;
					case 4:
						setSaturation((int)value / 100.0);
						break;
					case 5:
						int kelvin = (int)value;
						// Values under 1000 K count as no reading and are skipped; the value is
						// not clamped to cct here.
						if (kelvin >= 1000) setTemperature(kelvin);
						break;
					case 6:
						string colorMode = (string)value ?? String.Empty;
						// Only "ct" and "hs" change Mode; "effect" or any other value keeps the
						// previous mode.
						setIsEffect(colorMode == "effect");
						if (colorMode == "ct")
						{
							Mode = SOLNOTECLightMode.cct;
						}
						else if (colorMode == "hs")
						{
							Mode = SOLNOTECLightMode.hsv;
						}
						// Effect names starting with "*" survive a non-effect colour mode; any
						// other name is reset to "(None)".
						if (!isEffect && !Effect.StartsWith("*"))
						{
							setEffect("(None)");
						}
						break;
					default: break;
				}

				I = isOn ? level : 0.0;
			}
			catch (Exception e)
			{
				onException?.Invoke(
					String.Format(
						"NanoleafLight.feedback: {0} [{1}]",
						ID, attribute
					),
					e
				);
			}
		}
		private void setHue(double value)
		{
			// Mode is saved and restored around the assignment so per-channel feedback leaves Mode
			// as the colorMode field set it.
			SOLNOTECLightMode mode = Mode; H = Math.Max(0.0, Math.Min(1.0, value)); Mode = mode;
		}
		private void setSaturation(double value)
		{
			SOLNOTECLightMode mode = Mode; S = Math.Max(0.0, Math.Min(1.0, value)); Mode = mode;
		}
		private void setTemperature(int value)
		{
			SOLNOTECLightMode mode = Mode; T = value; Mode = mode;
		}
		internal void consumeStatus(string panelCount)
		{
			onConsole?.Invoke("NanoleafLight.consumeStatus: " + ID + " panels " + panelCount);
			int count;
			// Non-numeric input leaves the previous panel count.
			if (Int32.TryParse(panelCount, out count))
			{
				panels = count;
			}
		}
		// Control
		internal void startEffect(string effect)
		{
			// Only local state changes here; no command is sent to the controller.
			onConsole?.Invoke("NanoleafLight.startEffect: " + ID + " " + effect + " started");
			setEffect(effect);
			setIsEffect(true);
			isOn = true;
			I = level;
		}
		public override void setOn()
		{
			onConsole?.Invoke("NanoleafLight.setOn: " + ID);
			isOn = true; I = level;
			Controller.setOnState(new JObject() { { "on", valueObject(true) } });
		}
		public override void setOff()
		{
			onConsole?.Invoke("NanoleafLight.setOff: " + ID);
			isOn = false; I = 0;
			Controller.setOnState(new JObject() { { "on", valueObject(false) } });
		}
		public void setToggle()
		{
			onConsole?.Invoke("NanoleafLight.setToggle: " + ID);
			if (isOn) { setOff(); } else { setOn(); }
		}
		public override void setI()
		{
			onConsole?.Invoke(String.Format(
				"NanoleafLight.setI: {0} {1}",
				ID, I
			));
			// A request that maps to 0 or less on the device scale turns the light off instead of
			// sending brightness 0.
			if (IScale.toDevice(I) <= 0)
			{
				setOff();
			}
			else
			{
				level = I;
				Controller.setOnState(withLevel(new JObject()));
			}
		}
		public override void setH()
		{
			onConsole?.Invoke("NanoleafLight.setH: " + ID);
			applyHSV();
		}
		public override void setS()
		{
			onConsole?.Invoke("NanoleafLight.setS: " + ID);
			applyHSV();
		}
		public override void setHSV()
		{
			onConsole?.Invoke("NanoleafLight.setHSV: " + ID);
			applyHSV();
		}
		public override void setT()
		{
			onConsole?.Invoke("NanoleafLight.setT: " + ID);
			applyT();
		}
		public override void setTV()
		{
			onConsole?.Invoke("NanoleafLight.setTV: " + ID);
			applyT();
		}
		public override void setRGB()
		{
			onConsole?.Invoke(String.Format(
				"NanoleafLight.setRGB: {0} {1} {2} {3}",
				ID, R, G, B
			));
			double intensity = I;
			RGBtoHSV(this);
			I = intensity;
			applyHSV();
		}

		private void applyHSV()
		{
			onConsole?.Invoke(String.Format(
				"NanoleafLight.applyHSV: {0} {1} {2} {3}",
				ID, H, S, I
			));
			if (I > 0) level = I;
			Mode = SOLNOTECLightMode.hsv;
			setIsEffect(false);
			setEffect("(None)");
			// Hue goes out in whole degrees and saturation in whole percent, e.g. H 0.5 sends 180
			// and S 0.25 sends 25.
			Controller.setOnState(withLevel(new JObject()
			{
				{ "hue", valueObject((int)Math.Round(H * 360.0)) },
				{ "sat", valueObject((int)Math.Round(S * 100.0)) }
			}));
		}

		private void applyT()
		{
			onConsole?.Invoke(String.Format(
				"NanoleafLight.applyT: {0} {1} {2}",
				ID, T, I
			));
			if (I > 0) level = I;
			Mode = SOLNOTECLightMode.cct;
			setIsEffect(false);
			setEffect("(None)");
			// Temperature is clamped to the current range, e.g. T 7000 with a range of 1200–6500
			// sends 6500.
			int kelvin = Math.Max(cct.min, Math.Min(cct.max, T));
			Controller.setOnState(withLevel(new JObject()
			{
				{ "ct", valueObject(kelvin) }
			}));
		}
		// Level and transition (duration in seconds)
		private JObject withLevel(JObject state)
		{
			// Brightness is clamped to 1–100, so a colour or level command never sends 0; a device
			// value of 0 becomes 1 and 150 becomes 100.
			JObject brightness = valueObject((int)Math.Max(1, Math.Min(100, IScale.toDevice(level))));
			// TT below 1000 adds no duration; TT 3000 adds a duration of 3.
			if (TT >= 1000) brightness["duration"] = TT / 1000;
			state["brightness"] = brightness;
			// The on flag is added only when the light is off, so commands to a lit light carry
			// brightness and colour alone.
			if (!isOn) // turn on immediately
			{
				state["on"] = valueObject(true);
			}
			// The cache is marked on before the controller confirms; feedback through updateState
			// overwrites it later.
			isOn = true; I = level;
			return state;
		}
		private static JObject valueObject(JToken value)
		{
			return new JObject() { { "value", value } };
		}
	}
}
