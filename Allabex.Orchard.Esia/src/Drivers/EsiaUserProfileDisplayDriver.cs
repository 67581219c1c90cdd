/*
 * Adds an ESIA profile section to the user editor showing full name, SNILS, INN and OGRNs. It
 * appears only to users holding ManageOwnEsiaUserProfile. On save, the same permission check
 * guards copying the posted values into the profile and stamping the update time.
 */
using System;
using System.Threading.Tasks;
using Allabex.Orchard.Esia.Models;
using Allabex.Orchard.Esia.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using OrchardCore.DisplayManagement.Entities;
using OrchardCore.DisplayManagement.Handlers;
using OrchardCore.DisplayManagement.Views;
using OrchardCore.Users.Models;

namespace Allabex.Orchard.Esia.Drivers;

public class EsiaUserProfileDisplayDriver : SectionDisplayDriver<User, EsiaUserProfile>
{
    private readonly IAuthorizationService authorizationService;
    private readonly IHttpContextAccessor httpContextAccessor;

    public EsiaUserProfileDisplayDriver(IHttpContextAccessor httpContextAccessor,
        IAuthorizationService authorizationService)
    {
        this.httpContextAccessor = httpContextAccessor;
        this.authorizationService = authorizationService;
    }

    /// <inheritdoc />
    public override IDisplayResult Edit(EsiaUserProfile profile, BuildEditorContext context)
    {
        // The editor is placed at "Content:2" and is rendered only if the current user passes the
        // ManageOwnEsiaUserProfile check.
        return Initialize<EditEsiaUserProfileViewModel>("EsiaUserProfile_Edit", model =>
        {
            model.FIO = profile.FIO;
            model.SNILS = profile.SNILS;
            model.INN = profile.INN;
            model.OGRNS = profile.OGRNS;
        }).Location("Content:2").RenderWhen(() => authorizationService.AuthorizeAsync(httpContextAccessor.HttpContext.User,
        Permissions.ManageOwnEsiaUserProfile));
    }

    public override async Task<IDisplayResult> UpdateAsync(EsiaUserProfile profile, BuildEditorContext context)
    {
        // Without the permission, the stored profile is left untouched and the editor is returned
        // as it was.
        if (!await authorizationService.AuthorizeAsync(httpContextAccessor.HttpContext.User,
                Permissions.ManageOwnEsiaUserProfile)) return Edit(profile, context);

        var model = new EditEsiaUserProfileViewModel();

        // Fields are copied only if model binding succeeds. UpdatedAt is set in UTC only in that
        // case, so a failed binding leaves the profile unchanged.
        if (await context.Updater.TryUpdateModelAsync(model, Prefix))
        {
            profile.FIO = model.FIO;
            profile.SNILS = model.SNILS;
            profile.INN = model.INN;
            profile.OGRNS = model.OGRNS;
            profile.UpdatedAt = DateTime.UtcNow;
        }

        return Edit(profile, context);
    }
}
