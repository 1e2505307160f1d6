/*
 * Opens and closes Secret Service sessions for the plain and Diffie-Hellman algorithms, and checks
 * that an unknown algorithm name comes back as a D-Bus error.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Tmds.DBus.Protocol;
using Tmds.DBus.SourceGenerator;
using Xunit;

namespace Security.Tests
{
    public class SessionTests
    {
        [Fact]
        public async Task PlainAndDhSessionsOpenAndClose()
        {
            using var keyring = await Keyring.OpenAsync();
            var (plainOutput, plain) = await keyring.Service.OpenSessionAsync("plain", new DBusVariantItem("s", ""));
            Assert.Equal("s", plainOutput.Signature);
            await new OrgFreedesktopSecretSession(keyring.Connection, Keyring.Destination, plain).CloseAsync();

            // The client key is 128 random bytes, the size of a 1024-bit value. The service's
            // reply key is expected to be the same length.
            var publicKey = RandomNumberGenerator.GetBytes(128);
            publicKey[0] = 0x7f;
            var (dhOutput, dh) = await keyring.Service.OpenSessionAsync("dh-ietf1024-sha256-aes128-cbc-pkcs7", new DBusVariantItem("ay", publicKey));
            Assert.Equal("ay", dhOutput.Signature);
            Assert.Equal(128, ((byte[])dhOutput.Value).Length);
            await new OrgFreedesktopSecretSession(keyring.Connection, Keyring.Destination, dh).CloseAsync();
        }

        [Fact]
        public async Task UnknownAlgorithmIsADBusError()
        {
            using var keyring = await Keyring.OpenAsync();
            // The refusal surfaces as a DBusException that carries the service's error name.
            var error = await Assert.ThrowsAsync<DBusException>(() => keyring.Service.OpenSessionAsync("no-such-algorithm", new DBusVariantItem("s", "")));
            Assert.Equal("org.freedesktop.DBus.Error.NotSupported", error.ErrorName);
        }
    }
}
