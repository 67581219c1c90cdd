namespace Example;

public static class Egrul
{
    public static Task Run(string arg) => throw new NotImplementedException();
}
