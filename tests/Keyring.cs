using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Tmds.DBus.Protocol;
using Tmds.DBus.SourceGenerator;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// One test's connection to the Secret Service on the session bus (run under with-keyring.sh),
    /// with a plain session opened on it and the collection behind the alias "default".
    /// </summary>
    internal sealed class Keyring : IDisposable
    {
        public const string Destination = "org.freedesktop.secrets";
        public const string LoginPath = "/org/freedesktop/secrets/collection/login";

        private Keyring(Connection connection)
        {
            Connection = connection;
            Service = new OrgFreedesktopSecretService(connection, Destination, "/org/freedesktop/secrets");
        }

        public Connection Connection { get; }
        public OrgFreedesktopSecretService Service { get; }
        public ObjectPath Session { get; private set; }
        public OrgFreedesktopSecretCollection Login => Collection(LoginPath);

        public static async Task<Keyring> OpenAsync()
        {
            var connection = new Connection(Address.Session!);
            await connection.ConnectAsync();
            var keyring = new Keyring(connection);
            (_, keyring.Session) = await keyring.Service.OpenSessionAsync("plain", new DBusVariantItem("s", ""));
            return keyring;
        }

        public OrgFreedesktopSecretCollection Collection(string path) => new(Connection, Destination, path);

        public OrgFreedesktopSecretItem Item(string path) => new(Connection, Destination, path);

        /// <summary>Attributes that no other test uses.</summary>
        public static Dictionary<string, string> NewAttributes() => new() { ["security-test"] = Guid.NewGuid().ToString() };

        public (ObjectPath, byte[], byte[], string) Secret(string value) => (Session, Array.Empty<byte>(), Encoding.UTF8.GetBytes(value), "text/plain");

        public async Task<ObjectPath> StoreAsync(Dictionary<string, string> attributes, string label, string value, bool replace = true, string collection = LoginPath)
        {
            var properties = new Dictionary<string, DBusVariantItem>
            {
                ["org.freedesktop.Secret.Item.Label"] = new DBusVariantItem("s", label),
                ["org.freedesktop.Secret.Item.Attributes"] = new DBusVariantItem("a{ss}", attributes),
            };
            var (item, prompt) = await Collection(collection).CreateItemAsync(properties, Secret(value), replace);
            Xunit.Assert.Equal("/", prompt.ToString());
            return item;
        }

        public void Dispose() => Connection.Dispose();
    }
}
