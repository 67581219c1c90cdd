namespace OutsideServices;

public static class EsiaService
{
    public static void MapEsia(this WebApplication app)
    {
    }
}
