/*
 * Proxy for one org.freedesktop.Secret.Prompt object: PromptAsync and DismissAsync send method
 * calls to it, and WatchCompletedAsync subscribes to its Completed signal. A Completed signal
 * emitted before the match is added is not delivered, so the watch has to be in place before
 * PromptAsync is called to be sure of seeing the outcome.
 */
using System;
using System.Threading.Tasks;
using Tmds.DBus.Protocol;

namespace Tmds.DBus.SourceGenerator
{
    internal class OrgFreedesktopSecretPrompt
    {
        private const string Interface = "org.freedesktop.Secret.Prompt";
        private readonly Connection _connection;
        private readonly string _destination;
        private readonly string _path;

        public OrgFreedesktopSecretPrompt(Connection connection, string destination, string path)
        {
            _connection = connection;
            _destination = destination;
            _path = path;
        }

        public Task PromptAsync(string window_id)
        {
            return _connection.CallMethodAsync(CreatePromptMessage());

            Tmds.DBus.Protocol.MessageBuffer CreatePromptMessage()
            {
                using var writer = _connection.GetMessageWriter();
                writer.WriteMethodCallHeader(
                    destination: _destination,
                    path: _path,
                    @interface: Interface,
                    member: "Prompt",
                    signature: "s");
                // window_id is sent as the one string argument declared by signature "s".
                writer.WriteString(window_id);
                return writer.CreateMessage();
            }
        }

        public Task DismissAsync()
        {
            return _connection.CallMethodAsync(CreateDismissMessage());
        }

        /// <summary>
        /// The rule matches only Completed signals from the stored bus name and path on this
        /// interface; the body is decoded as a bool and a variant into the tuple passed to handler.
        /// </summary>
        public ValueTask<IDisposable> WatchCompletedAsync(Action<Exception, (bool dismissed, DBusVariantItem result)> handler, bool emitOnCapturedContext = true)
        {
            var rule = new MatchRule
            {
                Type = MessageType.Signal,
                Sender = _destination,
                Path = _path,
                Member = "Completed",
                Interface = Interface
            };
            return SignalHelper.WatchSignalAsync(_connection, rule, static (Message m, object? s) => ReaderExtensions.ReadMessage_bv(m, s), handler, emitOnCapturedContext);
        }

        private MessageBuffer CreateDismissMessage()
        {
            using var writer = _connection.GetMessageWriter();
            // Dismiss carries no arguments, so the header has no signature and the message no
            // body.
            writer.WriteMethodCallHeader(
                destination: _destination,
                path: _path,
                @interface: Interface,
                member: "Dismiss");
            return writer.CreateMessage();
        }
    }
}
