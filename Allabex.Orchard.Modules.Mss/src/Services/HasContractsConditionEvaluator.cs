/*
 * Decides HasContractsCondition for the current request. It loads the signed-in user's arendators
 * through IMssService and is true when at least one of them has HasActiveAgreement set.
 */
using System.Linq;
using Microsoft.AspNetCore.Http;
using Allabex.Orchard.Modules.Mss.Models;
using OrchardCore.Rules;

namespace Allabex.Orchard.Modules.Mss.Services;

public class HasContractsConditionEvaluator : ConditionEvaluator<HasContractsCondition>
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IMssService _mssService;

    public HasContractsConditionEvaluator(IHttpContextAccessor httpContextAccessor, IMssService mssService)
    {
        _httpContextAccessor = httpContextAccessor;
        _mssService = mssService;
    }

    public override async ValueTask<bool> EvaluateAsync(HasContractsCondition condition)
    {
        var arendators = await _mssService.GetArendatorsAsync(_httpContextAccessor?.HttpContext?.User);

        // Any is false for an empty list, so a user without arendators fails the condition.
        return arendators
            .Where(a => a.HasActiveAgreement)
            .Any();
    }
}
