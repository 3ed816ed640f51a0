using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using AppleTvStandIn;
using Crestron.Logos.SplusObjects;
using Newtonsoft.Json.Linq;
using UserModule_APPLE_TV_CLIENT__ZENVATIX__V4_04;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Drives one module instance as the SIMPL host does and records its outputs by signal name.
    /// </summary>
    public sealed class ModuleHost
    {
        static readonly Dictionary<string, uint> Signals = typeof(UserModuleClass_APPLE_TV_CLIENT__ZENVATIX__V4_04)
            .GetFields(BindingFlags.NonPublic | BindingFlags.Static).Where(f => f.IsLiteral).ToDictionary(f => f.Name, f => (uint)f.GetValue(null));

        readonly UserModuleClass_APPLE_TV_CLIENT__ZENVATIX__V4_04 _module = new UserModuleClass_APPLE_TV_CLIENT__ZENVATIX__V4_04("S-1", "1", CrestronStringEncoding.eEncodingASCII);
        readonly ConcurrentDictionary<string, string> _outputs = new ConcurrentDictionary<string, string>();
        public readonly ConcurrentQueue<string> Changes = new ConcurrentQueue<string>();

        public ModuleHost(string name)
        {
            _module.OutputChanged += (kind, index, value) =>
            {
                // An index with no signal of its own is a slot of the array signal below it.
                var suffix = "__" + kind + "__";
                var first = Signals.Where(s => s.Key.EndsWith(suffix) && s.Value <= index).OrderBy(s => s.Value).Last();
                var signal = first.Key.Substring(0, first.Key.Length - suffix.Length).Replace("__DOLLAR__", "$");
                var name = kind == "DigitalOutput" || signal.EndsWith("$") ? signal : signal + "[" + (index - first.Value + 1) + "]";
                _outputs[name] = value;
                Changes.Enqueue(name + " = " + value);
            };
            _module.LogosSplusInitialize();
            _module.SetParameter(Signals["APPLETVNAME__Parameter__"], name);
            _module.SetParameter(Signals["AUTOINIT__Parameter__"], "1");
            _module.SetParameter(Signals["IMAGESERVERBASEPORT__Parameter__"], "18090");
            _module.LogosSimplSharpInitialize();
            _module.FunctionMain(null);
        }

        public string this[string output] { get { string value; return _outputs.TryGetValue(output, out value) ? value : null; } }

        public void Set(string input, string value)
        {
            if (input.EndsWith("$"))
                _module.SetStringInput(Signals[input.TrimEnd('$') + "__DOLLAR____AnalogSerialInput__"], value);
            else
                _module.SetDigitalInput(Signals[input + "__DigitalInput__"], ushort.Parse(value));
        }

        public void Press(string input)
        {
            Set(input, "1");
            Thread.Sleep(100);
            Set(input, "0");
        }

        public void WaitFor(string output, string value, int seconds = 40)
        {
            ModuleFixture.Until(() => this[output] == value, seconds, output + " = " + value);
        }
    }

    /// <summary>
    /// The processor folder, the licence service and box stand-ins, and three modules: "Living Room"
    /// (a wrong licence key), "BEDROOM" (an empty key, so the licence service) and "Kitchen" (not in
    /// the manifest).
    /// </summary>
    public sealed class ModuleFixture : IDisposable
    {
        public readonly AppleTvBox LivingRoomBox, BedroomBox;
        public readonly LicenceServer Licence;
        public readonly ModuleHost LivingRoom, Bedroom, Kitchen;
        public readonly ConcurrentQueue<string> Console = new ConcurrentQueue<string>();
        public readonly string LicenceFile;

        public ModuleFixture()
        {
            var data = Path.Combine(AppContext.BaseDirectory, "data");
            var root = Directory.CreateTempSubdirectory("processor").FullName;
            LicenceFile = Path.Combine(root, "user", "Zenvatix", "licence.json");
            Directory.CreateDirectory(Path.GetDirectoryName(LicenceFile));
            var manifest = JObject.Parse(File.ReadAllText(Path.Combine(data, "licence.json")));
            var bedroom = (JObject)manifest["devices"][0].DeepClone();
            bedroom["name"] = "Bedroom";
            bedroom["licenceKey"] = "---";
            ((JArray)manifest["devices"]).Add(bedroom);
            File.WriteAllText(LicenceFile, manifest.ToString());

            Environment.SetEnvironmentVariable("CRESTRON_ROOT", root);
            Environment.SetEnvironmentVariable("LICENCE_SERVICE_URL", "http://127.0.0.1:18443");
            System.Console.SetOut(new LineRecorder(System.Console.Out, Console));

            Licence = new LicenceServer(18443);
            Licence.Start();
            LivingRoomBox = new AppleTvBox("Living Room", Path.Combine(data, "box-key.json"), LicenceFile);
            BedroomBox = new AppleTvBox("Bedroom", Path.Combine(data, "box-key.json"), LicenceFile);
            LivingRoomBox.Start();
            BedroomBox.Start();

            LivingRoom = new ModuleHost("Living Room");
            Bedroom = new ModuleHost("BEDROOM");
            Kitchen = new ModuleHost("Kitchen");
            LivingRoom.WaitFor("APPLETVSESSIONACTIVE", "1");
            Bedroom.WaitFor("APPLETVSESSIONACTIVE", "1");
        }

        public static void Until(Func<bool> condition, int seconds, string what)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "Timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            LivingRoomBox.Dispose();
            BedroomBox.Dispose();
            Licence.Dispose();
        }

        sealed class LineRecorder : StringWriter
        {
            readonly TextWriter _inner;
            readonly ConcurrentQueue<string> _lines;

            public LineRecorder(TextWriter inner, ConcurrentQueue<string> lines) { _inner = inner; _lines = lines; }

            public override void WriteLine(string value)
            {
                _lines.Enqueue(value);
                _inner.WriteLine(value);
            }
        }
    }

    [CollectionDefinition("module")]
    public sealed class ModuleCollection : ICollectionFixture<ModuleFixture> { }
}
