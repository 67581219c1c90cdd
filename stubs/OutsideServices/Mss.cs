namespace OutsideServices;

public static class MssService
{
    public static void MapMss(this WebApplication app)
    {
    }
}
