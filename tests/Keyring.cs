/*
 * Gives every test the same starting point: its own session-bus connection, a proxy to the Secret
 * Service object, and a plain session opened in OpenAsync. The remaining members build on those
 * three. Proxies share the connection, Secret and StoreAsync put values on the session, and
 * PromptAsync drives the prompts that CreateCollectionAsync and the unlock tests wait on.
 */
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
        /// <summary>
        /// Set only in OpenAsync after construction, because opening the session needs the Service
        /// proxy that the constructor creates.
        /// </summary>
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

        /// <summary>
        /// The struct is (session, parameters, value, content type). Parameters stay empty because
        /// the session is plain, and value holds the UTF-8 bytes of the text.
        /// </summary>
        public (ObjectPath, byte[], byte[], string) Secret(string value) => (Session, Array.Empty<byte>(), Encoding.UTF8.GetBytes(value), "text/plain");

        public async Task<ObjectPath> StoreAsync(Dictionary<string, string> attributes, string label, string value, bool replace = true)
        {
            var properties = new Dictionary<string, DBusVariantItem>
            {
                ["org.freedesktop.Secret.Item.Label"] = new DBusVariantItem("s", label),
                ["org.freedesktop.Secret.Item.Attributes"] = new DBusVariantItem("a{ss}", attributes),
            };
            var (item, prompt) = await Login.CreateItemAsync(properties, Secret(value), replace);
            // Storing into the login collection is expected to need no prompt, which "/" signals;
            // a real prompt path fails the calling test here.
            Xunit.Assert.Equal("/", prompt.ToString());
            return item;
        }

        /// <summary>
        /// Runs a prompt through Prompt and waits for its Completed signal; with-keyring.sh's
        /// answerer types the password into gcr-prompter.
        /// </summary>
        public async Task<(bool dismissed, DBusVariantItem result)> PromptAsync(ObjectPath path, bool dismiss = false)
        {
            var prompt = new OrgFreedesktopSecretPrompt(Connection, Destination, path);
            // Continuations run asynchronously, so the awaiting test does not resume inside the
            // signal handler's call.
            var completed = new TaskCompletionSource<(bool, DBusVariantItem)>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The Completed watch is in place before Prompt or Dismiss is called, so the signal
            // cannot arrive before anyone listens. Disposing the watch on return ends the
            // subscription.
            using var watch = await prompt.WatchCompletedAsync((exception, value) =>
            {
                // An error delivered to the handler is ignored, so in that case the wait below
                // ends with a TimeoutException after 60 seconds.
                if (exception == null)
                {
                    completed.TrySetResult(value);
                }
            });
            await (dismiss ? prompt.DismissAsync() : prompt.PromptAsync(""));
            return await completed.Task.WaitAsync(TimeSpan.FromSeconds(60));
        }

        /// <summary>Creates a collection through its prompt and returns its path.</summary>
        public async Task<ObjectPath> CreateCollectionAsync(string label)
        {
            var properties = new Dictionary<string, DBusVariantItem> { ["org.freedesktop.Secret.Collection.Label"] = new DBusVariantItem("s", label) };
            var (collection, prompt) = await Service.CreateCollectionAsync(properties, "");
            // The collection path is "/" when a prompt is needed, and the new collection's path
            // then comes only from the prompt's Completed result.
            Xunit.Assert.Equal("/", collection.ToString());
            var (dismissed, result) = await PromptAsync(prompt);
            Xunit.Assert.False(dismissed);
            // The result variant is expected to hold an "o" path; any other value type makes this
            // cast throw.
            return (ObjectPath)result.Value;
        }

        public void Dispose() => Connection.Dispose();
    }
}
