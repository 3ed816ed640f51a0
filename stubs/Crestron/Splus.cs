// Stand-in for the Crestron processor's SIMPL+ runtime (Crestron.Logos.SplusObjects / SplusLibrary): signals,
// parameters, strings and the module base class, with a small host interface (Set... and OutputChanged)
// through which a host program plays the SIMPL program's part. Input handlers run on their own threads.
using System;
using System.Collections.Generic;
using Crestron.SimplSharp;

namespace Crestron.Logos.SplusLibrary
{
    public static class Functions
    {
        public static bool TestForTrue(int value) { return value != 0; }
        public static int BoolToInt(bool value) { return value ? 1 : 0; }
        public static int Min(int a, int b) { return Math.Min(a, b); }
        // Hundredths of a second.
        public static void Delay(int hundredths) { System.Threading.Thread.Sleep(hundredths * 10); }
    }
}

namespace Crestron.Logos.SplusObjects
{
    public enum CrestronStringEncoding { eEncodingASCII, eEncodingUTF16 }

    public class SplusExecutionContext
    {
        public int SourceCodeLine;
    }

    public class SignalEventArgs : EventArgs { }

    [AttributeUsage(AttributeTargets.Class)]
    public class SplusStructAttribute : Attribute
    {
        public SplusStructAttribute(int index, bool isNvram, bool isArray) { }
    }

    public class SplusStructureBase
    {
        public SplusStructureBase(SplusObject caller) { }
        public void PopulateCustomAttributeList(bool isNvram) { }
    }

    public class InputChangeHandlerWrapper
    {
        internal readonly Func<object, object> Handler;
        public InputChangeHandlerWrapper(Func<object, object> handler, bool holdsThread) { Handler = handler; }

        internal void Start(string signal)
        {
            Processor.StartThread(() => Handler(new SignalEventArgs()), signal);
        }
    }

    public class SocketInfo
    {
        public SocketInfo(int count, SplusObject owner) { }
        public string ResolveHostName(string hostName) { return System.Net.Dns.GetHostAddresses(hostName)[0].ToString(); }
    }

    public static class InitialParametersClass
    {
        public static Func<string, string> ResolveHostName;
    }

    public class CrestronString
    {
        readonly int _maxLength;
        string _value = string.Empty;

        public CrestronString(CrestronStringEncoding encoding, int maxLength, SplusObject owner) { _maxLength = maxLength; }

        public virtual void UpdateValue(string value)
        {
            value = value ?? string.Empty;
            _value = value.Length > _maxLength ? value.Substring(0, _maxLength) : value;
        }

        public void UpdateValue(CrestronString value) { UpdateValue(value.ToString()); }
        public SimplSharpString ToSimplSharpString() { return new SimplSharpString(_value); }
        public override string ToString() { return _value; }

        public static explicit operator CrestronString(string value)
        {
            var text = new CrestronString(CrestronStringEncoding.eEncodingASCII, int.MaxValue, null);
            text.UpdateValue(value);
            return text;
        }
    }

    public class DigitalInput
    {
        public DigitalInput(uint index, SplusObject owner) { OnDigitalPush = new List<InputChangeHandlerWrapper>(); OnDigitalRelease = new List<InputChangeHandlerWrapper>(); }
        public ushort Value { get; private set; }
        public List<InputChangeHandlerWrapper> OnDigitalPush { get; private set; }
        public List<InputChangeHandlerWrapper> OnDigitalRelease { get; private set; }

        internal void Set(ushort value, string name)
        {
            if ((value != 0) == (Value != 0)) return;
            Value = value;
            foreach (var handler in value != 0 ? OnDigitalPush : OnDigitalRelease) handler.Start(name);
        }
    }

    public class DigitalOutput
    {
        readonly uint _index;
        readonly SplusObject _owner;
        ushort _value;

        public DigitalOutput(uint index, SplusObject owner) { _index = index; _owner = owner; }

        public ushort Value
        {
            get { return _value; }
            set
            {
                if (value == _value) return;
                _value = value;
                _owner.RaiseOutputChanged("DigitalOutput", _index, value.ToString());
            }
        }
    }

    public class StringInput : CrestronString
    {
        public StringInput(uint index, int maxLength, SplusObject owner) : base(CrestronStringEncoding.eEncodingASCII, maxLength, owner) { OnSerialChange = new List<InputChangeHandlerWrapper>(); }
        public List<InputChangeHandlerWrapper> OnSerialChange { get; private set; }

        internal void Set(string value, string name)
        {
            UpdateValue(value);
            foreach (var handler in OnSerialChange) handler.Start(name);
        }
    }

    public class StringOutput : CrestronString
    {
        readonly uint _index;
        readonly SplusObject _owner;

        public StringOutput(uint index, SplusObject owner) : base(CrestronStringEncoding.eEncodingASCII, 65535, owner) { _index = index; _owner = owner; }

        public override void UpdateValue(string value)
        {
            base.UpdateValue(value);
            _owner.RaiseOutputChanged("AnalogSerialOutput", _index, ToString());
        }
    }

    public class StringParameter : CrestronString
    {
        public StringParameter(uint index, SplusObject owner) : base(CrestronStringEncoding.eEncodingASCII, 255, owner) { }
    }

    public class UShortParameter
    {
        public UShortParameter(uint index, SplusObject owner) { }
        public ushort Value { get; set; }
    }

    public class InOutArray<T>
    {
        readonly T[] _items;
        public InOutArray(int count, SplusObject owner) { _items = new T[count + 1]; }
        public T this[uint index] { get { return _items[index]; } set { _items[index] = value; } }
    }

    public abstract class SplusObject
    {
        protected Dictionary<uint, DigitalInput> m_DigitalInputList = new Dictionary<uint, DigitalInput>();
        protected Dictionary<uint, DigitalOutput> m_DigitalOutputList = new Dictionary<uint, DigitalOutput>();
        protected Dictionary<uint, StringInput> m_StringInputList = new Dictionary<uint, StringInput>();
        protected Dictionary<uint, StringOutput> m_StringOutputList = new Dictionary<uint, StringOutput>();
        protected Dictionary<uint, object> m_ParameterList = new Dictionary<uint, object>();
        protected SplusStructureBase NVRAM;

        protected SplusObject(string instanceName, string referenceId, CrestronStringEncoding encoding) { }

        public abstract void LogosSplusInitialize();
        public abstract void LogosSimplSharpInitialize();
        public abstract object FunctionMain(object obj);

        protected SplusExecutionContext SplusThreadStartCode(SignalEventArgs args) { return new SplusExecutionContext(); }
        protected SplusExecutionContext SplusSimplSharpDelegateThreadStartCode() { return new SplusExecutionContext(); }
        protected SplusExecutionContext SplusFunctionMainStartCode() { return new SplusExecutionContext(); }
        protected void ObjectCatchHandler(Exception e) { ErrorLog.Error("SIMPL+ module exception: {0}", e); }
        protected void ObjectFinallyHandler() { }
        protected void ObjectFinallyHandler(SignalEventArgs args) { }

        // Host interface: the host sets inputs and parameters by index and is told of each output change
        // (kind "DigitalOutput" or "AnalogSerialOutput", index, value).
        public event Action<string, uint, string> OutputChanged;

        internal void RaiseOutputChanged(string kind, uint index, string value)
        {
            var handler = OutputChanged;
            if (handler != null) handler(kind, index, value);
        }

        public void SetDigitalInput(uint index, ushort value) { m_DigitalInputList[index].Set(value, "DigitalInput " + index); }
        public void SetStringInput(uint index, string value) { m_StringInputList[index].Set(value, "StringInput " + index); }

        public void SetParameter(uint index, string value)
        {
            var parameter = m_ParameterList[index];
            if (parameter is UShortParameter) ((UShortParameter)parameter).Value = ushort.Parse(value);
            else ((StringParameter)parameter).UpdateValue(value);
        }
    }
}
