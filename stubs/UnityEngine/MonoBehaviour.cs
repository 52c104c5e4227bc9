// Stand-in for the Unity engine's script life cycle: MonoBehaviour messages, coroutines, Invoke, and the frame loop the host ticks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool started;
        internal readonly List<Coroutine> routines = new List<Coroutine>();
        readonly List<(string method, float at, float repeat)> invokes = new List<(string, float, float)>();
        public bool useGUILayout { get; set; } = true;

        internal void Message(string name)
        {
            MethodInfo m = Engine.Find(GetType(), name);
            if (m == null) return;
            try
            {
                object result = m.Invoke(this, null);
                if (result is IEnumerator routine) StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal override void Awoken() { Message("Awake"); }
        internal override void Enabled()
        {
            base.Enabled();
            if (!Engine.behaviours.Contains(this)) Engine.behaviours.Add(this);
            Message("OnEnable");
        }
        internal override void Disabled()
        {
            base.Disabled();
            // Every disable drops the coroutines in this stub. In Unity, setting enabled to false
            // alone leaves them running; they stop when the GameObject is deactivated or the
            // script is destroyed.
            routines.Clear();
            Message("OnDisable");
        }
        internal override void Gone()
        {
            if (awoken) Message("OnDestroy");
            base.Gone();
            Engine.behaviours.Remove(this);
            routines.Clear();
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(routine, this);
            routines.Add(co);
            co.Step();
            return co;
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine((IEnumerator)Engine.Find(GetType(), methodName).Invoke(this, null));
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.done = true; routines.Remove(routine); } }
        public void StopCoroutine(IEnumerator routine) { foreach (var co in routines.Where(c => c.routine == routine).ToList()) StopCoroutine(co); }
        public void StopAllCoroutines() { foreach (var co in routines.ToList()) StopCoroutine(co); }

        public void Invoke(string methodName, float time) => invokes.Add((methodName, Time.time + time, -1f));
        public void InvokeRepeating(string methodName, float time, float repeatRate) => invokes.Add((methodName, Time.time + time, repeatRate));
        public void CancelInvoke() => invokes.Clear();
        public void CancelInvoke(string methodName) => invokes.RemoveAll(i => i.method == methodName);
        public bool IsInvoking(string methodName) => invokes.Any(i => i.method == methodName);
        public bool IsInvoking() => invokes.Count > 0;

        internal void RunInvokes()
        {
            // A method name that is not found is skipped without a message in this stub, whereas
            // Unity logs an error for it.
            for (int i = 0; i < invokes.Count; i++)
            {
                var call = invokes[i];
                if (call.at > Time.time) continue;
                if (call.repeat >= 0f) invokes[i] = (call.method, call.at + Math.Max(call.repeat, 0.0001f), call.repeat);
                else invokes.RemoveAt(i--);
                // A failing call is logged and the frame goes on, as with Update.
                try { Engine.Find(GetType(), call.method)?.Invoke(this, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                if (destroyed || !isActiveAndEnabled) return;
            }
        }

        public static void print(object message) => Debug.Log(message);
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float until;
        public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly IEnumerator routine;
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        float waitUntil = -1f;
        Coroutine waitFor;

        internal Coroutine(IEnumerator routine, MonoBehaviour owner)
        {
            this.routine = routine;
            this.owner = owner;
            stack.Push(routine);
        }

        // Runs the routine up to its next yield; what it yields decides when it goes on.
        internal void Step()
        {
            if (done) return;
            if (waitUntil >= 0f && Time.time < waitUntil) return;
            if (waitFor != null && !waitFor.done) return;
            waitUntil = -1f;
            waitFor = null;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(); return; }
                if (!more) { stack.Pop(); continue; }
                object current = top.Current;
                if (current is WaitForSeconds wait) { waitUntil = Time.time + wait.seconds; return; }
                if (current is Coroutine co) { waitFor = co; return; }
                if (current is IEnumerator nested) { stack.Push(nested); if (nested is CustomYieldInstruction) return; continue; }
                // A yield of null, WaitForEndOfFrame, WaitForFixedUpdate or any other object
                // resumes on the next Tick's coroutine pass here. Unity resumes WaitForEndOfFrame
                // after that frame renders and WaitForFixedUpdate after the next physics step.
                return;
            }
            Finish();
        }

        void Finish()
        {
            done = true;
            owner.routines.Remove(this);
        }
    }

    // What the host (the game's executable) does each frame: the stand-in's frame loop.
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<(Object obj, float at)> pendingDestroy = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return methods[(type, name)] = m;
        }

        // One frame: Start for new scripts, Update, coroutines, LateUpdate, then the destroys that are due.
        public static void Tick(float deltaTime = 0.02f)
        {
            Time.Advance(deltaTime);
            var now = behaviours.ToList();
            foreach (var b in now) if (Runs(b) && !b.started) { b.started = true; b.Message("Start"); }
            // FixedUpdate runs exactly once per Tick here, on the frame's own step. In Unity it
            // runs on a separate fixed timestep, zero or more times per frame.
            foreach (var b in now) if (Runs(b)) b.Message("FixedUpdate");
            foreach (var b in now) if (Runs(b)) b.Message("Update");
            foreach (var b in now) if (Runs(b)) b.RunInvokes();
            foreach (var b in now) if (Runs(b)) foreach (var co in b.routines.ToList()) co.Step();
            foreach (var b in now) if (Runs(b)) b.Message("LateUpdate");
            FlushDestroys();
            Input.EndFrame();
        }

        public static void Run(float seconds, float deltaTime = 0.02f)
        {
            for (float t = 0f; t < seconds; t += deltaTime) Tick(deltaTime);
        }

        static bool Runs(MonoBehaviour b) => !b.destroyed && b.live && b.isActiveAndEnabled;

        internal static void FlushDestroys()
        {
            var due = pendingDestroy.Where(p => p.at <= Time.time).ToList();
            pendingDestroy.RemoveAll(p => p.at <= Time.time);
            foreach (var (obj, _) in due) Object.DestroyImmediate(obj);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
    }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public DefaultExecutionOrder(int order) { } }

    // How Instantiate copies a component: engine state whole, script fields as the engine serializes them.
    internal static class Cloner
    {
        internal static object Fresh(Type type) => Activator.CreateInstance(type, true);

        internal static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (engine ? f.IsNotSerialized || f.IsInitOnly : !Serialized(f)) continue;
                    f.SetValue(to, Copy(f.GetValue(from), map, engine));
                }
            }
        }

        static bool Serialized(FieldInfo f)
        {
            if (f.IsNotSerialized || f.IsInitOnly || f.IsLiteral) return false;
            if (!f.IsPublic && !f.IsDefined(typeof(SerializeField))) return false;
            return SerializableType(f.FieldType);
        }

        static bool SerializableType(Type t)
        {
            if (t.IsArray) return SerializableType(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return SerializableType(t.GetGenericArguments()[0]);
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
                || (t.IsValueType && t.Assembly == typeof(Object).Assembly) || t.IsDefined(typeof(SerializableAttribute), false)
                || typeof(Events.UnityEventBase).IsAssignableFrom(t);
        }

        static object Copy(object value, Dictionary<object, object> map, bool engine)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out object mapped) ? mapped : o;
                case string _: return value;
                case Events.UnityEventBase e: return e.CloneSerialized();
                case Array a:
                    {
                        var copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                        for (int i = 0; i < a.Length; i++) copy.SetValue(Copy(a.GetValue(i), map, engine), i);
                        return copy;
                    }
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    {
                        var copy = (IList)Activator.CreateInstance(value.GetType());
                        foreach (object item in list) copy.Add(Copy(item, map, engine));
                        return copy;
                    }
            }
            Type type = value.GetType();
            if (type.IsValueType || engine || !type.IsDefined(typeof(SerializableAttribute), false)) return value;
            if (map.TryGetValue(value, out object done)) return done;
            object clone = Fresh(type);
            map[value] = clone;
            CopyFields(value, clone, map);
            return clone;
        }
    }
}
