// The SIMPL host's part: creates the module, sets APPLETVNAME, AUTOINIT and IMAGESERVERBASEPORT, runs the
// initialise calls and FunctionMain as the processor does, turns typed lines into inputs ("NAVUP 1",
// "TEXTENTRY$ hello") and prints each output change ("APPLETVFOUND = 1", "APPNAME[2] = Music").
using System;
using System.Linq;
using System.Reflection;
using Crestron.Logos.SplusObjects;
using UserModule_APPLE_TV_CLIENT__ZENVATIX__V4_04;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: Example <Apple TV name> [AUTOINIT, default 1] [IMAGESERVERBASEPORT, default 8090]");
            return 2;
        }

        var signals = typeof(UserModuleClass_APPLE_TV_CLIENT__ZENVATIX__V4_04).GetFields(BindingFlags.NonPublic | BindingFlags.Static)
            .Where(f => f.IsLiteral).ToDictionary(f => f.Name, f => (uint)f.GetValue(null));

        // An output index with no signal of its own is a slot of the array that starts below it.
        Func<string, uint, string> name = (kind, index) =>
        {
            var suffix = "__" + kind + "__";
            var first = signals.Where(s => s.Key.EndsWith(suffix) && s.Value <= index).OrderBy(s => s.Value).Last();
            var signal = first.Key.Substring(0, first.Key.Length - suffix.Length).Replace("__DOLLAR__", "$");
            return first.Value == index && (kind == "DigitalOutput" || signal.EndsWith("$")) ? signal : string.Format("{0}[{1}]", signal, index - first.Value + 1);
        };

        var module = new UserModuleClass_APPLE_TV_CLIENT__ZENVATIX__V4_04("S-1", "1", CrestronStringEncoding.eEncodingASCII);
        module.OutputChanged += (kind, index, value) => Console.WriteLine("{0} = {1}", name(kind, index), value);
        module.LogosSplusInitialize();
        module.SetParameter(signals["APPLETVNAME__Parameter__"], args[0]);
        module.SetParameter(signals["AUTOINIT__Parameter__"], args.Length > 1 ? args[1] : "1");
        module.SetParameter(signals["IMAGESERVERBASEPORT__Parameter__"], args.Length > 2 ? args[2] : "8090");
        module.LogosSimplSharpInitialize();
        module.FunctionMain(null);

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var parts = line.Trim().Split(new[] { ' ' }, 2);
            uint index;
            if (parts[0].EndsWith("$") && signals.TryGetValue(parts[0].TrimEnd('$') + "__DOLLAR____AnalogSerialInput__", out index))
                module.SetStringInput(index, parts.Length > 1 ? parts[1] : string.Empty);
            else if (signals.TryGetValue(parts[0] + "__DigitalInput__", out index) && parts.Length > 1)
                module.SetDigitalInput(index, ushort.Parse(parts[1]));
            else if (parts[0].Length > 0)
                Console.Error.WriteLine("Unknown input '{0}': type NAME 1, NAME 0 or NAME$ text", line.Trim());
        }
        return 0;
    }
}
