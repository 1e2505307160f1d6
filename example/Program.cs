/*
 * Connects to the session bus, opens a plain session and stores the third argument under a
 * one-attribute dictionary in the collection that the alias "default" names. It then searches
 * every collection for that attribute and prints each unlocked match as its label and secret.
 * Finally it closes the session.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Tmds.DBus.Protocol;
using Tmds.DBus.SourceGenerator;

// Stores a secret in the default collection, finds it again by its attribute and prints it.
if (args.Length < 3)
{
    Console.Error.WriteLine("usage: Security.Example ATTRIBUTE-NAME ATTRIBUTE-VALUE SECRET");
    // Exit code 2 marks bad usage. The final return gives 1 when the search found no unlocked
    // item, and 0 otherwise.
    return 2;
}
const string destination = "org.freedesktop.secrets";
var attributes = new Dictionary<string, string> { [args[0]] = args[1] };

using var connection = new Connection(Address.Session!);
await connection.ConnectAsync();
var service = new OrgFreedesktopSecretService(connection, destination, "/org/freedesktop/secrets");
var (_, session) = await service.OpenSessionAsync("plain", new DBusVariantItem("s", ""));

var collection = new OrgFreedesktopSecretCollection(connection, destination, await service.ReadAliasAsync("default"));
var properties = new Dictionary<string, DBusVariantItem>
{
    ["org.freedesktop.Secret.Item.Label"] = new DBusVariantItem("s", $"{args[0]}={args[1]}"),
    ["org.freedesktop.Secret.Item.Attributes"] = new DBusVariantItem("a{ss}", attributes),
};
// Passing true replaces an item that has the same attributes, so rerunning with the same name and
// value overwrites the item instead of adding one. The empty byte array is the parameters field,
// which a plain session leaves empty.
await collection.CreateItemAsync(properties, (session, Array.Empty<byte>(), Encoding.UTF8.GetBytes(args[2]), "text/plain"), true);

var (unlocked, _) = await service.SearchItemsAsync(attributes);
foreach (var path in unlocked)
{
    var item = new OrgFreedesktopSecretItem(connection, destination, path);
    var secret = await item.GetSecretAsync(session);
    Console.WriteLine($"{await item.GetLabelPropertyAsync()}: {Encoding.UTF8.GetString(secret.value)}");
}
await new OrgFreedesktopSecretSession(connection, destination, session).CloseAsync();
return unlocked.Length == 0 ? 1 : 0;
