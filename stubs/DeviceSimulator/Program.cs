// Starts the laser meter stand-in (see MeterSimulator.cs) from the command line.
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;

namespace DeviceSimulator
{
    static class Program
    {
        static void Main(string[] args)
        {
            string deviceCode = "EA", head = "TH";
            int port = 23;
            IPAddress address = IPAddress.Any;
            bool udp = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--class") deviceCode = args[++i];
                else if (args[i] == "--head") head = args[++i];
                else if (args[i] == "--port") port = int.Parse(args[++i]);
                else if (args[i] == "--address") address = IPAddress.Parse(args[++i]);
                else if (args[i] == "--udp") udp = true;
            }
            MeterSimulator sim = new MeterSimulator(deviceCode, head);
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--version") sim.Version = double.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (args[i] == "--power") sim.LaserPower = double.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (args[i] == "--energy") sim.PulseEnergy = double.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (args[i] == "--rate") sim.PulseRate = double.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (args[i] == "--laser-off") sim.LaserOn = false;
                else if (args[i] == "--boot") sim.BootMode = true;
                else if (args[i] == "--limits") sim.Limits = args[++i].Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                else if (args[i] == "--name") sim.DeviceName = args[++i];
            }
            sim.Start(address, port, udp);
            Console.WriteLine("Meter stand-in " + deviceCode + " " + sim.Version.ToString("0.00", CultureInfo.InvariantCulture) + " with head " + head + " on " + address + ":" + sim.Port + (udp ? " (UDP 11000)" : ""));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
