// Builds the local stand-in services (see Program.cs and the README).
namespace LocalServices;

public static class LocalServicesApp
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();
        app.MapGet("/", () => "local stand-in services");
        app.MapUpdateHost();
        app.MapLocalOcrComponent();
        app.MapAccountServer();
        app.MapVendorOcr();
        return app;
    }
}
