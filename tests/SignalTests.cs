/*
 * Checks that Secret Service signals reach watchers with the right payloads. This covers created,
 * changed and deleted signals for collections and items, and PropertiesChanged for three
 * interfaces. Catch turns a watch handler into a task that completes with the first wanted value,
 * and Within bounds each wait. SendChanges lets a second connection emit a hand-built
 * PropertiesChanged, so the parsing of unlisted properties can be checked without the service.
 */
using System;
using System.Threading.Tasks;
using Tmds.DBus.Protocol;
using Tmds.DBus.SourceGenerator;
using Xunit;

namespace Security.Tests
{
    public class SignalTests
    {
        /// <summary>A handler that hands on the first value it is called with that is wanted, and the task that gives it.</summary>
        private static (Action<Exception?, T> handler, Task<T> value) Catch<T>(Func<T, bool> wanted)
        {
            // TrySetResult keeps only the first value, so later matching signals are dropped
            // without throwing. Errors passed to the handler never complete the task.
            var caught = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            return ((exception, value) =>
            {
                if (exception == null && wanted(value))
                {
                    caught.TrySetResult(value);
                }
            }, caught.Task);
        }

        private static (Action<Exception?, ObjectPath> handler, Task<string> path) Catch()
        {
            var (handler, path) = Catch<ObjectPath>(_ => true);
            // The ObjectPath task only ever completes with a result, so reading Result in the
            // continuation cannot block. The path becomes a string for comparison.
            return (handler, path.ContinueWith(p => p.Result.ToString()));
        }

        /// <summary>
        /// Ten seconds bound every wait, so a signal that never arrives ends the test with a
        /// TimeoutException.
        /// </summary>
        private static Task<T> Within<T>(Task<T> value) => value.WaitAsync(TimeSpan.FromSeconds(10));

        private static void AssertChanged<T>(PropertyChanges<T> changes, string name)
        {
            // A property named in the changed list must be reported as changed and not as
            // invalidated.
            Assert.Contains(name, changes.Changed);
            Assert.True(changes.HasChanged(name));
            Assert.False(changes.IsInvalidated(name));
        }

        [Fact]
        public async Task ServiceSignalsCarryTheCollection()
        {
            using var keyring = await Keyring.OpenAsync();
            var (createdHandler, created) = Catch();
            var (changedHandler, changed) = Catch();
            var (deletedHandler, deleted) = Catch();
            // All three watches are in place before the collection is created, so none of its
            // signals can be missed.
            using var watchCreated = await keyring.Service.WatchCollectionCreatedAsync(createdHandler);
            using var watchChanged = await keyring.Service.WatchCollectionChangedAsync(changedHandler);
            using var watchDeleted = await keyring.Service.WatchCollectionDeletedAsync(deletedHandler);

            var path = await keyring.CreateCollectionAsync("Signals");
            Assert.Equal(path.ToString(), await Within(created));
            await keyring.Collection(path).SetLabelPropertyAsync("Signals renamed");
            // Renaming the collection is what raises CollectionChanged here.
            Assert.Equal(path.ToString(), await Within(changed));
            await keyring.Collection(path).DeleteAsync();
            Assert.Equal(path.ToString(), await Within(deleted));
        }

        [Fact]
        public async Task CollectionSignalsCarryTheItem()
        {
            using var keyring = await Keyring.OpenAsync();
            var (createdHandler, created) = Catch();
            var (changedHandler, changed) = Catch();
            var (deletedHandler, deleted) = Catch();
            using var watchCreated = await keyring.Login.WatchItemCreatedAsync(createdHandler);
            using var watchChanged = await keyring.Login.WatchItemChangedAsync(changedHandler);
            using var watchDeleted = await keyring.Login.WatchItemDeletedAsync(deletedHandler);

            var path = await keyring.StoreAsync(Keyring.NewAttributes(), "signals", "secret");
            Assert.Equal(path.ToString(), await Within(created));
            await keyring.Item(path).SetLabelPropertyAsync("signals renamed");
            Assert.Equal(path.ToString(), await Within(changed));
            await keyring.Item(path).DeleteAsync();
            Assert.Equal(path.ToString(), await Within(deleted));
        }

        [Fact]
        public async Task PropertyChangesCarryTheNewValues()
        {
            using var keyring = await Keyring.OpenAsync();
            // The predicate waits for the Label value this test sets, because other property
            // changes on the login collection may be signalled first.
            var (collectionHandler, collectionChanges) = Catch<PropertyChanges<OrgFreedesktopSecretCollection.Properties>>(c => c.Properties.Label == "Login renamed");
            using var watchCollection = await keyring.Login.WatchPropertiesChangedAsync(collectionHandler);
            await keyring.Login.SetLabelPropertyAsync("Login renamed");
            AssertChanged(await Within(collectionChanges), "Label");

            var item = keyring.Item(await keyring.StoreAsync(Keyring.NewAttributes(), "before", "secret"));
            var (itemHandler, itemChanges) = Catch<PropertyChanges<OrgFreedesktopSecretItem.Properties>>(c => c.Properties.Label == "after");
            using var watchItem = await item.WatchPropertiesChangedAsync(itemHandler);
            await item.SetLabelPropertyAsync("after");
            AssertChanged(await Within(itemChanges), "Label");

            var path = await keyring.CreateCollectionAsync("Watched");
            // Waits for a non-empty Collections value that lacks the deleted path. A null
            // Collections makes the lifted comparison false, so changes without that property are
            // skipped.
            var (serviceHandler, serviceChanges) = Catch<PropertyChanges<OrgFreedesktopSecretService.Properties>>(c => c.Properties.Collections?.Length > 0 && Array.TrueForAll(c.Properties.Collections, p => p.ToString() != path.ToString()));
            using var watchService = await keyring.Service.WatchPropertiesChangedAsync(serviceHandler);
            await keyring.Collection(path).DeleteAsync();
            AssertChanged(await Within(serviceChanges), "Collections");
        }

        /// <summary>Sends a PropertiesChanged signal whose changed values hold a property the interface doesn't list before a known one.</summary>
        private static void SendChanges(Connection sender, string @interface, string name, DBusVariantItem value)
        {
            var writer = sender.GetMessageWriter();
            // A null destination broadcasts the signal. The body signature lists the interface
            // name, the changed values as a{sv}, then the invalidated names.
            writer.WriteSignalHeader(null, "/test", "org.freedesktop.DBus.Properties", "PropertiesChanged", "sa{sv}as");
            writer.WriteString(@interface);
            writer.WriteDictionary_aesv(new() { ["Type"] = new DBusVariantItem("s", "value"), [name] = value });
            writer.WriteArray(Array.Empty<string>());
            // The message is created before the writer is disposed. TrySendMessage returning false
            // fails the test instead of leaving the wait to time out.
            MessageBuffer message = writer.CreateMessage();
            writer.Dispose();
            Assert.True(sender.TrySendMessage(message));
        }

        [Fact]
        public async Task PropertyChangesReadPastUnlistedProperties()
        {
            using var keyring = await Keyring.OpenAsync();
            using var sender = new Connection(Address.Session!);
            await sender.ConnectAsync();

            // The proxy targets the sender connection's unique name and /test, so its watch
            // matches the signals SendChanges emits rather than any from the Secret Service.
            var collection = new OrgFreedesktopSecretCollection(keyring.Connection, sender.UniqueName!, "/test");
            // Any value is wanted because the only PropertiesChanged expected on this path is the
            // one sent just below.
            var (collectionHandler, collectionChanges) = Catch<PropertyChanges<OrgFreedesktopSecretCollection.Properties>>(_ => true);
            using var watchCollection = await collection.WatchPropertiesChangedAsync(collectionHandler);
            SendChanges(sender, "org.freedesktop.Secret.Collection", "Label", new DBusVariantItem("s", "sent"));
            Assert.Equal("sent", (await Within(collectionChanges)).Properties.Label);

            var service = new OrgFreedesktopSecretService(keyring.Connection, sender.UniqueName!, "/test");
            var (serviceHandler, serviceChanges) = Catch<PropertyChanges<OrgFreedesktopSecretService.Properties>>(_ => true);
            using var watchService = await service.WatchPropertiesChangedAsync(serviceHandler);
            // The Collections value is an "ao" variant holding only the login path, which the
            // parsed Properties should return as a single element.
            SendChanges(sender, "org.freedesktop.Secret.Service", "Collections", new DBusVariantItem("ao", new ObjectPath[] { Keyring.LoginPath }));
            Assert.Equal(Keyring.LoginPath, Assert.Single((await Within(serviceChanges)).Properties.Collections).ToString());
        }
    }
}
