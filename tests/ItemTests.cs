/*
 * Checks item calls on the login collection: storing with and without replacement, searching by
 * attributes, reading secrets one at a time and in bulk, changing a stored item, and deleting it.
 * Every test takes fresh attributes from Keyring.NewAttributes, so its searches match only the
 * items it stored itself.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Tmds.DBus.Protocol;
using Xunit;

namespace Security.Tests
{
    public class ItemTests
    {
        [Fact]
        public async Task CreateItemReplacesOnlyWhenAsked()
        {
            using var keyring = await Keyring.OpenAsync();
            var attributes = Keyring.NewAttributes();
            // With replace set, a second store under the same attributes is expected to return the
            // first item's path and leave a single match.
            var first = await keyring.StoreAsync(attributes, "first", "one", replace: true);
            var replaced = await keyring.StoreAsync(attributes, "replaced", "two", replace: true);
            Assert.Equal(first.ToString(), replaced.ToString());
            Assert.Single(await keyring.Login.SearchItemsAsync(attributes));

            // With replace false the same attributes give a second item, so the search now finds
            // two.
            await keyring.StoreAsync(attributes, "added", "three", replace: false);
            Assert.Equal(2, (await keyring.Login.SearchItemsAsync(attributes)).Length);
        }

        [Fact]
        public async Task SearchFindsItemsByAttributes()
        {
            using var keyring = await Keyring.OpenAsync();
            var attributes = Keyring.NewAttributes();
            var item = await keyring.StoreAsync(attributes, "search", "secret");

            // The service-wide search splits matches into unlocked and locked paths; the new item
            // is expected only among the unlocked ones.
            var (unlocked, locked) = await keyring.Service.SearchItemsAsync(attributes);
            Assert.Equal(new[] { item.ToString() }, System.Array.ConvertAll(unlocked, p => p.ToString()));
            Assert.Empty(locked);
            Assert.Equal(item.ToString(), Assert.Single(await keyring.Login.SearchItemsAsync(attributes)).ToString());

            // A fresh GUID that no item carries gives empty results from both searches rather than
            // an error.
            var (none, noneLocked) = await keyring.Service.SearchItemsAsync(Keyring.NewAttributes());
            Assert.Empty(none);
            Assert.Empty(noneLocked);
            Assert.Empty(await keyring.Login.SearchItemsAsync(Keyring.NewAttributes()));
        }

        [Fact]
        public async Task SecretsReadBack()
        {
            using var keyring = await Keyring.OpenAsync();
            var first = await keyring.StoreAsync(Keyring.NewAttributes(), "first", "first secret");
            var second = await keyring.StoreAsync(Keyring.NewAttributes(), "second", "second secret");

            // The returned struct's session field names the session that was passed in, and its
            // value bytes decode back to the stored UTF-8 text.
            var secret = await keyring.Item(first).GetSecretAsync(keyring.Session);
            Assert.Equal("first secret", Encoding.UTF8.GetString(secret.value));
            Assert.Equal("text/plain", secret.content_type);
            Assert.Equal(keyring.Session.ToString(), secret.session.ToString());

            // GetSecrets answers with a dictionary keyed by item path. In each struct, Item3 is
            // the secret value and Item4 the content type.
            var secrets = await keyring.Service.GetSecretsAsync(new[] { first, second }, keyring.Session);
            Assert.Equal(2, secrets.Count);
            Assert.Equal("first secret", Encoding.UTF8.GetString(secrets[first].Item3));
            Assert.Equal("second secret", Encoding.UTF8.GetString(secrets[second].Item3));
            Assert.Equal("text/plain", secrets[second].Item4);
        }

        [Fact]
        public async Task ItemChangesReadBack()
        {
            using var keyring = await Keyring.OpenAsync();
            var path = await keyring.StoreAsync(Keyring.NewAttributes(), "before", "old");
            var item = keyring.Item(path);

            // Keyring.Secret builds the struct on the keyring's plain session, so the new value
            // travels as plain UTF-8 bytes.
            await item.SetSecretAsync(keyring.Secret("new"));
            Assert.Equal("new", Encoding.UTF8.GetString((await item.GetSecretAsync(keyring.Session)).value));

            await item.SetLabelPropertyAsync("after");
            Assert.Equal("after", await item.GetLabelPropertyAsync());

            // The new attributes carry their own fresh security-test value plus a second key, and
            // both are expected to read back unchanged.
            var attributes = Keyring.NewAttributes();
            attributes["second"] = "value";
            await item.SetAttributesPropertyAsync(attributes);
            var read = await item.GetAttributesPropertyAsync();
            Assert.Equal(attributes["security-test"], read["security-test"]);
            Assert.Equal("value", read["second"]);
        }

        [Fact]
        public async Task DeletedItemIsNoLongerFound()
        {
            using var keyring = await Keyring.OpenAsync();
            var attributes = Keyring.NewAttributes();
            var path = await keyring.StoreAsync(attributes, "doomed", "secret");

            // Deleting answers with "/" when no prompt is needed, and the item then no longer
            // matches its attributes.
            Assert.Equal("/", (await keyring.Item(path).DeleteAsync()).ToString());
            Assert.Empty(await keyring.Login.SearchItemsAsync(attributes));
        }
    }
}
