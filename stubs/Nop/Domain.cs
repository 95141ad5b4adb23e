// Stand-in of the platform's domain entities: only the members the plug-in uses.
namespace Nop.Core
{
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity
    {
        public Guid CustomerGuid { get; set; }
        public string Email { get; set; }
        public bool Deleted { get; set; }
        public int? BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
    }
}
