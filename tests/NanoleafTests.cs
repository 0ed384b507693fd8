/*
 * Runs xUnit tests that start a local NanoleafDevice HTTP server on port 16100, link a
 * SOLNOTECNanoleaf to it and check the outcome through recorded callback text and the device's own
 * fields. Each callback appends a prefixed line to a shared reports list, and the helpers poll
 * that list because device events arrive on other threads. xUnit builds a new instance for each
 * test, so each test gets its own started device, and Dispose releases the linked instance before
 * the device. Tokens are paired by posting straight to the device's HTTP API and then passed to
 * Link as stored text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.Stubs;
using Xunit;

namespace SOLNOTEC.Tests
{
	// Drives SOLNOTECNanoleaf as the example joins it, against the stand-in controller on 127.0.0.1.
	public class NanoleafTests : IDisposable
	{
		private const int port = 16100;
		private readonly string address = "127.0.0.1:" + port;
		/// <summary>
		/// Not readonly because LinkTakesLiteralAddressesOnly replaces it with a device built with
		/// two false flags on the same port.
		/// </summary>
		private NanoleafDevice device = new NanoleafDevice(port);
		private SOLNOTECNanoleaf nanoleaf;
		/// <summary>
		/// Callbacks fill reports from other threads, so every add locks it; the onAdd callback
		/// also fills added under that same lock.
		/// </summary>
		private readonly List<string> reports = new List<string>();
		private readonly List<SOLNOTECBaseDevice> added = new List<SOLNOTECBaseDevice>();

		public NanoleafTests()
		{
			device.Start();
		}

		public void Dispose()
		{
			nanoleaf?.Dispose();
			device.Dispose();
		}

		private void report(string text)
		{
			lock (reports) reports.Add(text);
		}

		/// <summary>
		/// Matches by prefix, so "update ID: x" also matches a longer update line.
		/// </summary>
		private bool reported(string text)
		{
			lock (reports) return reports.Any(r => r.StartsWith(text));
		}

		/// <summary>
		/// Wires every callback to a prefixed report line, then returns the only controller found,
		/// or null when there is none; SingleOrDefault throws if there are two or more.
		/// </summary>
		private NanoleafController link(string tokens, params string[] addresses)
		{
			nanoleaf = new SOLNOTECNanoleaf() { discoverySeconds = 2, tokens = tokens };
			nanoleaf.onConsole = line => report("console " + line);
			nanoleaf.onAdd = d => { lock (reports) added.Add(d); report("add " + d.ID); };
			nanoleaf.onUpdate = d => report("update " + d);
			nanoleaf.onError = m => report("error " + m);
			nanoleaf.onInvalidIP = () => report("invalid ip");
			nanoleaf.onInvalidToken = () => report("invalid token");
			nanoleaf.onTokens = t => report("tokens " + t);
			nanoleaf.Link(addresses);
			return nanoleaf.Controllers.SingleOrDefault();
		}

		// Another client's request on the stand-in.
		private string request(HttpMethod method, string path, string body = "")
		{
			using (var client = new HttpClient())
			{
				var message = new HttpRequestMessage(method, $"http://{address}/api/v1/{path}") { Content = new StringContent(body, Encoding.UTF8, "application/json") };
				// Send and .Result both block, so the device has handled the request before the
				// caller checks it.
				return client.Send(message).Content.ReadAsStringAsync().Result;
			}
		}

		// A token paired by another client.
		private string pair()
		{
			// Pairing mode is on only for this POST so that the device issues the token, and it is
			// switched off afterwards so the linked instance's own pairing attempts fail.
			device.pairingMode = true;
			string token = (string)JObject.Parse(request(HttpMethod.Post, "new"))["auth_token"];
			device.pairingMode = false;
			return token;
		}

		private NanoleafController linkPaired()
		{
			// Stored tokens use the form address=token.
			return link("127.0.0.1=" + pair());
		}

		// Waits until the stand-in's event echoes stop coming, so they cannot overwrite a value a test sets.
		private void settle()
		{
			// The count starts at -1, so the first pass always reads. The loop stops once two
			// reads 200 ms apart are equal: counts 5, 7, 7 stop on the third read.
			for (int count = -1; count != reports.Count; Thread.Sleep(200))
				lock (reports) count = reports.Count;
		}

		private static void waitFor(Func<bool> condition, int seconds = 5)
		{
			// Polls every 50 ms up to seconds*20 times, so 15 gives 300 polls of about 15 s. The
			// final assert makes a timeout fail the test.
			for (int i = 0; i < seconds * 20 && !condition(); i++) Thread.Sleep(50);
			Assert.True(condition());
		}

		[Fact]
		public void LinkFindsTheControllerByMdns()
		{
			var controller = link(string.Empty);
			Assert.Equal((device.id, "127.0.0.1", port, "Shapes 4D5E"), (controller.DeviceId, controller.Address, controller.Port, controller.Name));
		}

		[Fact]
		public void LinkTakesLiteralAddressesOnly()
		{
			device.Dispose();
			device = new NanoleafDevice(port, false, false);
			device.Start();
			Assert.Null(link(string.Empty));
			Assert.True(reported("error reported no devices"));
			nanoleaf.Dispose();
			// Only the first address is accepted. A controller given by literal address has an
			// empty DeviceId.
			var controller = link(string.Empty, address, "nanoleaf.local", "127.0.0.1:70000", "fe80::1");
			Assert.Equal((string.Empty, "127.0.0.1", port), (controller.DeviceId, controller.Address, controller.Port));
			// Counts exact matches: the host name, port 70000 and the IPv6 literal each give one.
			Assert.Equal(3, reports.Count(r => r == "invalid ip"));
		}

		[Fact]
		public void PairingCyclePairsAControllerInPairingMode()
		{
			device.pairingMode = true;
			var controller = link(string.Empty);
			Assert.True(reported("error unreported devices: 127.0.0.1"));
			waitFor(() => controller.isPaired, 15);
			Assert.Equal(controller.Token, device.tokens.Single());
			// After pairing, the token is stored under both the device id and the address.
			waitFor(() => reported("tokens " + device.id + "=" + controller.Token + ";127.0.0.1=" + controller.Token));
			waitFor(() => added.Count == 4);
			// Reports one light device plus one device per effect, each named "controller,effect".
			Assert.Equal(new[] { "Shapes 4D5E", "Shapes 4D5E,Sunset", "Shapes 4D5E,Northern Lights", "Shapes 4D5E,Forest" }, added.Select(d => d.Name));
		}

		[Fact]
		public void OutsidePairingModeStaysUnpairedAndDisposeStopsBothCycles()
		{
			var controller = link(string.Empty);
			waitFor(() => device.pairAttempts == 1, 15);
			Assert.False(controller.isPaired);
			Assert.True(reported("error unreported devices: 127.0.0.1"));
			nanoleaf.Dispose();
			device.pairingMode = true;
			nanoleaf.Refresh();
			// After Dispose, neither pairing nor the health check may run during these 11 s, even
			// with pairing mode back on.
			Thread.Sleep(11000);
			Assert.Equal(1, device.pairAttempts);
			Assert.False(reported("console SOLNOTECNanoleaf Health Check"));
		}

		[Fact]
		public void StoredTokensLinkPairedAtOnce()
		{
			string token = pair();
			// "junk", "=x" and "y=" are dropped and the spaces around '=' are trimmed, as the
			// tokens property shows afterwards.
			var controller = link("junk;=x;y=;127.0.0.1 = " + token);
			Assert.True(controller.isPaired && controller.isListening);
			Assert.Equal(4, added.Count);
			Assert.Equal("127.0.0.1=" + token, nanoleaf.tokens);
		}

		[Fact]
		public void LightCommandsChangeTheDevice()
		{
			device.ctMax = 6000;
			var light = linkPaired().Light;
			light.setOn();
			Assert.True(device.on);
			light.setToggle();
			Assert.False(device.on);
			// Lets the toggle's event echoes pass so that they cannot overwrite the brightness set
			// next.
			settle();
			// 0.57 becomes brightness 57, H 0.5 becomes 180 degrees and S 0.25 becomes 25; pure
			// blue (R=G=0, B=1) becomes hue 240, sat 100.
			light.I = 0.57;
			light.setI();
			Assert.Equal((true, 57), (device.on, device.brightness));
			light.H = 0.5;
			light.setH();
			light.S = 0.25;
			light.setS();
			Assert.Equal((180, 25, "hs"), (device.hue, device.sat, device.colorMode));
			light.T = 9000;
			light.setT();
			Assert.Equal((6000, "ct"), (device.ct, device.colorMode));
			light.R = light.G = 0;
			light.B = 1;
			light.setRGB();
			Assert.Equal((240, 100, "hs"), (device.hue, device.sat, device.colorMode));
			settle();
			// Brightness 0 turns the device off rather than only dimming it.
			light.I = 0;
			light.setI();
			Assert.False(device.on);
		}

		[Fact]
		public void EffectPressSelectsItAndTheLightFollows()
		{
			var controller = linkPaired();
			controller.Effects.Single(e => e.Effect == "Forest").setPress();
			Assert.Equal(("Forest", "effect"), (device.select, device.colorMode));
			Assert.Equal("Forest", controller.Light.Effect);
			Assert.True(reported("update ID: " + device.serialNo) && reports.Last(r => r.StartsWith("update")).EndsWith("Effect: Forest"));
		}

		[Fact]
		public void EventStreamBringsOtherChangesAndLayout()
		{
			var controller = linkPaired();
			// The change is made by another client, so it can reach the controller only through
			// the event stream; hue 300 shows up as H = 300/360.
			request(HttpMethod.Put, controller.Token + "/state", "{\"hue\":{\"value\":300},\"on\":{\"value\":true}}");
			waitFor(() => controller.Light.isOn && Math.Abs(controller.Light.H - 300 / 360.0) < 0.001);
			waitFor(() => reported("update ID: " + device.serialNo));
			device.setPanels(12);
			waitFor(() => controller.Light.PanelCount == 12);
			device.name = "Renamed";
			device.turnLayout(90);
			waitFor(() => controller.Name == "Renamed");
		}

		[Fact]
		public void RefreshReportsAgainAndAStoppedDeviceGoesUnavailable()
		{
			var controller = linkPaired();
			// Clearing added first shows that Refresh reports all four devices again.
			added.Clear();
			nanoleaf.Refresh();
			Assert.Equal(4, added.Count);
			device.closeStreams();
			waitFor(() => !controller.isListening);
			added.Clear();
			// After the streams close, Refresh reconnects, and isListening is checked right after
			// it.
			nanoleaf.Refresh();
			Assert.Equal(4, added.Count);
			Assert.True(controller.isListening);
			device.Stop();
			waitFor(() => !controller.isListening);
			nanoleaf.Refresh();
			Assert.False(controller.isOnline || controller.Light.isAvailable || nanoleaf.isOnline);
		}

		[Fact]
		public void UnknownTokenIsClearedAndPairingStartsAgain()
		{
			var controller = linkPaired();
			device.forgetTokens();
			// Once the device forgets the token, this command clears the stored token, reports an
			// empty tokens string and starts pairing again.
			controller.Light.setOn();
			Assert.Equal(string.Empty, controller.Token);
			Assert.Equal("tokens ", reports.Last(r => r.StartsWith("tokens")));
			Assert.True(reported("invalid token") && reported("error Device Shapes 4D5E Unauthorized: @127.0.0.1"));
			device.pairingMode = true;
			waitFor(() => controller.isPaired, 15);
			Assert.Equal(controller.Token, device.tokens.Single());
		}

		[Fact]
		public void IdentifyReachesTheDevice()
		{
			linkPaired().Identify();
			Assert.Equal(1, device.identified);
		}
	}
}
