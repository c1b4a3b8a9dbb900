// Stand-in for Ravenfield's Ravenscript (Lua) host (Assembly-CSharp.dll): a real MoonSharp Script
// in the engine, and script behaviours whose source returns a table with Update, LateUpdate and
// FixedUpdate functions. Rigidbodies reach the Lua wrapped in a RigidbodyProxy, as in the game.
using System.Runtime.CompilerServices;
using MoonSharp.Interpreter;
using UnityEngine;

namespace Lua
{
    public class ScriptEngine
    {
        private Script script;

        public ScriptEngine()
        {
            UserData.RegisterType<Proxy.RigidbodyProxy>();
            script = new Script();
            script.Options.DebugPrint = s => System.Console.WriteLine(s);   // the game's console
        }

        // Runs a behaviour's source; its table gets the behaviour's targets as `self.targets`.
        public Table Start(ScriptedBehaviour sb)
        {
            Table self = script.DoString(sb.source.text).Table;
            Table targets = new Table(script);
            foreach (Rigidbody rb in sb.targets) targets.Append(UserData.Create(new Proxy.RigidbodyProxy(rb)));
            self["targets"] = targets;
            return self;
        }

        public void Call(Table self, string method)
        {
            DynValue f = self.Get(method);
            if (f.Type == DataType.Function) script.Call(f, self);
        }
    }

    public class RavenscriptManager : MonoBehaviour
    {
        public static RavenscriptManager instance;
        public static ScriptEngine engine;

        void Awake() { instance = this; engine = new ScriptEngine(); }
    }

    public class ScriptedBehaviour : MonoBehaviour
    {
        public string behaviour;
        public TextAsset source;
        public Rigidbody[] targets = new Rigidbody[0];
        private Table self;

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Awake() { if (source != null) self = RavenscriptManager.engine.Start(this); }
        void Update() { Call("Update"); }
        void LateUpdate() { Call("LateUpdate"); }
        void FixedUpdate() { Call("FixedUpdate"); }
        void Call(string method) { if (self != null) RavenscriptManager.engine.Call(self, method); }
    }
}

namespace Lua.Proxy
{
    public class RigidbodyProxy
    {
        public Rigidbody _value;
        public RigidbodyProxy(Rigidbody value) { _value = value; }
    }
}
