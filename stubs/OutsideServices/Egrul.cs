namespace OutsideServices;

public static class EgrulService
{
    public static void MapEgrul(this WebApplication app)
    {
    }
}
