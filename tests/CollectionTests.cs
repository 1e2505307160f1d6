/*
 * Exercises the collection-level calls against a running Secret Service: creating through a
 * prompt, listing, renaming, deleting, the default alias, and locking and unlocking. Each test
 * opens its own Keyring and ends by deleting the collection it made. This leaves the login
 * collection and the default alias as the next test expects them.
 */
using System;
using System.Threading.Tasks;
using Tmds.DBus.Protocol;
using Xunit;

namespace Security.Tests
{
    public class CollectionTests
    {
        /// <summary>
        /// Object paths are compared as strings, so the service's collection list is converted here
        /// for Contains and DoesNotContain.
        /// </summary>
        private static async Task<string[]> CollectionsAsync(Keyring keyring) =>
            Array.ConvertAll(await keyring.Service.GetCollectionsPropertyAsync(), p => p.ToString());

        [Fact]
        public async Task CreatedCollectionIsListedAndDeleted()
        {
            using var keyring = await Keyring.OpenAsync();
            var path = await keyring.CreateCollectionAsync("Created by a test");
            Assert.Contains(path.ToString(), await CollectionsAsync(keyring));

            // Delete answers with a prompt path. "/" means no prompt was needed and the collection
            // is already gone, which the next assertion checks.
            Assert.Equal("/", (await keyring.Collection(path).DeleteAsync()).ToString());
            Assert.DoesNotContain(path.ToString(), await CollectionsAsync(keyring));
        }

        [Fact]
        public async Task CollectionIsRenamed()
        {
            using var keyring = await Keyring.OpenAsync();
            var collection = keyring.Collection(await keyring.CreateCollectionAsync("Before"));
            await collection.SetLabelPropertyAsync("After");
            Assert.Equal("After", await collection.GetLabelPropertyAsync());
            await collection.DeleteAsync();
        }

        [Fact]
        public async Task DefaultAliasIsReadAndSet()
        {
            using var keyring = await Keyring.OpenAsync();
            Assert.Equal(Keyring.LoginPath, (await keyring.Service.ReadAliasAsync("default")).ToString());

            var path = await keyring.CreateCollectionAsync("Aliased");
            await keyring.Service.SetAliasAsync("default", path);
            Assert.Equal(path.ToString(), (await keyring.Service.ReadAliasAsync("default")).ToString());
            // The alias is pointed back at the login collection so the first assertion holds again
            // on the next run.
            await keyring.Service.SetAliasAsync("default", Keyring.LoginPath);
            Assert.Equal(Keyring.LoginPath, (await keyring.Service.ReadAliasAsync("default")).ToString());

            // An alias name other than "default" is expected to be refused with NotSupported
            // rather than ignored.
            var error = await Assert.ThrowsAsync<DBusException>(() => keyring.Service.SetAliasAsync("other", path));
            Assert.Equal("org.freedesktop.DBus.Error.NotSupported", error.ErrorName);
            await keyring.Collection(path).DeleteAsync();
        }

        [Fact]
        public async Task CollectionLocksAndUnlocksThroughPrompt()
        {
            using var keyring = await Keyring.OpenAsync();
            var path = await keyring.CreateCollectionAsync("Locked");
            var collection = keyring.Collection(path);

            // Locking needs no prompt here: the path comes straight back in the locked list and
            // the prompt is "/".
            var (locked, lockPrompt) = await keyring.Service.LockAsync(new[] { path });
            Assert.Equal(path.ToString(), Assert.Single(locked).ToString());
            Assert.Equal("/", lockPrompt.ToString());
            Assert.True(await collection.GetLockedPropertyAsync());

            // Unlocking returns nothing at once and hands the work to a prompt. The prompt's
            // Completed result is an "ao" variant listing the unlocked collection.
            var (unlocked, prompt) = await keyring.Service.UnlockAsync(new[] { path });
            Assert.Empty(unlocked);
            var (dismissed, result) = await keyring.PromptAsync(prompt);
            Assert.False(dismissed);
            Assert.Equal("ao", result.Signature);
            Assert.Equal(path.ToString(), Assert.Single((ObjectPath[])result.Value).ToString());
            Assert.False(await collection.GetLockedPropertyAsync());
            await collection.DeleteAsync();
        }

        [Fact]
        public async Task DismissedPromptCompletesDismissed()
        {
            using var keyring = await Keyring.OpenAsync();
            var path = await keyring.CreateCollectionAsync("Dismissed");
            await keyring.Service.LockAsync(new[] { path });

            var (_, prompt) = await keyring.Service.UnlockAsync(new[] { path });
            // Dismissing instead of answering completes the prompt with dismissed set, and the
            // collection stays locked.
            var (dismissed, _) = await keyring.PromptAsync(prompt, dismiss: true);
            Assert.True(dismissed);
            Assert.True(await keyring.Collection(path).GetLockedPropertyAsync());
            await keyring.Collection(path).DeleteAsync();
        }
    }
}
