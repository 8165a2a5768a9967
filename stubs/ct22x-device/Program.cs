// Stand-in for the CT22x device (not the real device firmware): command line and stdin control.
using System;
using System.Globalization;
using System.Threading;

namespace Ct22xStandIn
{
    public static class Program
    {
        const string Usage =
            "usage: ct22x-device [--product 220|221] [--firmware N] [--rout OHMS] [--hw N] [--serial N]\n" +
            "                    [--probe1 COMPONENT] [--probe2 COMPONENT] [--port N]\n" +
            "COMPONENT: open | short | R:<ohms> | C:<farads> | L:<henries> | D | Z:<volts> (SI suffixes p n u m k M)\n" +
            "stdin: p1 COMPONENT | p2 COMPONENT | hv on | hv off | close | unplug | plug | quit";

        public static int Main(string[] args)
        {
            Ct22xOptions o;
            try { o = ParseArgs(args); }
            catch (Exception e) { Console.Error.WriteLine(e.Message); Console.Error.WriteLine(Usage); return 2; }
            if (o == null) { Console.WriteLine(Usage); return 0; }

            var dev = new Ct22xDevice(o);
            dev.Start();
            Console.WriteLine($"ct22x stand-in listening on 127.0.0.1:{dev.Port} (product {o.Product}, firmware {o.Firmware}, " +
                $"rout {o.OutResistance.ToString(CultureInfo.InvariantCulture)} ohm, hw {o.Hw}, serial {o.Serial}, " +
                $"probe1 {dev.Probe1}, probe2 {dev.Probe2})");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] w = line.Trim().Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0) continue;
                string cmd = w[0].ToLowerInvariant(), arg = w.Length > 1 ? w[1].Trim() : "";
                try
                {
                    switch (cmd)
                    {
                        case "p1":
                        case "p2":
                            dev.SetProbe(cmd == "p1" ? 1 : 2, arg);
                            Console.WriteLine($"probe {cmd[1]}: {(cmd == "p1" ? dev.Probe1 : dev.Probe2)}");
                            break;
                        case "hv":
                            if (arg != "on" && arg != "off") throw new FormatException("hv on|off");
                            dev.SetHighVoltage(arg == "on");
                            Console.WriteLine("high voltage " + arg);
                            break;
                        case "close": dev.RequestClose(); Console.WriteLine("close request sent"); break;
                        case "unplug": dev.Unplug(); Console.WriteLine("unplugged"); break;
                        case "plug": dev.Plug(); Console.WriteLine($"plugged, listening on 127.0.0.1:{dev.Port}"); break;
                        case "quit": dev.Stop(); Console.WriteLine("bye"); return 0;
                        default: Console.WriteLine("unknown command: " + line.Trim()); break;
                    }
                }
                catch (Exception e) { Console.WriteLine("error: " + e.Message); }
            }
            // stdin closed (e.g. started in the background): keep running until killed
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>Parses the start options; returns null for --help.</summary>
        public static Ct22xOptions ParseArgs(string[] args)
        {
            var o = new Ct22xOptions();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a == "--help" || a == "-h") return null;
                if (i + 1 >= args.Length) throw new ArgumentException("missing value for " + a);
                string v = args[++i];
                switch (a)
                {
                    case "--product": o.Product = int.Parse(v); break;
                    case "--firmware": o.Firmware = int.Parse(v); break;
                    case "--rout": o.OutResistance = double.Parse(v, CultureInfo.InvariantCulture); break;
                    case "--hw": o.Hw = int.Parse(v); break;
                    case "--serial": o.Serial = uint.Parse(v); break;
                    case "--probe1": o.Probe1 = v; break;
                    case "--probe2": o.Probe2 = v; break;
                    case "--port": o.Port = int.Parse(v); break;
                    default: throw new ArgumentException("unknown option " + a);
                }
            }
            if (o.Product != 220 && o.Product != 221) throw new ArgumentException("--product must be 220 or 221");
            Component.Parse(o.Probe1);
            Component.Parse(o.Probe2);
            return o;
        }
    }
}
