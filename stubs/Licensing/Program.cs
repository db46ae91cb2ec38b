// Stand-in for the plugin maker's licence server: it answers every registration, validation and
// trial renewal request with a refusal and the reason, and never accepts anything.
namespace LicensingStandIn;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();

        app.MapPost("/api/licence/{action}", (string action, LicenceRequest request) =>
            Results.Json(new { success = false, error = Refuse(action, request) }));

        return app;
    }

    private static string Refuse(string action, LicenceRequest request)
    {
        var plugin = string.IsNullOrWhiteSpace(request.Plugin) ? "(no plugin)" : request.Plugin;
        var store = string.IsNullOrWhiteSpace(request.StoreUrl) ? "(no store URL)" : request.StoreUrl;

        return action switch
        {
            "renew-trial" => $"Trial renewal refused for {plugin} at {store}.",
            _ when string.IsNullOrWhiteSpace(request.SerialNumber) => $"No serial number sent for {plugin} at {store} ({action}).",
            _ => $"Serial number {request.SerialNumber} is not valid for {plugin} at {store} ({action})."
        };
    }

    /// <summary>What the plugin sends</summary>
    public record LicenceRequest(string? Plugin, string? SerialNumber, string? StoreUrl, DateTime? InstalledOnUtc);
}
