using System.Collections.Generic;

namespace telbetia
{
    /// <summary>
    /// Keyed archives of the text input protocol: the "_tiStart" reply gives the session UUID
    /// (sessionUUID) and the current text (documentState, docSt, contextBeforeInput); a change is
    /// an RTITextOperations archive for that session with keyboard output and the text to assert.
    /// </summary>
    internal static class TextInputCodec
    {
        static PlistNode Resolve(PlistDocument document, PlistNode value)
        {
            var uid = value as UidValue;
            var objects = document["$objects"] as PlistArray;
            return uid == null || objects == null || uid.GetValue() >= objects.Count() ? value : objects[uid.GetValue()];
        }

        static PlistNode Top(PlistDocument document, string key)
        {
            var top = document["$top"] as PlistDictionary;
            return top == null ? null : Resolve(document, top[key]);
        }

        public static byte[] GetSessionData(PlistDocument document)
        {
            var uuid = Top(document, "sessionUUID") as PlistDictionary;
            var bytes = uuid == null ? null : uuid["NS.uuidbytes"] as ByteBuffer;
            return bytes == null ? null : bytes.GetData();
        }

        public static string GetText(PlistDocument document)
        {
            var state = Top(document, "documentState") as PlistDictionary;
            var docSt = state == null ? null : Resolve(document, state["docSt"]) as PlistDictionary;
            var text = docSt == null ? null : Resolve(document, docSt["contextBeforeInput"]) as ValueNode<string>;
            return text == null || text.GetValue() == "$null" ? string.Empty : text.GetValue();
        }

        public static PlistDocument CreateTextChange(byte[] session, string text)
        {
            var operations = new PlistDictionary();
            operations["$class"] = new UidValue(5);
            operations["targetSessionUUID"] = new UidValue(2);
            operations["keyboardOutput"] = new UidValue(3);
            operations["textToAssert"] = new UidValue(4);

            var uuid = new PlistDictionary();
            uuid["$class"] = new UidValue(6);
            uuid["NS.uuidbytes"] = new ByteBuffer(session);

            var output = new PlistDictionary();
            output["$class"] = new UidValue(7);
            output["insertionText"] = new UidValue(4);

            var objects = new PlistArray();
            objects.Add(new ValueNode<string>("$null"));
            objects.Add(operations);
            objects.Add(uuid);
            objects.Add(output);
            objects.Add(new ValueNode<string>(text));
            objects.Add(ClassOf("RTITextOperations"));
            objects.Add(ClassOf("NSUUID"));
            objects.Add(ClassOf("TIKeyboardOutput"));

            var top = new PlistDictionary();
            top["textOperations"] = new UidValue(1);

            var document = new PlistDocument();
            document["$version"] = new ValueNode<int>(100000);
            document["$archiver"] = new ValueNode<string>("RTIKeyedArchiver");
            document["$top"] = top;
            document["$objects"] = objects;
            return document;
        }

        static PlistDictionary ClassOf(string name)
        {
            var classes = new PlistArray();
            classes.Add(new ValueNode<string>(name));
            classes.Add(new ValueNode<string>("NSObject"));
            var map = new PlistDictionary();
            map["$classname"] = new ValueNode<string>(name);
            map["$classes"] = classes;
            return map;
        }
    }
}
