/*
 * Subscribes handlers to D-Bus signals through Connection.AddMatchAsync, either ignoring the
 * signal body or decoding it with a caller-supplied reader. It also builds the match rule for
 * PropertiesChanged scoped to one interface, whose decoded body PropertyChanges carries.
 */
using System;
using System.Threading.Tasks;
using Tmds.DBus.Protocol;

namespace Tmds.DBus.SourceGenerator
{
    // Represents changes to an object's properties
    public record PropertyChanges<TProperties>(TProperties Properties, string[] Invalidated, string[] Changed)
    {
        /// <summary>
        /// Linear search of Changed; a name absent from the array gives -1, so false.
        /// </summary>
        public bool HasChanged(string property)
        {
            return Array.IndexOf(Changed, property) != -1;
        }

        public bool IsInvalidated(string property)
        {
            return Array.IndexOf(Invalidated, property) != -1;
        }
    }

    internal static class SignalHelper
    {
        public static ValueTask<IDisposable> WatchSignalAsync(Connection connection, MatchRule rule, Action<Exception> handler, bool emitOnCapturedContext = true)
        {
            // The reader returns null without reading the body, so only the exception reaches the
            // handler. The handler travels as handler state and is cast back inside a static
            // lambda, which cannot capture it.
            return connection.AddMatchAsync<object>(rule, static (Message m, object? _) => null!, static (Exception? e, object _, object? _, object? handlerState) => ((Action<Exception?>)handlerState!)(e), null, handler, emitOnCapturedContext, true);
        }

        public static ValueTask<IDisposable> WatchSignalAsync<T>(Connection connection, MatchRule rule, MessageValueReader<T> reader, Action<Exception, T> handler, bool emitOnCapturedContext = true)
        {
            return connection.AddMatchAsync(rule, reader, static (Exception? e, T arg, object? _, object? handlerState) => ((Action<Exception?, T>)handlerState!)(e, arg), null, handler, emitOnCapturedContext, true);
        }

        public static ValueTask<IDisposable> WatchPropertiesChangedAsync<T>(Connection connection, string destination, string path, string @interface, MessageValueReader<PropertyChanges<T>> reader, Action<Exception, PropertyChanges<T>> handler, bool emitOnCapturedContext = true)
        {
            var rule = new MatchRule
            {
                Type = MessageType.Signal,
                Sender = destination,
                Path = path,
                Member = "PropertiesChanged",
                Interface = "org.freedesktop.DBus.Properties",
                Arg0 = @interface
            };
            // Arg0 matches the signal's first argument, the interface name, so changes to other
            // interfaces on the same object are not delivered.
            return WatchSignalAsync(connection, rule, reader, handler, emitOnCapturedContext);
        }
    }
}
