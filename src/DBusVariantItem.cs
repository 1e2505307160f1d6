namespace Tmds.DBus.SourceGenerator
{
    /// <summary>
    /// A variant as the Secret Service exchanges it: its D-Bus signature and the value it holds.
    /// "s" holds a string, "o" an ObjectPath, "ao" an ObjectPath[], "ay" a byte[] and "a{ss}" a
    /// Dictionary&lt;string, string&gt;.
    /// </summary>
    internal class DBusVariantItem
    {
        public DBusVariantItem(string signature, object value)
        {
            Signature = signature;
            Value = value;
        }

        public string Signature { get; }

        public object Value { get; }
    }
}
