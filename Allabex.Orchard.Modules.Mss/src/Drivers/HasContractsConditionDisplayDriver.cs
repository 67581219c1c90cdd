/*
 * Renders the has-contracts rule condition: display builds summary and thumbnail shapes, edit
 * builds one edit shape, all from the same condition.
 */
using OrchardCore.DisplayManagement.Handlers;
using Allabex.Orchard.Modules.Mss.Models;
using OrchardCore.Rules;
using OrchardCore.DisplayManagement.Views;

namespace Allabex.Orchard.Modules.Mss.Drivers
{
    public class HasContractsConditionDisplayDriver : DisplayDriver<Condition, HasContractsCondition>
    {
        public override IDisplayResult Display(HasContractsCondition condition)
        {
            // Each shape targets the Content zone, but only under its own display type.
            return Combine(
                View<HasContractsCondition>("HasContractsCondition_Fields_Summary", condition).Location("Summary", "Content"),
                View<HasContractsCondition>("HasContractsCondition_Fields_Thumbnail", condition).Location("Thumbnail", "Content")
               );
        }

        //GET
        public override IDisplayResult Edit(HasContractsCondition condition)
        {
            // No display type is given, so this shape applies to any.
            return View<HasContractsCondition>("HasContractsCondition_Fields_Edit", condition).Location("Content");
        }
    }
}
