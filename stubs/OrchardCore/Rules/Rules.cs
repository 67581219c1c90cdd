// Stand-in for OrchardCore's rules: a condition, its evaluator and its registration with its display
// driver.
using Microsoft.Extensions.DependencyInjection;
using OrchardCore.DisplayManagement.Handlers;

namespace OrchardCore.Rules;

public abstract class Condition
{
    public string Name => GetType().Name;
}

public interface IConditionEvaluator
{
    ValueTask<bool> EvaluateAsync(Condition condition);
}

public abstract class ConditionEvaluator<T> : IConditionEvaluator where T : Condition
{
    ValueTask<bool> IConditionEvaluator.EvaluateAsync(Condition condition) => EvaluateAsync((T)condition);

    public abstract ValueTask<bool> EvaluateAsync(T condition);
}

/// <summary>A registered rule: its condition type and its evaluator type.</summary>
public record RuleDescriptor(Type Condition, Type Evaluator);

public static class RuleServiceCollectionExtensions
{
    public static IServiceCollection AddRule<TCondition, TConditionEvaluator, TConditionDisplayDriver>(this IServiceCollection services)
        where TCondition : Condition, new()
        where TConditionEvaluator : class, IConditionEvaluator
        where TConditionDisplayDriver : class, IDisplayDriver<Condition>
    {
        services.AddSingleton(new RuleDescriptor(typeof(TCondition), typeof(TConditionEvaluator)));
        services.AddScoped<TConditionEvaluator>();
        services.AddScoped<IDisplayDriver<Condition>, TConditionDisplayDriver>();
        return services;
    }
}
