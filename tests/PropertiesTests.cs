/*
 * Checks that GetAll on the service, the login collection and a freshly stored item reports the
 * same values as the individual property getters. Path arrays are compared as strings, element by
 * element and in order.
 */
using System;
using System.Threading.Tasks;
using Xunit;

namespace Security.Tests
{
    public class PropertiesTests
    {
        [Fact]
        public async Task GetAllAgreesWithEachGet()
        {
            using var keyring = await Keyring.OpenAsync();
            var service = await keyring.Service.GetAllPropertiesAsync();
            Assert.Equal(Array.ConvertAll(await keyring.Service.GetCollectionsPropertyAsync(), p => p.ToString()), Array.ConvertAll(service.Collections, p => p.ToString()));

            // An item is stored first so the collection's Items list is non-empty and holds a
            // known path.
            var path = await keyring.StoreAsync(Keyring.NewAttributes(), "properties", "secret");
            var login = keyring.Login;
            var collection = await login.GetAllPropertiesAsync();
            Assert.Equal(Array.ConvertAll(await login.GetItemsPropertyAsync(), p => p.ToString()), Array.ConvertAll(collection.Items, p => p.ToString()));
            Assert.Contains(path.ToString(), Array.ConvertAll(collection.Items, p => p.ToString()));
            Assert.Equal(await login.GetLabelPropertyAsync(), collection.Label);
            Assert.Equal(await login.GetLockedPropertyAsync(), collection.Locked);
            Assert.Equal(await login.GetCreatedPropertyAsync(), collection.Created);
            Assert.Equal(await login.GetModifiedPropertyAsync(), collection.Modified);

            var item = keyring.Item(path);
            var properties = await item.GetAllPropertiesAsync();
            Assert.Equal("properties", properties.Label);
            Assert.Equal(await item.GetLabelPropertyAsync(), properties.Label);
            Assert.Equal(await item.GetAttributesPropertyAsync(), properties.Attributes);
            Assert.Equal(await item.GetLockedPropertyAsync(), properties.Locked);
            Assert.Equal(await item.GetCreatedPropertyAsync(), properties.Created);
            // Besides agreeing with the single Get, Created must be non-zero, so two replies that
            // both carry a default value still fail.
            Assert.NotEqual(0UL, properties.Created);
            Assert.Equal(await item.GetModifiedPropertyAsync(), properties.Modified);
        }
    }
}
