/*
 * Wraps the org.freedesktop.Secret.Service D-Bus interface of one remote object as typed async
 * calls, signal subscriptions and property reads over a shared Connection. Each method call builds
 * its request in a local function: it takes a writer from the connection, writes a header whose
 * signature names the argument types, writes the arguments in that order, then turns the writer
 * into a MessageBuffer and disposes it. CallMethodAsync sends that buffer and decodes the reply
 * with a delegate that turns the body into the method's result type. Signals are watched through
 * match rules, and properties are read through the standard org.freedesktop.DBus.Properties
 * interface with one shared parser.
 */
namespace Tmds.DBus.SourceGenerator
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading.Tasks;
    using Tmds.DBus.Protocol;
    using Tmds.DBus;

    /// <summary>
    /// Holds no per-call state, so one instance can serve concurrent calls; every message it builds
    /// targets the same destination and object path.
    /// </summary>
    internal class OrgFreedesktopSecretService
    {
        /// <summary>
        /// Used as the header interface for the service's own methods and signals, and passed as
        /// the interface-name argument to the Properties Get and GetAll calls and the
        /// PropertiesChanged watch.
        /// </summary>
        private const string Interface = "org.freedesktop.Secret.Service";
        private readonly Connection _connection;
        private readonly string _destination;
        private readonly string _path;

        public OrgFreedesktopSecretService(Connection connection, string destination, string path)
        {
            _connection = connection;
            _destination = destination;
            _path = path;
        }

        /// <summary>
        /// Sends the algorithm name and the input variant. The reply is decoded into the output
        /// variant and the object path of the new session. That path is what GetSecretsAsync
        /// expects as its session argument.
        /// </summary>
        public Task<(DBusVariantItem, ObjectPath)> OpenSessionAsync(string algorithm, DBusVariantItem input)
        {
            // CreateOpenSessionMessage runs before CallMethodAsync is entered, so the request is
            // fully built before it is sent. The null is the state object handed to the reader
            // delegate as s.
            return _connection.CallMethodAsync(CreateOpenSessionMessage(), (Message m, object? s) => m.ReadMessage_vo(s), null);

            MessageBuffer CreateOpenSessionMessage()
            {
                var writer = _connection.GetMessageWriter();
                writer.WriteMethodCallHeader(
                    destination: _destination,
                    path: _path,
                    @interface: Interface,
                    signature: "sv",
                    member: "OpenSession");
                // The arguments must be written in the same order and types as the "sv" signature
                // above; a mismatch would give a body the service cannot parse.
                writer.WriteString(algorithm);
                writer.WriteDBusVariant(input);
                // The message is taken from the writer before Dispose, because the writer is not
                // used after it is disposed.
                var message = writer.CreateMessage();
                writer.Dispose();
                return message;
            }
        }

        /// <summary>
        /// Sends a property dictionary and an alias, writing them as "a{sv}s", and returns two
        /// object paths decoded from the reply.
        /// </summary>
        public Task<(ObjectPath, ObjectPath)> CreateCollectionAsync(Dictionary<string, DBusVariantItem> properties, string alias)
        {
            return _connection.CallMethodAsync(CreateCreateCollectionMessage(), (Message m, object? s) => m.ReadMessage_oo(s), null);

            MessageBuffer CreateCreateCollectionMessage()
            {
                var writer = _connection.GetMessageWriter();
                writer.WriteMethodCallHeader(
                    destination: _destination,
                    path: _path,
                    @interface: Interface,
                    signature: "a{sv}s",
                    member: "CreateCollection");
                writer.WriteDictionary_aesv(properties);
                writer.WriteString(alias);
                var message = writer.CreateMessage();
                writer.Dispose();
                return message;
            }
        }

        /// <summary>
        /// Sends the attributes as a string-to-string dictionary, "a{ss}". The reply is decoded
        /// into two separate object-path arrays.
        /// </summary>
        public Task<(ObjectPath[], ObjectPath[])> SearchItemsAsync(Dictionary<string, string> attributes)
        {
            return _connection.CallMethodAsync(CreateSearchItemsMessage(), (Message m, object? s) => m.ReadMessage_aoao(s), null);

            MessageBuffer CreateSearchItemsMessage()
            {
                var writer = _connection.GetMessageWriter();
                writer.WriteMethodCallHeader(
                    destination: _destination,
                    path: _path,
                    @interface: Interface,
                    signature: "a{ss}",
                    member: "SearchItems");
                writer.WriteDictionary_aess(attributes);
                var message = writer.CreateMessage();
                writer.Dispose();
                return message;
            }
        }

        /// <summary>
        /// Unlock and Lock build the same "ao" body and decode the same reply shape (an object-path
        /// array and one object path); only the member name differs.
        /// </summary>
        public Task<(ObjectPath[], ObjectPath)> UnlockAsync(ObjectPath[] objects)
        {
            return _connection.CallMethodAsync(CreateUnlockMessage(), (Message m, object? s) => m.ReadMessage_aoo(s), null);

            MessageBuffer CreateUnlockMessage()
            {
                var writer = _connection.GetMessageWriter();
                writer.WriteMethodCallHeader(
                    destination: _destination,
                    path: _path,
                    @interface: Interface,
                    signature: "ao",
                    member: "Unlock");
                writer.WriteArray_ao(objects);
                var message = writer.CreateMessage();
                writer.Dispose();
                return message;
            }
        }

        public Task<(ObjectPath[], ObjectPath)> LockAsync(ObjectPath[] objects)
        {
            return _connection.CallMethodAsync(CreateLockMessage(), (Message m, object? s) => m.ReadMessage_aoo(s), null);

            MessageBuffer CreateLockMessage()
            {
                var writer = _connection.GetMessageWriter();
                writer.WriteMethodCallHeader(
                    destination: _destination,
                    path: _path,
                    @interface: Interface,
                    signature: "ao",
                    member: "Lock");
                writer.WriteArray_ao(objects);
                var message = writer.CreateMessage();
                writer.Dispose();
                return message;
            }
        }

        /// <summary>
        /// The reply is a dictionary keyed by item path. Each value is a tuple of a session path,
        /// two byte arrays and a string, matching the Secret struct of the Secret Service
        /// specification. The session argument is a path such as the one OpenSessionAsync returns.
        /// </summary>
        public Task<Dictionary<ObjectPath, (ObjectPath, byte[], byte[], string)>> GetSecretsAsync(ObjectPath[] items, ObjectPath session)
        {
            return _connection.CallMethodAsync(CreateGetSecretsMessage(), (Message m, object? s) => m.ReadMessage_aeoroayaysz(s), null);

            MessageBuffer CreateGetSecretsMessage()
            {
                var writer = _connection.GetMessageWriter();
                writer.WriteMethodCallHeader(
                    destination: _destination,
                    path: _path,
                    @interface: Interface,
                    signature: "aoo",
                    member: "GetSecrets");
                writer.WriteArray_ao(items);
                writer.WriteObjectPath(session);
                var message = writer.CreateMessage();
                writer.Dispose();
                return message;
            }
        }

        /// <summary>
        /// Sends the alias name as one string and decodes a single object path from the reply.
        /// </summary>
        public Task<ObjectPath> ReadAliasAsync(string name)
        {
            return _connection.CallMethodAsync(CreateReadAliasMessage(), (Message m, object? s) => m.ReadMessage_o(s), null);

            MessageBuffer CreateReadAliasMessage()
            {
                var writer = _connection.GetMessageWriter();
                writer.WriteMethodCallHeader(
                    destination: _destination,
                    path: _path,
                    @interface: Interface,
                    signature: "s",
                    member: "ReadAlias");
                writer.WriteString(name);
                var message = writer.CreateMessage();
                writer.Dispose();
                return message;
            }
        }

        /// <summary>
        /// Uses the overload without a reply reader, so the returned Task carries no value and only
        /// reports completion or failure.
        /// </summary>
        public Task SetAliasAsync(string name, ObjectPath collection)
        {
            return _connection.CallMethodAsync(CreateSetAliasMessage());

            MessageBuffer CreateSetAliasMessage()
            {
                var writer = _connection.GetMessageWriter();
                writer.WriteMethodCallHeader(
                    destination: _destination,
                    path: _path,
                    @interface: Interface,
                    signature: "so",
                    member: "SetAlias");
                writer.WriteString(name);
                writer.WriteObjectPath(collection);
                var message = writer.CreateMessage();
                writer.Dispose();
                return message;
            }
        }

        /// <summary>
        /// The match rule narrows delivery to CollectionCreated signals from this destination, path
        /// and interface. Each signal body is decoded as one object path, and the handler gets an
        /// exception or that path. emitOnCapturedContext is passed straight through to
        /// SignalHelper.
        /// </summary>
        public ValueTask<IDisposable> WatchCollectionCreatedAsync(Action<Exception?, ObjectPath> handler, bool emitOnCapturedContext = true)
        {
                var rule = new MatchRule
                {
                    Type = MessageType.Signal,
                    Sender = _destination,
                    Path = _path,
                    Member = "CollectionCreated",
                    Interface = Interface
                };
                return SignalHelper.WatchSignalAsync(_connection, rule, (Message m, object? s) => m.ReadMessage_o(s), handler, emitOnCapturedContext);
        }

        /// <summary>
        /// Same rule and decoding as WatchCollectionCreatedAsync, but for the CollectionDeleted
        /// member.
        /// </summary>
        public ValueTask<IDisposable> WatchCollectionDeletedAsync(Action<Exception?, ObjectPath> handler, bool emitOnCapturedContext = true)
        {
                var rule = new MatchRule
                {
                    Type = MessageType.Signal,
                    Sender = _destination,
                    Path = _path,
                    Member = "CollectionDeleted",
                    Interface = Interface
                };
                return SignalHelper.WatchSignalAsync(_connection, rule, (Message m, object? s) => m.ReadMessage_o(s), handler, emitOnCapturedContext);
        }

        /// <summary>
        /// Same rule and decoding as the other watchers, but for the CollectionChanged member.
        /// </summary>
        public ValueTask<IDisposable> WatchCollectionChangedAsync(Action<Exception?, ObjectPath> handler, bool emitOnCapturedContext = true)
        {
                var rule = new MatchRule
                {
                    Type = MessageType.Signal,
                    Sender = _destination,
                    Path = _path,
                    Member = "CollectionChanged",
                    Interface = Interface
                };
                return SignalHelper.WatchSignalAsync(_connection, rule, (Message m, object? s) => m.ReadMessage_o(s), handler, emitOnCapturedContext);
        }

        /// <summary>
        /// Goes through Properties.Get rather than GetAll. The reply body is one variant, which the
        /// reader expects to hold an "ao" value.
        /// </summary>
        public Task<ObjectPath[]> GetCollectionsPropertyAsync()
        {
            return _connection.CallMethodAsync(CreateGetMessage("Collections"), (Message m, object? s) => m.ReadMessage_v_ao(s), null);
        }

        public Task<Properties> GetAllPropertiesAsync()
        {
            // GetAll replies with an "a{sv}" dictionary, so the body reader is passed straight to
            // ReadProperties, with no changed list.
            return _connection.CallMethodAsync(CreateGetAllMessage(), (Message m, object? s) => { var reader = m.GetBodyReader(); return ReadProperties(ref reader); }, null);

            MessageBuffer CreateGetAllMessage()
            {
                var writer = _connection.GetMessageWriter();
                writer.WriteMethodCallHeader(
                    destination: _destination,
                    path: _path,
                    @interface: "org.freedesktop.DBus.Properties",
                    signature: "s",
                    member: "GetAll");
                writer.WriteString(Interface);
                var message = writer.CreateMessage();
                writer.Dispose();
                return message;
            }
        }

        /// <summary>
        /// Collections stays null when a reply or signal does not contain that key, because
        /// ReadProperties only sets it on a match.
        /// </summary>
        public class Properties
        {
            public ObjectPath[] Collections { get; set; }
        }

        /// <summary>
        /// Parses an "a{sv}" property dictionary. Each entry is a name followed by a variant, so
        /// every iteration must consume exactly one variant to stay aligned for the next entry.
        /// When changed is given, each recognised name that was read is appended to it.
        /// </summary>
        private static Properties ReadProperties(ref Reader reader, List<string>? changed = null)
        {
            var props = new Properties();
            // Dictionary entries are aligned like structs, which is why the array is opened with
            // DBusType.Struct. propertiesEnd marks where the array stops, and HasNext uses it to
            // end the loop.
            var propertiesEnd = reader.ReadArrayStart(DBusType.Struct);
            while (reader.HasNext(propertiesEnd))
            {
                var name = reader.ReadString();
                // Property names other than Collections are not handled; an unknown key's
                // variant is read past.
                switch (name)
                {
                    case "Collections":
                        {
                            // Consumes the variant's signature, which must be "ao", before the
                            // array value itself is read.
                            reader.ReadSignature("ao");
                            props.Collections = reader.ReadArray_ao();
                            changed?.Add("Collections");
                            break;
                        }
                    default:
                        // Skips the value of an unrecognised property so the reader lands on the
                        // next entry; without this the following name would be read from the
                        // middle of a value.
                        reader.ReadVariantValue();
                        break;
                }
            }
            return props;
        }

        public ValueTask<IDisposable> WatchPropertiesChangedAsync(Action<Exception?, PropertyChanges<Properties>> handler, bool emitOnCapturedContext = true)
        {
            return SignalHelper.WatchPropertiesChangedAsync(_connection, _destination, _path, Interface, s_readProperties, handler, emitOnCapturedContext);
        }

        /// <summary>
        /// The delegate is created once and stored in a static field, so each
        /// WatchPropertiesChangedAsync call reuses the same instance.
        /// </summary>
        static readonly MessageValueReader<PropertyChanges<OrgFreedesktopSecretService.Properties>> s_readProperties = ReadPropertiesChanges;

        /// <summary>
        /// A PropertiesChanged body is an interface name, a changed-properties dictionary and an
        /// invalidated-names array, read in that order. Here the name is read past, the dictionary
        /// is parsed with a changed list, and the results are wrapped in a PropertyChanges. For
        /// example, a signal carrying Collections and invalidating nothing yields changed =
        /// ["Collections"] and an empty invalidated array.
        /// </summary>
        static PropertyChanges<OrgFreedesktopSecretService.Properties> ReadPropertiesChanges(Message message, object? _)
        {
            var reader = message.GetBodyReader();
            reader.ReadString(); // interface name
            var changed = new List<string>();
            var props = ReadProperties(ref reader, changed);
            var invalidated = reader.ReadArray_as();
            return new PropertyChanges<OrgFreedesktopSecretService.Properties>(props, invalidated, changed.ToArray());
        }

        /// <summary>
        /// Builds a Properties.Get request with "ss": this interface's name, then the property
        /// name. The reply carries one variant, so callers must pass a reader that unwraps it, as
        /// GetCollectionsPropertyAsync does.
        /// </summary>
        private MessageBuffer CreateGetMessage(string property)
        {
            var writer = _connection.GetMessageWriter();
            writer.WriteMethodCallHeader(
                destination: _destination,
                path: _path,
                @interface: "org.freedesktop.DBus.Properties",
                signature: "ss",
                member: "Get");
            writer.WriteString(Interface);
            writer.WriteString(property);
            var message = writer.CreateMessage();
            writer.Dispose();
            return message;
        }
    }
}
