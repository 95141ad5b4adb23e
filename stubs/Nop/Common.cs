// Stand-in of the platform's common and customer services: generic attributes (named values attached to any
// entity, kept in the same repository the plug-in queries), addresses and customers.
using System.ComponentModel;
using System.Text.Json;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Data;

namespace Nop.Services.Common
{
    public interface IGenericAttributeService
    {
        /// <summary>The attribute's value, or default(TProp) when the entity has none.</summary>
        Task<TProp> GetAttributeAsync<TProp>(BaseEntity entity, string key, int storeId = 0);

        /// <summary>Saves the value; a null or empty value deletes the attribute.</summary>
        Task SaveAttributeAsync<TProp>(BaseEntity entity, string key, TProp value, int storeId = 0);
    }

    public class GenericAttributeService : IGenericAttributeService
    {
        private readonly IRepository<GenericAttribute> _attributes;

        public GenericAttributeService(IRepository<GenericAttribute> attributes) => _attributes = attributes;

        private GenericAttribute Find(BaseEntity entity, string key, int storeId)
        {
            var keyGroup = entity.GetType().Name;
            return _attributes.Table.FirstOrDefault(a => a.KeyGroup == keyGroup && a.EntityId == entity.Id
                && a.StoreId == storeId && string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Simple types (numbers, bool, Guid, enums, dates) are stored as invariant text, classes as JSON.</summary>
        private static bool IsSimple(Type type)
        {
            var converter = TypeDescriptor.GetConverter(type);
            return converter.CanConvertFrom(typeof(string)) && converter.CanConvertTo(typeof(string));
        }

        public Task<TProp> GetAttributeAsync<TProp>(BaseEntity entity, string key, int storeId = 0)
        {
            ArgumentNullException.ThrowIfNull(entity);
            var value = Find(entity, key, storeId)?.Value;
            if (string.IsNullOrEmpty(value))
                return Task.FromResult<TProp>(default);

            if (typeof(TProp) == typeof(string))
                return Task.FromResult((TProp)(object)value);
            if (IsSimple(typeof(TProp)))
                return Task.FromResult((TProp)TypeDescriptor.GetConverter(typeof(TProp)).ConvertFromInvariantString(value));
            return Task.FromResult(JsonSerializer.Deserialize<TProp>(value));
        }

        public async Task SaveAttributeAsync<TProp>(BaseEntity entity, string key, TProp value, int storeId = 0)
        {
            ArgumentNullException.ThrowIfNull(entity);
            // Values whose type has no string converter are stored as JSON here, while the
            // platform turns values into text through its type conversion helper with no JSON
            // step.
            var text = value switch
            {
                null => null,
                string s => s,
                _ when IsSimple(typeof(TProp)) => TypeDescriptor.GetConverter(typeof(TProp)).ConvertToInvariantString(value),
                _ => JsonSerializer.Serialize(value)
            };

            var attribute = Find(entity, key, storeId);
            if (string.IsNullOrEmpty(text))
            {
                if (attribute != null)
                    await _attributes.DeleteAsync(attribute);
                return;
            }

            if (attribute == null)
            {
                await _attributes.InsertAsync(new GenericAttribute
                {
                    KeyGroup = entity.GetType().Name,
                    EntityId = entity.Id,
                    Key = key,
                    Value = text,
                    StoreId = storeId,
                    CreatedOrUpdatedDateUTC = DateTime.UtcNow
                });
                return;
            }

            attribute.Value = text;
            attribute.CreatedOrUpdatedDateUTC = DateTime.UtcNow;
            await _attributes.UpdateAsync(attribute);
        }
    }

    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
    }

    public class AddressService : IAddressService
    {
        private readonly IRepository<Address> _addresses;

        public AddressService(IRepository<Address> addresses) => _addresses = addresses;

        public Task<Address> GetAddressByIdAsync(int addressId) => _addresses.GetByIdAsync(addressId);
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);

        Task<Customer> GetCustomerByGuidAsync(Guid customerGuid);

        Task<Address> GetCustomerBillingAddressAsync(Customer customer);

        Task<Address> GetCustomerShippingAddressAsync(Customer customer);

        /// <summary>A guest is a customer without an e-mail address.</summary>
        Task<bool> IsGuestAsync(Customer customer, bool onlyActiveCustomerRoles = true);
    }

    public class CustomerService : ICustomerService
    {
        private readonly IRepository<Customer> _customers;
        private readonly IRepository<Address> _addresses;

        public CustomerService(IRepository<Customer> customers, IRepository<Address> addresses)
        {
            _customers = customers;
            _addresses = addresses;
        }

        public Task<Customer> GetCustomerByIdAsync(int customerId) => _customers.GetByIdAsync(customerId);

        public Task<Customer> GetCustomerByGuidAsync(Guid customerGuid) =>
            Task.FromResult(customerGuid == Guid.Empty ? null : _customers.Table.FirstOrDefault(c => c.CustomerGuid == customerGuid));

        /// <summary>
        /// A null customer leads to a lookup by a null id here, while the platform throws
        /// ArgumentNullException.
        /// </summary>
        public Task<Address> GetCustomerBillingAddressAsync(Customer customer) =>
            _addresses.GetByIdAsync(customer?.BillingAddressId);

        public Task<Address> GetCustomerShippingAddressAsync(Customer customer) =>
            _addresses.GetByIdAsync(customer?.ShippingAddressId);

        /// <summary>
        /// onlyActiveCustomerRoles is ignored, and the platform decides by membership in the Guests
        /// customer role, not by the e-mail address.
        /// </summary>
        public Task<bool> IsGuestAsync(Customer customer, bool onlyActiveCustomerRoles = true)
        {
            ArgumentNullException.ThrowIfNull(customer);
            return Task.FromResult(string.IsNullOrEmpty(customer.Email));
        }
    }
}
