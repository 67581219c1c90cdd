namespace Example;

public static class Contracts
{
    public static Task Run(string arg) => throw new NotImplementedException();
}
