/*
 * Plain data types for a tenant as the portal shows it: identifiers, names, addresses, contacts,
 * head, bank details and type, plus the phone and e-mail pair that ProfileController's POST copies
 * onto Arendator after a successful update.
 */
namespace Allabex.Orchard.Libs.MssDomainModels;

/// <summary>
///     Арендатор (контрагент)
/// </summary>
public class Arendator
{
    public long Id { get; set; }
    /// <summary>
    /// An Arendator whose Type is never set holds 0, which is ФизическоеЛицоИлиИП (also named
    /// Separated).
    /// </summary>
    public ArendatorType Type { get; set; }
    public string Snils { get; set; }
    public string Ogrn { get; set; }
    public string Inn { get; set; }
    public string Kpp { get; set; }
    public string ShortName { get; set; }
    public string FullName { get; set; }
    public string LegalAddress { get; set; }
    public string RealAddress { get; set; }
    public string Phone { get; set; }
    public string Email { get; set; }
    public string HeadPosition { get; set; }
    public string HeadFullName { get; set; }
    public BankDetails BankDetails { get; set; }
    public string IdentificationDocument { get; set; }
    public bool HasActiveAgreement { get; set; }
}

/// <summary>
///     Тип арендатора; Separated и Legal - другие имена тех же значений
/// </summary>
public enum ArendatorType
{
    ФизическоеЛицоИлиИП,
    ЮридическоеЛицо,
    /// <summary>
    /// Each alias shares its value, so ToString or Enum.GetName of 0 or 1 may give either name,
    /// while both names parse to the same value.
    /// </summary>
    Separated = ФизическоеЛицоИлиИП,
    Legal = ЮридическоеЛицо
}

/// <summary>
///     Банковские реквизиты арендатора
/// </summary>
public class BankDetails
{
    public string Recipient { get; set; }
    public string BankName { get; set; }
    public string Bik { get; set; }
    public string CorrAccount { get; set; }
    public string Account { get; set; }
}

/// <summary>
///     Контакты, которые арендатор меняет сам
/// </summary>
public class ArendatorAdditionalInfo
{
    public string Phone { get; set; }
    public string Email { get; set; }
}
