using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Models;

/// <summary>
/// Represents the warning page model
/// </summary>
public record ErrorMessageModel : BaseNopModel
{
    public string ReturnUrl { get; set; }
    public string ReturnText { get; set; }
    public IList<string> Warnings { get; set; } = new List<string>();
}
