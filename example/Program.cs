/*
 * Links the Nanoleaf driver and drives it from the console. Saved tokens are read from a file at
 * start, and the file is rewritten each time the driver reports new tokens. Devices reported
 * through onAdd go into a dictionary keyed by ID, which the input loop also reads, so both sides
 * lock it. Each input line goes as a command to every reported light, and "effect" and "refresh"
 * are then also handled here. A blank line or end of input stops the driver.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;

namespace SOLNOTEC.Example
{
    /// <summary>
    /// Does the driver's part for SOLNOTECNanoleaf: keeps its tokens in a file, prints what it
    /// reports, links the addresses given as arguments, then turns each input line into a user's
    /// action on the reported devices until an empty line.
    /// </summary>
    public static class Program
    {
        private const string tokensFile = "nanoleaf.tokens";

        public static void Main(string[] args)
        {
            var devices = new Dictionary<string, SOLNOTECBaseDevice>();
            var nanoleaf = new SOLNOTECNanoleaf();
            nanoleaf.tokens = File.Exists(tokensFile) ? File.ReadAllText(tokensFile) : string.Empty;
            nanoleaf.onTokens = tokens => File.WriteAllText(tokensFile, tokens);
            nanoleaf.onAdd = device =>
            {
                lock (devices)
                {
                    // The indexer replaces an earlier device with the same ID instead of throwing,
                    // so a repeated report keeps the newest object.
                    devices[device.ID] = device;
                }
                print("onAdd", device);
            };
            nanoleaf.onUpdate = device => print("onUpdate", device);
            nanoleaf.onError = message => Console.WriteLine("onError: " + message);
            nanoleaf.onInvalidIP = () => Console.WriteLine("onInvalidIP");
            nanoleaf.onInvalidToken = () => Console.WriteLine("onInvalidToken");
            nanoleaf.Link(args);

            string line;
            while (!string.IsNullOrWhiteSpace(line = Console.ReadLine()))
            {
                // The loop condition rules out blank lines, so words always has at least one entry
                // and words[0] is safe.
                string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                List<SOLNOTECBaseDevice> all;
                lock (devices)
                {
                    // Copying under the lock lets onAdd keep adding devices while the commands
                    // below run.
                    all = devices.Values.ToList();
                }
                foreach (NanoleafLight light in all.OfType<NanoleafLight>())
                {
                    act(light, words);
                }
                if (words[0] == "effect")
                {
                    // Rejoining the rest with single spaces lets names contain spaces: "effect
                    // Northern   Lights" matches "Northern Lights".
                    string name = string.Join(" ", words.Skip(1));
                    all.OfType<NanoleafEffect>().Where(effect => effect.Effect == name).ToList().ForEach(effect => effect.setPress());
                }
                else if (words[0] == "refresh")
                {
                    nanoleaf.Refresh();
                }
            }
            nanoleaf.Dispose();
        }

        private static void act(NanoleafLight light, string[] words)
        {
            double n = words.Length > 1 && double.TryParse(words[1], out n) ? n : 0;
            switch (words[0])
            {
                case "on": light.setOn(); break;
                case "off": light.setOff(); break;
                case "toggle": light.setToggle(); break;
                // Inputs are percent and degrees: "level 50" gives I = 0.5 and "hue 180" gives H =
                // 0.5.
                case "level": light.I = n / 100; light.setI(); break;
                case "hue": light.H = n / 360; light.setH(); break;
                case "sat": light.S = n / 100; light.setS(); break;
                // The cast truncates, so "ct 2700.9" sends 2700, and setting T switches Mode to
                // cct.
                case "ct": light.T = (int)n; light.setT(); break;
                case "rgb":
                    light.R = n / 255;
                    // "rgb 255 128 0" gives R = 1, G ≈ 0.502 and B = 0.
                    light.G = double.Parse(words[2]) / 255;
                    light.B = double.Parse(words[3]) / 255;
                    light.setRGB();
                    break;
                case "identify": light.Controller.Identify(); break;
            }
        }

        private static void print(string report, SOLNOTECBaseDevice device)
        {
            Console.WriteLine(report + ": " + device.ToString().Replace("\r", " "));
        }
    }
}
