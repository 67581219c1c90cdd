/*
 * Form model for editing the ESIA fields of a user's profile.
 */
namespace Allabex.Orchard.Esia.ViewModels;

public class EditEsiaUserProfileViewModel
{
    public string FIO { get; set; }

    public string SNILS { get; set; }

    public string INN { get; set; }

    public string OGRNS { get; set; }
}
