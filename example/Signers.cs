namespace Example;

public static class Signers
{
    public static Task Run(string arg) => throw new NotImplementedException();
}
