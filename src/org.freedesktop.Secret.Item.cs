/*
 * Client proxy for one org.freedesktop.Secret.Item object, addressed by bus name and object path,
 * that turns each call into a D-Bus method call message and decodes the reply. Method calls go to
 * the item interface itself, while property reads and writes go through
 * org.freedesktop.DBus.Properties Get, Set and GetAll with the item interface name as first
 * argument. ReadProperties is shared by GetAllPropertiesAsync and the PropertiesChanged watcher,
 * so both decode an a{sv} dictionary the same way. Each message is built by its own helper from a
 * writer taken from the connection, which is disposed once the buffer has been created.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Tmds.DBus.Protocol;

namespace Tmds.DBus.SourceGenerator
{
    internal class OrgFreedesktopSecretItem
    {
        private const string Interface = "org.freedesktop.Secret.Item";
        private readonly Connection _connection;
        private readonly string _destination;
        private readonly string _path;

        /// <summary>
        /// Stores the connection, bus name and object path without checks; every message this
        /// instance builds reuses these three values.
        /// </summary>
        public OrgFreedesktopSecretItem(Connection connection, string destination, string path)
        {
            _connection = connection;
            _destination = destination;
            _path = path;
        }

        public Task<ObjectPath> DeleteAsync()
        {
            return _connection.CallMethodAsync(CreateDeleteMessage(), static (Message m, object? s) => ReaderExtensions.ReadMessage_o(m, s));
        }

        public Task<(ObjectPath session, byte[] parameters, byte[] value, string content_type)> GetSecretAsync(ObjectPath session)
        {
            // The local function captures session; the reply is decoded as one struct of object
            // path, two byte arrays and a string into the named tuple.
            return _connection.CallMethodAsync(CreateGetSecretMessage(), static (Message m, object? s) => ReaderExtensions.ReadMessage_roayaysz(m, s));

            Tmds.DBus.Protocol.MessageBuffer CreateGetSecretMessage()
            {
                // The using declaration disposes the writer at the end of the local function,
                // after CreateMessage has produced the buffer that is returned.
                using var writer = _connection.GetMessageWriter();
                writer.WriteMethodCallHeader(
                    destination: _destination,
                    path: _path,
                    @interface: Interface,
                    member: "GetSecret",
                    signature: "o");
                // Signature "o" declares exactly one object-path argument, so the body holds only
                // session.
                writer.WriteObjectPath(session);
                return writer.CreateMessage();
            }
        }

        public Task SetSecretAsync((ObjectPath session, byte[] parameters, byte[] value, string content_type) secret)
        {
            return _connection.CallMethodAsync(CreateSetSecretMessage());

            Tmds.DBus.Protocol.MessageBuffer CreateSetSecretMessage()
            {
                // Not a using declaration: a using variable is read-only in C# and cannot be
                // passed by ref to WriteStruct_roayaysz, so the writer is disposed explicitly
                // after the message is created.
                var writer = _connection.GetMessageWriter();
                writer.WriteMethodCallHeader(
                    destination: _destination,
                    path: _path,
                    @interface: Interface,
                    member: "SetSecret",
                    signature: "(oayays)");
                // The whole tuple is written as one struct, matching the single-struct signature
                // "(oayays)" declared in the header.
                WriterExtensions.WriteStruct_roayaysz(ref writer, secret);
                var message = writer.CreateMessage();
                writer.Dispose();
                return message;
            }
        }

        public Task<bool> GetLockedPropertyAsync()
        {
            // Reads Locked through Properties.Get; the reply carries the value inside a variant,
            // which the reader unwraps into a bool.
            return _connection.CallMethodAsync(CreateGetLockedPropertyReadMessage(), static (Message m, object? s) => ReaderExtensions.ReadMessage_v_b(m, s));
        }

        public Task<Dictionary<string, string>> GetAttributesPropertyAsync()
        {
            return _connection.CallMethodAsync(CreateGetAttributesPropertyReadMessage(), static (Message m, object? s) => ReaderExtensions.ReadMessage_v_aess(m, s));
        }

        public Task SetAttributesPropertyAsync(Dictionary<string, string> value)
        {
            // Sends the whole dictionary as the Attributes value through Properties.Set; the task
            // completes with no result once the reply arrives.
            return _connection.CallMethodAsync(CreateSetAttributesPropertyWriteMessage(value));
        }

        public Task<string> GetLabelPropertyAsync()
        {
            return _connection.CallMethodAsync(CreateGetLabelPropertyReadMessage(), static (Message m, object? s) => ReaderExtensions.ReadMessage_v_s(m, s));
        }

        public Task SetLabelPropertyAsync(string value)
        {
            return _connection.CallMethodAsync(CreateSetLabelPropertyWriteMessage(value));
        }

        public Task<ulong> GetCreatedPropertyAsync()
        {
            // Created and Modified are both unsigned 64-bit values, read with the same reply
            // reader.
            return _connection.CallMethodAsync(CreateGetCreatedPropertyReadMessage(), static (Message m, object? s) => ReaderExtensions.ReadMessage_v_t(m, s));
        }

        public Task<ulong> GetModifiedPropertyAsync()
        {
            return _connection.CallMethodAsync(CreateGetModifiedPropertyReadMessage(), static (Message m, object? s) => ReaderExtensions.ReadMessage_v_t(m, s));
        }

        public Task<Properties> GetAllPropertiesAsync()
        {
            // GetAll replies with one a{sv} dictionary; ReadProperties is called without a changed
            // list because nothing is being tracked here.
            return _connection.CallMethodAsync(CreateGetAllMessage(), static (Message m, object? _) =>
            {
                var reader = m.GetBodyReader();
                return ReadProperties(ref reader);
            });

            MessageBuffer CreateGetAllMessage()
            {
                using var writer = _connection.GetMessageWriter();
                writer.WriteMethodCallHeader(
                    destination: _destination,
                    path: _path,
                    @interface: "org.freedesktop.DBus.Properties",
                    member: "GetAll",
                    signature: "s");
                // The interface name selects which interface's properties GetAll returns, so only
                // this item interface's values come back.
                writer.WriteString(Interface);
                return writer.CreateMessage();
            }
        }

        /// <summary>
        /// Fills a new Properties from an a{sv} array at the reader's position. Properties missing
        /// from the array keep their defaults (false, null or 0). When changed is not null, each
        /// recognised name is appended in the order read, so {"Label": &lt;"x"&gt;} yields Label
        /// "x", Locked false and changed ["Label"].
        /// </summary>
        private static Properties ReadProperties(ref Reader reader, List<string>? changed = null)
        {
            var props = new Properties();
            // Dictionary entries share struct alignment on the wire, so the array start is read as
            // an array of structs; the returned end offset bounds the loop.
            var propertiesEnd = reader.ReadArrayStart(DBusType.Struct);
            while (reader.HasNext(propertiesEnd))
            {
                var member = reader.ReadString();
                // Names not listed here have their variant read past; the switch only handles the
                // five names this interface defines.
                switch (member)
                {
                    case "Locked":
                        // Each value is a variant, so its signature is read before the value
                        // itself.
                        reader.ReadSignature("b");
                        props.Locked = reader.ReadBool();
                        changed?.Add("Locked");
                        break;
                    case "Attributes":
                        reader.ReadSignature("a{ss}");
                        props.Attributes = ReaderExtensions.ReadDictionary_aess(ref reader);
                        changed?.Add("Attributes");
                        break;
                    case "Label":
                        reader.ReadSignature("s");
                        props.Label = reader.ReadString();
                        changed?.Add("Label");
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
                    default:
                        reader.ReadVariantValue();
                        break;
                }
            }
            return props;
        }

        /// <summary>
        /// Snapshot of the item's properties; Attributes and Label stay null and the others zero or
        /// false when a reply omits them.
        /// </summary>
        public class Properties
        {
            public bool Locked { get; set; }
            public Dictionary<string, string> Attributes { get; set; }
            public string Label { get; set; }
            public ulong Created { get; set; }
            public ulong Modified { get; set; }
        }

        /// <summary>
        /// Subscribes to PropertiesChanged for this item interface; the body s, a{sv}, as is read
        /// in that order. Disposing the returned object ends the subscription.
        /// </summary>
        public ValueTask<IDisposable> WatchPropertiesChangedAsync(Action<Exception, PropertyChanges<Properties>> handler, bool emitOnCapturedContext = true)
        {
            return SignalHelper.WatchPropertiesChangedAsync(_connection, _destination, _path, Interface,
                static (Message message, object? _) =>
                {
                    var reader = message.GetBodyReader();
                    // Skips the interface name; the match rule's Arg0 already restricts it to this
                    // item interface.
                    reader.ReadString();
                    var changed = new List<string>();
                    // Only properties present in the changed dictionary are set in props, so a
                    // consumer checks HasChanged before relying on a value; the rest keep
                    // defaults.
                    var props = ReadProperties(ref reader, changed);
                    // Invalidated names come after the dictionary and carry no values; their
                    // entries in props keep default values.
                    var invalidated = ReaderExtensions.ReadArray_as(ref reader);
                    return new PropertyChanges<Properties>(props, invalidated, changed.ToArray());
                },
                handler,
                emitOnCapturedContext);
        }

        private MessageBuffer CreateDeleteMessage()
        {
            using var writer = _connection.GetMessageWriter();
            // Delete takes no arguments, so no signature is given and the body stays empty.
            writer.WriteMethodCallHeader(
                destination: _destination,
                path: _path,
                @interface: Interface,
                member: "Delete");
            return writer.CreateMessage();
        }

        private MessageBuffer CreateGetLockedPropertyReadMessage()
        {
            using var writer = _connection.GetMessageWriter();
            // Properties.Get with signature "ss": interface name then property name, written in
            // that order to match the signature.
            writer.WriteMethodCallHeader(
                destination: _destination,
                path: _path,
                @interface: "org.freedesktop.DBus.Properties",
                member: "Get",
                signature: "ss");
            writer.WriteString(Interface);
            writer.WriteString("Locked");
            return writer.CreateMessage();
        }

        private MessageBuffer CreateGetAttributesPropertyReadMessage()
        {
            using var writer = _connection.GetMessageWriter();
            writer.WriteMethodCallHeader(
                destination: _destination,
                path: _path,
                @interface: "org.freedesktop.DBus.Properties",
                member: "Get",
                signature: "ss");
            writer.WriteString(Interface);
            writer.WriteString("Attributes");
            return writer.CreateMessage();
        }

        private MessageBuffer CreateSetAttributesPropertyWriteMessage(Dictionary<string, string> value)
        {
            using var writer = _connection.GetMessageWriter();
            writer.WriteMethodCallHeader(
                destination: _destination,
                path: _path,
                @interface: "org.freedesktop.DBus.Properties",
                member: "Set",
                signature: "ssv");
            writer.WriteString(Interface);
            writer.WriteString("Attributes");
            // The dictionary is wrapped as Dict and written as a variant, since Set's third
            // argument has signature v.
            writer.WriteVariant(new Dict<string, string>(value).AsVariant());
            return writer.CreateMessage();
        }

        private MessageBuffer CreateGetLabelPropertyReadMessage()
        {
            using var writer = _connection.GetMessageWriter();
            writer.WriteMethodCallHeader(
                destination: _destination,
                path: _path,
                @interface: "org.freedesktop.DBus.Properties",
                member: "Get",
                signature: "ss");
            writer.WriteString(Interface);
            writer.WriteString("Label");
            return writer.CreateMessage();
        }

        private MessageBuffer CreateSetLabelPropertyWriteMessage(string value)
        {
            using var writer = _connection.GetMessageWriter();
            writer.WriteMethodCallHeader(
                destination: _destination,
                path: _path,
                @interface: "org.freedesktop.DBus.Properties",
                member: "Set",
                signature: "ssv");
            writer.WriteString(Interface);
            writer.WriteString("Label");
            // The label goes in as a string variant to fill the v argument of Set.
            writer.WriteVariantString(value);
            return writer.CreateMessage();
        }

        private MessageBuffer CreateGetCreatedPropertyReadMessage()
        {
            using var writer = _connection.GetMessageWriter();
            writer.WriteMethodCallHeader(
                destination: _destination,
                path: _path,
                @interface: "org.freedesktop.DBus.Properties",
                member: "Get",
                signature: "ss");
            writer.WriteString(Interface);
            writer.WriteString("Created");
            return writer.CreateMessage();
        }

        private MessageBuffer CreateGetModifiedPropertyReadMessage()
        {
            using var writer = _connection.GetMessageWriter();
            writer.WriteMethodCallHeader(
                destination: _destination,
                path: _path,
                @interface: "org.freedesktop.DBus.Properties",
                member: "Get",
                signature: "ss");
            writer.WriteString(Interface);
            writer.WriteString("Modified");
            return writer.CreateMessage();
        }

        private static class MessageValueReaderCache
        {
            public static MessageValueReader<ObjectPath>? ReadMessage_o;
            public static MessageValueReader<(ObjectPath session, byte[] parameters, byte[] value, string content_type)>? ReadMessage_roayaysz;
            public static MessageValueReader<bool>? ReadMessage_v_b;
            public static MessageValueReader<Dictionary<string, string>>? ReadMessage_v_aess;
            public static MessageValueReader<string>? ReadMessage_v_s;
            public static MessageValueReader<ulong>? ReadMessage_v_t;
            public static MessageValueReader<PropertyChanges<Properties>>? OrgFreedesktopSecretItem_PropertiesChangedReader;
        }
    }
}
