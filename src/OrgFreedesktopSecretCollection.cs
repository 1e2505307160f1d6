/*
 * Wraps one D-Bus object implementing org.freedesktop.Secret.Collection as typed async calls over
 * a Tmds.DBus Connection. Every request follows the same path: a private Create*Message helper
 * writes a method-call header and body into a MessageBuffer, and the public method passes it to
 * the connection with a reader that decodes the reply body. Property access goes through the
 * standard org.freedesktop.DBus.Properties interface, with this collection's interface name as the
 * first argument. Signals come through SignalHelper watches, and GetAll and PropertiesChanged both
 * decode through ReadProperties. The instance holds only the connection, destination and path,
 * which every call and match rule reuses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Tmds.DBus.Protocol;
namespace Tmds.DBus.SourceGenerator
{
    /// <summary>
    /// Holds no per-call state, so its methods can be called in any order and concurrently as far
    /// as the connection allows.
    /// </summary>
    internal class OrgFreedesktopSecretCollection
    {
        /// <summary>
        /// Used both as the header interface for direct calls and as the string argument that
        /// selects this interface in Properties Get, Set and GetAll.
        /// </summary>
        private const string Interface = "org.freedesktop.Secret.Collection";
        private readonly Connection _connection;
        /// <summary>
        /// Passed unchanged as the message destination and as the match-rule sender, so it can be
        /// null here too.
        /// </summary>
        private readonly string? _destination;
        private readonly string _path;
        
        /// <summary>
        /// Only stores its arguments; no message is sent until a method is called.
        /// </summary>
        public OrgFreedesktopSecretCollection(Connection connection, string? destination, string path)
        {
            _connection = connection;
            _destination = destination;
            _path = path;
        }

        /// <summary>
        /// The call carries no arguments (default signature), and the reply body is read as a
        /// single object path.
        /// </summary>
        public Task<ObjectPath> DeleteAsync()
        {
            MessageBuffer msg = CreateDeleteMessage();
            return _connection.CallMethodAsync(msg, ReaderExtensions.ReadMessage_o);
        }

        /// <summary>
        /// The attribute dictionary is sent as a{ss}; the reply is an array of object paths, empty
        /// if the service returns none.
        /// </summary>
        public Task<ObjectPath[]> SearchItemsAsync(Dictionary<string, string> attributes)
        {
            MessageBuffer msg = CreateSearchItemsMessage(attributes);
            return _connection.CallMethodAsync(msg, ReaderExtensions.ReadMessage_ao);
        }

        /// <summary>
        /// The secret tuple is written in order as (o ay ay s), so its two byte arrays and string
        /// must follow that layout; the reply is decoded as two object paths.
        /// </summary>
        public Task<(ObjectPath, ObjectPath)> CreateItemAsync(Dictionary<string, DBusVariantItem> properties, (ObjectPath, byte[], byte[], string) secret, bool replace)
        {
            MessageBuffer msg = CreateCreateItemMessage(properties, secret, replace);
            return _connection.CallMethodAsync(msg, ReaderExtensions.ReadMessage_oo);
        }

        /// <summary>
        /// The rule matches only ItemCreated signals from this path and interface; the handler gets
        /// either the decoded object path or an exception, and the returned IDisposable is the
        /// handle for the watch.
        /// </summary>
        public ValueTask<IDisposable> WatchItemCreatedAsync(Action<Exception?, ObjectPath> handler, bool emitOnCapturedContext = true)
        {
            var rule = new MatchRule
            {
                Type = MessageType.Signal,
                Sender = _destination,
                Path = _path,
                Member = "ItemCreated",
                Interface = Interface
            };
            return SignalHelper.WatchSignalAsync(_connection, rule, ReaderExtensions.ReadMessage_o, handler, emitOnCapturedContext);
        }

        public ValueTask<IDisposable> WatchItemDeletedAsync(Action<Exception?, ObjectPath> handler, bool emitOnCapturedContext = true)
        {
            var rule = new MatchRule
            {
                Type = MessageType.Signal,
                Sender = _destination,
                Path = _path,
                Member = "ItemDeleted",
                Interface = Interface
            };
            return SignalHelper.WatchSignalAsync(_connection, rule, ReaderExtensions.ReadMessage_o, handler, emitOnCapturedContext);
        }

        public ValueTask<IDisposable> WatchItemChangedAsync(Action<Exception?, ObjectPath> handler, bool emitOnCapturedContext = true)
        {
            var rule = new MatchRule
            {
                Type = MessageType.Signal,
                Sender = _destination,
                Path = _path,
                Member = "ItemChanged",
                Interface = Interface
            };
            return SignalHelper.WatchSignalAsync(_connection, rule, ReaderExtensions.ReadMessage_o, handler, emitOnCapturedContext);
        }

        /// <summary>
        /// Sends Properties.Get for "Items"; the reader unwraps the returned variant as an array of
        /// object paths.
        /// </summary>
        public Task<ObjectPath[]> GetItemsPropertyAsync()
        {
            var msg = CreateGetItemsMessage();
            return _connection.CallMethodAsync(msg, ReaderExtensions.ReadMessage_v_ao);
        }

        public Task<string> GetLabelPropertyAsync()
        {
            var msg = CreateGetLabelMessage();
            return _connection.CallMethodAsync(msg, ReaderExtensions.ReadMessage_v_s);
        }

        /// <summary>
        /// Awaits only completion; no reply value is decoded.
        /// </summary>
        public Task SetLabelPropertyAsync(string value)
        {
            var msg = CreateSetLabelMessage(value);
            return _connection.CallMethodAsync(msg);
        }

        public Task<bool> GetLockedPropertyAsync()
        {
            var msg = CreateGetLockedMessage();
            return _connection.CallMethodAsync(msg, ReaderExtensions.ReadMessage_v_b);
        }

        public Task<ulong> GetCreatedPropertyAsync()
        {
            var msg = CreateGetCreatedMessage();
            return _connection.CallMethodAsync(msg, ReaderExtensions.ReadMessage_v_t);
        }

        public Task<ulong> GetModifiedPropertyAsync()
        {
            var msg = CreateGetModifiedMessage();
            return _connection.CallMethodAsync(msg, ReaderExtensions.ReadMessage_v_t);
        }

        /// <summary>
        /// Fetches every property in one round trip and fills a Properties object, leaving any
        /// property the reply omits at its default.
        /// </summary>
        public Task<Properties> GetAllPropertiesAsync()
        {
            var msg = CreateGetAllMessage();
            // The state argument is unused; ReadProperties is called without a changed list, so
            // nothing records which keys were present.
            return _connection.CallMethodAsync(msg, (Message m, object? _) =>
            {
                var reader = m.GetBodyReader();
                return ReadProperties(ref reader);
            });

            // A local function, since only GetAll needs it; it sends the single string argument
            // naming this collection's interface.
            MessageBuffer CreateGetAllMessage()
            {
                var writer = _connection.GetMessageWriter();
                writer.WriteMethodCallHeader(
                    destination: _destination,
                    path: _path,
                    @interface: "org.freedesktop.DBus.Properties",
                    member: "GetAll",
                    signature: "s",
                    flags: default);
                writer.WriteString(Interface);
                MessageBuffer message = writer.CreateMessage();
                writer.Dispose();
                return message;
            }
        }

        /// <summary>
        /// Decodes an a{sv} dictionary into Properties: for each entry it reads the key, checks the
        /// variant's signature against the expected type, then reads the value. When a list is
        /// given, each recognised key that appears is added to it, so a dictionary holding only
        /// Label and Locked yields ["Label", "Locked"].
        /// </summary>
        private static Properties ReadProperties(ref Reader reader, List<string>? changed = null)
        {
            var props = new Properties();
            // Dictionary entries share struct alignment on the wire, which is why the array is
            // opened with DBusType.Struct.
            var propertiesEnd = reader.ReadArrayStart(DBusType.Struct);
            while (reader.HasNext(propertiesEnd))
            {
                var key = reader.ReadString();
                // A key that appears twice overwrites the earlier value and is added to the
                // changed list twice.
                switch (key)
                {
                    case "Items":
                        // The variant's signature is read before its value; the same pattern holds
                        // for each case below.
                        reader.ReadSignature("ao");
                        props.Items = reader.ReadArray_ao();
                        changed?.Add("Items");
                        break;
                    case "Label":
                        reader.ReadSignature("s");
                        props.Label = reader.ReadString();
                        changed?.Add("Label");
                        break;
                    case "Locked":
                        reader.ReadSignature("b");
                        props.Locked = reader.ReadBool();
                        changed?.Add("Locked");
                        break;
                    case "Created":
                        reader.ReadSignature("t");
                        props.Created = reader.ReadUInt64();
                        changed?.Add("Created");
                        break;
                    case "Modified":
                        reader.ReadSignature("t");
                        props.Modified = reader.ReadUInt64();
                        changed?.Add("Modified");
                        break;
                    // Any property name not listed above has its variant read past, so a service
                    // that exposes an extra property on this interface is still read.
                    default:
                        reader.ReadVariantValue();
                        break;
                }
            }
            return props;
        }

        /// <summary>
        /// The delegate is static and is passed to SignalHelper, which uses it to decode each
        /// PropertiesChanged signal for this path and interface.
        /// </summary>
        public ValueTask<IDisposable> WatchPropertiesChangedAsync(Action<Exception?, PropertyChanges<Properties>> handler, bool emitOnCapturedContext = true)
        {
            return SignalHelper.WatchPropertiesChangedAsync(_connection, _destination, _path, Interface, _WatchPropertiesChangedAsync_MessageValueReader, handler, emitOnCapturedContext);
        }

        /// <summary>
        /// The signal body is (s a{sv} as): interface name, changed values, invalidated names, and
        /// it must be read in that order.
        /// </summary>
        internal static PropertyChanges<Properties> _WatchPropertiesChangedAsync_MessageValueReader(Message message, object? state)
        {
            var reader = message.GetBodyReader();
            // The interface name is read only to advance the reader; its value is not checked.
            reader.ReadString(); // interface-name
            var changed = new List<string>();
            // C# evaluates the arguments left to right, so ReadProperties consumes the dictionary
            // and fills the changed list before ReadArray_as reads the invalidated names and
            // before changed.ToArray runs.
            return new PropertyChanges<Properties>(ReadProperties(ref reader, changed), reader.ReadArray_as(), changed.ToArray());
        }

        /// <summary>
        /// Every Create*Message helper follows this shape: get a writer from the connection, write
        /// the header with a signature matching the body, write the body, create the buffer, then
        /// dispose the writer.
        /// </summary>
        private MessageBuffer CreateDeleteMessage()
        {
            var writer = _connection.GetMessageWriter();
            writer.WriteMethodCallHeader(
                destination: _destination,
                path: _path,
                @interface: Interface,
                member: "Delete",
                signature: default,
                flags: default);
            // The buffer is created before the writer is disposed so the finished message outlives
            // the writer.
            MessageBuffer message = writer.CreateMessage();
            writer.Dispose();
            return message;
        }

        private MessageBuffer CreateSearchItemsMessage(Dictionary<string, string> attributes)
        {
            var writer = _connection.GetMessageWriter();
            writer.WriteMethodCallHeader(
                destination: _destination,
                path: _path,
                @interface: Interface,
                member: "SearchItems",
                signature: "a{ss}",
                flags: default);
            // The dictionary is written as a{ss}, matching the signature declared in the header.
            writer.WriteDictionary_aess(attributes);
            MessageBuffer message = writer.CreateMessage();
            writer.Dispose();
            return message;
        }

        /// <summary>
        /// The header signature a{sv}(oayays)b must match the three writes below in number and
        /// order, or the body will not match what the service expects.
        /// </summary>
        private MessageBuffer CreateCreateItemMessage(Dictionary<string, DBusVariantItem> properties, (ObjectPath, byte[], byte[], string) secret, bool replace)
        {
            var writer = _connection.GetMessageWriter();
            writer.WriteMethodCallHeader(
                destination: _destination,
                path: _path,
                @interface: Interface,
                member: "CreateItem",
                signature: "a{sv}(oayays)b",
                flags: default);
            writer.WriteDictionary_aesv(properties);
            // Writes the four tuple fields as one struct: object path, two byte arrays, then
            // string.
            writer.WriteStruct_roayaysz(secret);
            writer.WriteBool(replace);
            MessageBuffer message = writer.CreateMessage();
            writer.Dispose();
            return message;
        }

        /// <summary>
        /// This helper and the other Get helpers differ only in the property name written second.
        /// </summary>
        private MessageBuffer CreateGetItemsMessage()
        {
            var writer = _connection.GetMessageWriter();
            writer.WriteMethodCallHeader(
                destination: _destination,
                path: _path,
                @interface: "org.freedesktop.DBus.Properties",
                member: "Get",
                signature: "ss",
                flags: default);
            writer.WriteString(Interface);
            writer.WriteString("Items");
            MessageBuffer message = writer.CreateMessage();
            writer.Dispose();
            return message;
        }

        private MessageBuffer CreateGetLabelMessage()
        {
            var writer = _connection.GetMessageWriter();
            writer.WriteMethodCallHeader(
                destination: _destination,
                path: _path,
                @interface: "org.freedesktop.DBus.Properties",
                member: "Get",
                signature: "ss",
                flags: default);
            writer.WriteString(Interface);
            writer.WriteString("Label");
            MessageBuffer message = writer.CreateMessage();
            writer.Dispose();
            return message;
        }

        /// <summary>
        /// Properties.Set takes interface, property name and a variant value, hence the ssv
        /// signature.
        /// </summary>
        private MessageBuffer CreateSetLabelMessage(string value)
        {
            var writer = _connection.GetMessageWriter();
            writer.WriteMethodCallHeader(
                destination: _destination,
                path: _path,
                @interface: "org.freedesktop.DBus.Properties",
                member: "Set",
                signature: "ssv",
                flags: default);
            writer.WriteString(Interface);
            writer.WriteString("Label");
            // The label is wrapped as a variant of type string, as the v in the signature
            // requires.
            writer.WriteVariantString(value);
            MessageBuffer message = writer.CreateMessage();
            writer.Dispose();
            return message;
        }

        private MessageBuffer CreateGetLockedMessage()
        {
            var writer = _connection.GetMessageWriter();
            writer.WriteMethodCallHeader(
                destination: _destination,
                path: _path,
                @interface: "org.freedesktop.DBus.Properties",
                member: "Get",
                signature: "ss",
                flags: default);
            writer.WriteString(Interface);
            writer.WriteString("Locked");
            MessageBuffer message = writer.CreateMessage();
            writer.Dispose();
            return message;
        }

        private MessageBuffer CreateGetCreatedMessage()
        {
            var writer = _connection.GetMessageWriter();
            writer.WriteMethodCallHeader(
                destination: _destination,
                path: _path,
                @interface: "org.freedesktop.DBus.Properties",
                member: "Get",
                signature: "ss",
                flags: default);
            writer.WriteString(Interface);
            writer.WriteString("Created");
            MessageBuffer message = writer.CreateMessage();
            writer.Dispose();
            return message;
        }

        private MessageBuffer CreateGetModifiedMessage()
        {
            var writer = _connection.GetMessageWriter();
            writer.WriteMethodCallHeader(
                destination: _destination,
                path: _path,
                @interface: "org.freedesktop.DBus.Properties",
                member: "Get",
                signature: "ss",
                flags: default);
            writer.WriteString(Interface);
            writer.WriteString("Modified");
            MessageBuffer message = writer.CreateMessage();
            writer.Dispose();
            return message;
        }

        /// <summary>
        /// Filled by ReadProperties; when a message omits a property, Items and Label stay null,
        /// Locked stays false, and Created and Modified stay 0.
        /// </summary>
        public class Properties
        {
            /// <summary>
            /// default! only silences nullable warnings; the value is still null until a reply sets
            /// it.
            /// </summary>
            public ObjectPath[] Items { get; set; } = default!;

            public string Label { get; set; } = default!;

            public bool Locked { get; set; } = default!;

            public ulong Created { get; set; } = default!;

            public ulong Modified { get; set; } = default!;
        }
    }
}
