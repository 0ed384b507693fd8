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
		internal NanoleafLight(NanoleafController ns)
		{
			setController(ns);
			ID = ns.Serial != String.Empty ? ns.Serial : ns.DeviceId != String.Empty ? ns.DeviceId : ns.Address;
			MAC = ns.DeviceId;
			SerialNumber = ns.Serial;
			Name = ns.Name;
			Address = ns.Address;
			Manufacturer = "Nanoleaf";
			Model = ns.Model == String.Empty ? "Light" : ns.Model;
			FirmwareVersion = ns.Firmware;
			IScale.deviceMin = 0.0;
			IScale.deviceMax = 100.0;
			SScale.deviceMin = 0.0;
			SScale.deviceMax = 100.0;
			TTunitMs = 1000;
			isDimmable = true;
			isCCT = true;
			isColor = true;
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
		private void setController(NanoleafController ns)
		{
			controller = ns;
		}
		// Properties
		private bool effectActive;
		public bool isEffect
		{
			get { return effectActive; }
		}
		private void setIsEffect(bool n)
		{
			effectActive = n;
		}
		private string effect = String.Empty;
		public string Effect
		{
			get { return effect; }
		}

		internal void setEffect(string n)
		{
			effect = n;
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
		internal void updateState(JObject o, string n)
		{
			onConsole?.Invoke("NanoleafLight.feedback: " + ID);
			try
			{
				if (n != null)
				{
					setEffect(n);
				}
				if (o != null)
				{
					int minK, maxK;
					JObject d = o["ct"] as JObject;
					minK = d?.Value<int?>("min") ?? 0;
					maxK = d?.Value<int?>("max") ?? 0;
					if (minK >= 1000 && maxK > minK)
					{
						cct = new SOLNOTECRange() { min = minK, max = maxK };
					}

					{ updateValue(2, (o["brightness"] as JObject)?["value"]); }
					{ updateValue(3, (o["hue"] as JObject)?["value"]); }
					{ updateValue(4, (o["sat"] as JObject)?["value"]); }
					{ updateValue(5, d?["value"]); }
					{ updateValue(6, o["colorMode"]); }
					{ updateValue(1, (o["on"] as JObject)?["value"]); }
				}
			}
			catch (Exception e)
			{
				onException?.Invoke("NanoleafLight.feedback: " + ID, e);
			}
		}
		internal void updateValue(int i, JToken t)
		{
			if ((t == null) || (t.Type == JTokenType.Null))
			{
				return;
			}

			onConsole?.Invoke(String.Format(
				"NanoleafLight.feedback: {0} [{1}] {2}",
				ID, i, t
			));
			try
			{
				switch (i)
				{
					case 1:
						isOn = (bool)t;
						break;
					case 2:
						int v = (int)t;
						if (v > 0) level = IScale.fromDevice(v);
						break;
					case 3:
						setHue((int)t / 360.0);
						break;
					case 4:
						setSaturation((int)t / 100.0);
						break;
					case 5:
						int k = (int)t;
						if (k >= 1000) setTemperature(k);
						break;
					case 6:
						string m = (string)t ?? String.Empty;
						setIsEffect(m == "effect");
						if (m == "ct")
						{
							Mode = SOLNOTECLightMode.cct;
						}
						else if (m == "hs")
						{
							Mode = SOLNOTECLightMode.hsv;
						}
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
						ID, i
					),
					e
				);
			}
		}
		private void setHue(double n)
		{
			SOLNOTECLightMode m = Mode; H = Math.Max(0.0, Math.Min(1.0, n)); Mode = m;
		}
		private void setSaturation(double n)
		{
			SOLNOTECLightMode m = Mode; S = Math.Max(0.0, Math.Min(1.0, n)); Mode = m;
		}
		private void setTemperature(int n)
		{
			SOLNOTECLightMode m = Mode; T = n; Mode = m;
		}
		internal void consumeStatus(string n)
		{
			onConsole?.Invoke("NanoleafLight.consumeStatus: " + ID + " panels " + n);
			int p;
			if (Int32.TryParse(n, out p))
			{
				panels = p;
			}
		}
		// Control
		internal void startEffect(string n)
		{
			onConsole?.Invoke("NanoleafLight.startEffect: " + ID + " " + n + " started");
			setEffect(n);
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
			double i = I;
			RGBtoHSV(this);
			I = i;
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
			int k = (int)Math.Max(cct.min, Math.Min(cct.max, T));
			Controller.setOnState(withLevel(new JObject()
			{
				{ "ct", valueObject(k) }
			}));
		}
		// Level and transition (duration in seconds)
		private JObject withLevel(JObject s)
		{
			JObject b = valueObject((int)Math.Max(1, Math.Min(100, IScale.toDevice(level))));
			if (TT >= 1000) b["duration"] = (int)(TT / 1000);
			s["brightness"] = b;
			if (!isOn) // turn on immediately
			{
				s["on"] = valueObject(true);
			}
			isOn = true; I = level;
			return s;
		}
		private static JObject valueObject(JToken n)
		{
			return new JObject() { { "value", n } };
		}
	}
}
