// Stand-in of the platform's order services.
using Nop.Core.Domain.Orders;

namespace Nop.Services.Orders
{
    public class PlaceOrderResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => Errors.Count == 0;
        public Order PlacedOrder { get; set; }
    }
}

namespace Nop.Core.Domain.Orders
{
    public class Order : BaseEntity
    {
    }
}
