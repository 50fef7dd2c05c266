// Stand-in for the game's script runtime: the table of natives a map script can call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Cirnix.JassNative.JassAPI
{
    public static class Natives
    {
        private static readonly Dictionary<string, Delegate> natives = new Dictionary<string, Delegate>();

        /// <summary>Keeps the delegate under its method's name, the name a script calls.</summary>
        public static void Add(Delegate native)
        {
            natives[native.Method.Name] = native;
        }

        /// <summary>What the game does when a script calls a native: text arguments in, a plain value out.</summary>
        public static object Call(string name, params string[] args)
        {
            if (!natives.TryGetValue(name, out var native))
                throw new MissingMethodException("no native " + name);
            ParameterInfo[] parameters = native.Method.GetParameters();
            if (parameters.Length != args.Length)
                throw new ArgumentException($"{name} takes {parameters.Length} arguments");
            object[] values = parameters.Select((p, i) => Convert(p.ParameterType, args[i])).ToArray();
            object result = native.DynamicInvoke(values);
            switch (result)
            {
                case JassStringRet s: return (string)s;
                case JassInteger i: return (int)i;
                case JassBoolean b: return (bool)b;
                case JassRealRet r: return (float)r;
                default: return result;
            }
        }

        private static object Convert(Type type, string text)
        {
            if (type == typeof(JassInteger)) return new JassInteger(int.Parse(text, CultureInfo.InvariantCulture));
            if (type == typeof(JassBoolean)) return new JassBoolean(bool.Parse(text));
            if (type == typeof(JassRealArg)) return new JassRealArg(float.Parse(text, CultureInfo.InvariantCulture));
            return new JassStringArg(text);
        }
    }
}
