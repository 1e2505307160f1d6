/*
 * Proxy for one org.freedesktop.Secret.Session object that exposes only its Close method, sent as
 * an argument-free method call to the stored bus name and path.
 */
using System.Threading.Tasks;
using Tmds.DBus.Protocol;

namespace Tmds.DBus.SourceGenerator
{
    internal class OrgFreedesktopSecretSession
    {
        private const string Interface = "org.freedesktop.Secret.Session";
        private readonly Connection _connection;
        private readonly string _destination;
        private readonly string _path;

        public OrgFreedesktopSecretSession(Connection connection, string destination, string path)
        {
            _connection = connection;
            _destination = destination;
            _path = path;
        }

        public Task CloseAsync()
        {
            // The task completes with no result once the reply arrives; an error reply faults it.
            return _connection.CallMethodAsync(CreateCloseMessage());
        }

        private MessageBuffer CreateCloseMessage()
        {
            using var writer = _connection.GetMessageWriter();
            // No signature and no body, since Close takes no arguments.
            writer.WriteMethodCallHeader(
                destination: _destination,
                path: _path,
                @interface: Interface,
                member: "Close");
            return writer.CreateMessage();
        }
    }
}
