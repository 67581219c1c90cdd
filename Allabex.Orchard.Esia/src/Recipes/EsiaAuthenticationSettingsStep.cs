/*
 * Applies an "EsiaAuthenticationSettings" recipe step, matched by name ignoring case, to the
 * stored ESIA settings. The step's JSON is read into EsiaLoginSettingsStepModel and copied field
 * by field over the settings loaded from IEsiaAuthenticationService. The result is saved back
 * through the same service.
 */
using Allabex.Orchard.Esia.Services;
using Newtonsoft.Json.Linq;
using OrchardCore.Recipes.Models;
using OrchardCore.Recipes.Services;
using System;
using System.Threading.Tasks;

namespace Allabex.Orchard.Esia.Recipes;

public class EsiaAuthenticationSettingsStep : IRecipeStepHandler
{
    private readonly IEsiaAuthenticationService _esiaAuthenticationService;

    public EsiaAuthenticationSettingsStep(IEsiaAuthenticationService esiaAuthenticationService)
    {
        _esiaAuthenticationService = esiaAuthenticationService;
    }

    public async Task ExecuteAsync(RecipeExecutionContext context)
    {
        if (!string.Equals(context.Name, "EsiaAuthenticationSettings", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var model = context.Step.ToObject<EsiaLoginSettingsStepModel>();
                
        var settings = await _esiaAuthenticationService.LoadSettingsAsync();
        settings.Mnemonic = model.Mnemonic;
        settings.CertificateThumbprint = model.CertificateThumbprint;
        settings.Scope = model.Scope;
        settings.TestMode = model.TestMode; 
        // Every field is overwritten, so a property missing from the step JSON replaces the stored
        // value with null or false.
        settings.CallbackPath = model.CallbackPath;

        await _esiaAuthenticationService.UpdateSettingsAsync(settings);
        
    }
}

/// <summary>
/// Shape of the step JSON; a recipe must use these property names.
/// </summary>
public class EsiaLoginSettingsStepModel
{
    public string Mnemonic { get; set; }
    public string CertificateThumbprint { get; set; }
    public string Scope { get; set; }
    public string CallbackPath { get; set; }
    public bool TestMode { get; set; }
}
