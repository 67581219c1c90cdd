// Stand-in for the outside services that the project calls: MSS, EGRUL and ESIA, on 127.0.0.1,
// each answering from its own data file under data/.
namespace OutsideServices;

public static class Program
{
    public static WebApplication Create(params string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();
        app.MapMss();
        app.MapEgrul();
        app.MapEsia();
        return app;
    }

    public static void Main(string[] args) => Create(args).Run();
}
