/*
 * An empty rules condition; HasContractsConditionEvaluator decides its outcome.
 */
using OrchardCore.Rules;

namespace Allabex.Orchard.Modules.Mss.Models;

public class HasContractsCondition : Condition
{
}
