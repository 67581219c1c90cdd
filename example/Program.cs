// One short example per library:
//   dotnet run --project example -- signers FILE       subjects of the certificates of a signed file
//   dotnet run --project example -- egrul INN_OR_OGRN  an organisation from the EGRUL service
//   dotnet run --project example -- contracts SNILS    a person's contracts from the MSS service
switch (args.FirstOrDefault())
{
    case "signers": await Example.Signers.Run(args[1]); break;
    case "egrul": await Example.Egrul.Run(args[1]); break;
    case "contracts": await Example.Contracts.Run(args[1]); break;
    default: Console.WriteLine("usage: signers FILE | egrul INN_OR_OGRN | contracts SNILS"); return 1;
}
return 0;
