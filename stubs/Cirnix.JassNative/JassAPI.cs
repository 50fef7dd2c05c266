// Stand-in for the game's script runtime: the value types a native takes and returns.
// Each holds one plain value and converts to and from it.
namespace Cirnix.JassNative.JassAPI
{
    public struct JassStringArg
    {
        private readonly string value;
        public JassStringArg(string value) { this.value = value; }
        public static implicit operator string(JassStringArg s) => s.value;
        public static implicit operator JassStringArg(string s) => new JassStringArg(s);
        public static bool operator ==(JassStringArg a, string b) => a.value == b;
        public static bool operator !=(JassStringArg a, string b) => a.value != b;
        public override string ToString() => value;
    }

    public struct JassStringRet
    {
        private readonly string value;
        public JassStringRet(string value) { this.value = value; }
        public static implicit operator string(JassStringRet s) => s.value;
        public static implicit operator JassStringRet(string s) => new JassStringRet(s);
        public override string ToString() => value;
    }

    public struct JassInteger
    {
        private readonly int value;
        public JassInteger(int value) { this.value = value; }
        public static implicit operator int(JassInteger i) => i.value;
        public static implicit operator JassInteger(int i) => new JassInteger(i);
        public override string ToString() => value.ToString();
    }

    public struct JassBoolean
    {
        private readonly bool value;
        public JassBoolean(bool value) { this.value = value; }
        public static implicit operator bool(JassBoolean b) => b.value;
        public static implicit operator JassBoolean(bool b) => new JassBoolean(b);
        public override string ToString() => value.ToString();
    }

    public struct JassRealArg
    {
        private readonly float value;
        public JassRealArg(float value) { this.value = value; }
        public static implicit operator float(JassRealArg r) => r.value;
        public static implicit operator JassRealArg(float r) => new JassRealArg(r);
        public override string ToString() => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public struct JassRealRet
    {
        private readonly float value;
        public JassRealRet(float value) { this.value = value; }
        public static implicit operator float(JassRealRet r) => r.value;
        public static implicit operator JassRealRet(float r) => new JassRealRet(r);
        public override string ToString() => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
