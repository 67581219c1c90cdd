// Stand-in for OrchardCore's recipes: each step of a recipe goes to every step handler.
using Newtonsoft.Json.Linq;

namespace OrchardCore.Recipes.Models
{
    public class RecipeExecutionContext
    {
        public string Name { get; set; }

        public JObject Step { get; set; }
    }
}

namespace OrchardCore.Recipes.Services
{
    using OrchardCore.Recipes.Models;

    public interface IRecipeStepHandler
    {
        Task ExecuteAsync(RecipeExecutionContext context);
    }
}
