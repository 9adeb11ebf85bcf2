// Stand-in for the Unity engine (not the engine itself): UnityEvents with runtime listeners and
// the persistent listeners that a scene wires in its inspector.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>A call wired in the scene: a public method of a target, with a fixed argument, with
    /// the event's own argument (dynamic), or with none.</summary>
    sealed class PersistentCall
    {
        internal Object target;
        internal string method;
        internal object argument;
        internal bool dynamic;
    }

    public abstract class UnityEventBase
    {
        List<PersistentCall> _persistent = new List<PersistentCall>();
        protected readonly List<Delegate> runtime = new List<Delegate>();

        /// <summary>A call with a fixed argument (or none, when argument is null).</summary>
        public void AddPersistentListener(Object target, string method, object argument = null) =>
            _persistent.Add(new PersistentCall { target = target, method = method, argument = argument });

        /// <summary>A call that receives the event's own argument.</summary>
        public void AddDynamicPersistentListener(Object target, string method) =>
            _persistent.Add(new PersistentCall { target = target, method = method, dynamic = true });

        public void RemoveAllListeners() => runtime.Clear();

        internal UnityEventBase CloneFor(Dictionary<Object, Object> map)
        {
            var copy = (UnityEventBase)Activator.CreateInstance(GetType());
            copy._persistent = _persistent.Select(p => new PersistentCall
            {
                target = Cloner.Remap(p.target, map),
                method = p.method,
                argument = p.argument,
                dynamic = p.dynamic,
            }).ToList();
            return copy;
        }

        protected void InvokeAll(object[] args)
        {
            foreach (var call in _persistent.ToList())
            {
                if (call.target == null) continue;
                var callArgs = call.dynamic ? args : call.argument == null ? Array.Empty<object>() : new[] { call.argument };
                // A wired method name that matches no public instance method with fitting
                // parameters throws MissingMethodException here when the event is invoked, unlike
                // Unity, which skips a persistent call whose method it cannot find and goes on
                // with the other listeners.
                var method = call.target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .FirstOrDefault(m => m.Name == call.method && Fits(m.GetParameters(), callArgs))
                    ?? throw new MissingMethodException(call.target.GetType().Name, call.method);
                try
                {
                    method.Invoke(call.target, callArgs);
                }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
            }
            foreach (var listener in runtime.ToList()) listener.DynamicInvoke(args);
        }

        static bool Fits(ParameterInfo[] parameters, object[] args) =>
            parameters.Length == args.Length && parameters.Zip(args, (p, a) => a == null || p.ParameterType.IsInstanceOfType(a)).All(x => x);
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => runtime.Add(call);
        public void RemoveListener(UnityAction call) => runtime.Remove(call);
        public void Invoke() => InvokeAll(Array.Empty<object>());
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => runtime.Add(call);
        public void RemoveListener(UnityAction<T0> call) => runtime.Remove(call);
        public void Invoke(T0 arg0) => InvokeAll(new object[] { arg0 });
    }
}
