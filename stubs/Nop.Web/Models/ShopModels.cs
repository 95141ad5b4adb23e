// Stand-in of the platform's web application: the models of its plain pages.
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Services.Logging;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Areas.Admin.Models.Common;

namespace Nop.Web.Models;

public record ProductLine(Product Product, string Price);

public record CartLine(ShoppingCartItem Item, string ProductName, string UnitPrice, string Total);

public record CartModel(IList<CartLine> Lines, string SubTotal, string Fee, string Total);

public record HomeModel(IList<ProductLine> Products, CartModel Cart);

public record PaymentMethodLine(string SystemName, string FriendlyName, string Description, string Fee, bool Selected);

public record CheckoutModel(IList<PaymentMethodLine> Methods, CartModel Cart);

public record PaymentStepModel(string FriendlyName, Type ViewComponent, IList<string> Warnings);

public record ConfirmModel(string FriendlyName, CartModel Cart, bool TermsOfServiceRequired, IList<string> Errors);

public record OrderModel(Order Order, string Total, IList<OrderNote> Notes, bool CanPayAgain, IPaymentMethod PaymentMethod);

public record TopicModel(string Title, string Body);

public record PluginLine(PluginDescriptor Descriptor, string InstalledVersion, string ConfigurationUrl);

public record SystemWarningsModel(IList<SystemWarningModel> Warnings);

public record LogModel(IList<LogEntry> Entries);
