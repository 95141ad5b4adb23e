// Stand-in of the licence server the plug-in's licence check (TestDataPlugin) consults. It refuses every
// request: it grants no serial number and no trial extension, and decodes or checks nothing.
namespace NetsEasyApi;

public static class LicenceServerStandIn
{
    /// <summary>Maps POST /licence/{action}; every answer is a refusal with its errors.</summary>
    public static void Map(WebApplication app)
    {
        app.MapPost("/licence/{action}", (string action) => Results.Json(new
        {
            valid = false,
            errors = new[]
            {
                action == "renew"
                    ? "The trial period of this store cannot be extended."
                    : "The serial number is not registered for this store."
            }
        }));
    }
}
