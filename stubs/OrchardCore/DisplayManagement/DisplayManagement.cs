// Stand-in for OrchardCore's display management: drivers return shape results, which the host renders
// as the Razor views named after their shape types (Foo_Edit -> Foo.Edit.cshtml) with the driver's
// prefix as the HTML field prefix.
using System.Dynamic;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using OrchardCore.DisplayManagement.ModelBinding;
using OrchardCore.DisplayManagement.Views;
using OrchardCore.Entities;

namespace OrchardCore.DisplayManagement.ModelBinding
{
    public interface IUpdateModel
    {
        ModelStateDictionary ModelState { get; }

        Task<bool> TryUpdateModelAsync<TModel>(TModel model, string prefix) where TModel : class;
    }
}

namespace OrchardCore.DisplayManagement.Views
{
    /// <summary>One view to render: its name, its model and the HTML field prefix.</summary>
    public record ShapeView(string ViewName, object Model, string Prefix);

    public interface IDisplayResult
    {
        /// <summary>The views this result places for a display type and a settings group.</summary>
        Task<IEnumerable<ShapeView>> BuildAsync(string displayType, string groupId);
    }

    public class ShapeResult : IDisplayResult
    {
        private readonly string _shapeType;
        private readonly Func<object> _model;
        private readonly string _prefix;
        private readonly Dictionary<string, string> _locations = new();
        private string _groupId;
        private Func<Task<bool>> _renderPredicate;

        public ShapeResult(string shapeType, Func<object> model, string prefix)
        {
            _shapeType = shapeType;
            _model = model;
            _prefix = prefix;
        }

        public ShapeResult Location(string location) => Location("", location);

        public ShapeResult Location(string displayType, string location)
        {
            _locations[displayType] = location;
            return this;
        }

        public ShapeResult OnGroup(string groupId)
        {
            _groupId = groupId;
            return this;
        }

        public ShapeResult RenderWhen(Func<Task<bool>> renderPredicate)
        {
            _renderPredicate = renderPredicate;
            return this;
        }

        public async Task<IEnumerable<ShapeView>> BuildAsync(string displayType, string groupId)
        {
            // Placement here only decides whether the shape shows for the display type, and the
            // zone and position in the location string are ignored; OrchardCore places the shape
            // in that zone at that position.
            var placed = _locations.Count == 0 || _locations.ContainsKey("") || _locations.ContainsKey(displayType ?? "");
            if (!placed || !string.Equals(_groupId ?? "", groupId ?? "", StringComparison.OrdinalIgnoreCase)
                || (_renderPredicate != null && !await _renderPredicate()))
            {
                return Array.Empty<ShapeView>();
            }
            return new[] { new ShapeView(_shapeType.Replace('_', '.'), _model(), _prefix) };
        }
    }

    public class CombinedResult : IDisplayResult
    {
        private readonly IDisplayResult[] _results;

        public CombinedResult(params IDisplayResult[] results) => _results = results;

        public async Task<IEnumerable<ShapeView>> BuildAsync(string displayType, string groupId)
        {
            var views = new List<ShapeView>();
            foreach (var result in _results)
            {
                views.AddRange(await result.BuildAsync(displayType, groupId));
            }
            return views;
        }
    }
}

namespace OrchardCore.DisplayManagement.Handlers
{
    public class BuildEditorContext
    {
        public BuildEditorContext(string groupId, IUpdateModel updater)
        {
            GroupId = groupId;
            Updater = updater;
        }

        public string GroupId { get; }
        public IUpdateModel Updater { get; }
    }

    /// <summary>How the host calls the drivers of a model type.</summary>
    public interface IDisplayDriver<TModel>
    {
        Task<IDisplayResult> BuildDisplayAsync(TModel model);

        Task<IDisplayResult> BuildEditorAsync(TModel model, BuildEditorContext context);

        Task<IDisplayResult> UpdateEditorAsync(TModel model, BuildEditorContext context);
    }

    public abstract class DisplayDriverBase
    {
        public string Prefix { get; set; }

        public ShapeResult Initialize<TModel>(string shapeType, Action<TModel> initialize) where TModel : class, new()
            => new(shapeType, () =>
            {
                var model = new TModel();
                initialize(model);
                return model;
            }, Prefix);

        public ShapeResult View<TModel>(string shapeType, TModel model) where TModel : class => new(shapeType, () => model, Prefix);

        public CombinedResult Combine(params IDisplayResult[] results) => new(results);
    }

    public abstract class DisplayDriver<TModel, TConcrete> : DisplayDriverBase, IDisplayDriver<TModel> where TConcrete : class, TModel
    {
        protected DisplayDriver() => Prefix = typeof(TConcrete).Name;

        public virtual IDisplayResult Display(TConcrete model) => null;

        public virtual IDisplayResult Edit(TConcrete model) => null;

        public Task<IDisplayResult> BuildDisplayAsync(TModel model) => Task.FromResult(model is TConcrete m ? Display(m) : null);

        /// <summary>
        /// The context is ignored here, unlike OrchardCore, whose DisplayDriver passes it on to an
        /// overridable EditAsync.
        /// </summary>
        public Task<IDisplayResult> BuildEditorAsync(TModel model, BuildEditorContext context)
            => Task.FromResult(model is TConcrete m ? Edit(m) : null);

        /// <summary>
        /// Updating only builds the editor again, so a driver has no Update method to override;
        /// OrchardCore's DisplayDriver lets a driver override UpdateAsync to bind the posted
        /// values.
        /// </summary>
        public Task<IDisplayResult> UpdateEditorAsync(TModel model, BuildEditorContext context) => BuildEditorAsync(model, context);
    }
}

namespace OrchardCore.DisplayManagement.Entities
{
    using OrchardCore.DisplayManagement.Handlers;

    /// <summary>Edits the section of an entity named after TSection; an updated section is stored back.</summary>
    public abstract class SectionDisplayDriver<TModel, TSection> : DisplayDriverBase, IDisplayDriver<TModel>
        where TModel : IEntity where TSection : new()
    {
        protected SectionDisplayDriver() => Prefix = typeof(TSection).Name;

        public virtual IDisplayResult Edit(TSection section, BuildEditorContext context) => null;

        public virtual Task<IDisplayResult> EditAsync(TSection section, BuildEditorContext context) => Task.FromResult(Edit(section, context));

        public virtual Task<IDisplayResult> UpdateAsync(TSection section, BuildEditorContext context) => EditAsync(section, context);

        /// <summary>
        /// Sections never display in this stub, while OrchardCore's SectionDisplayDriver has an
        /// overridable DisplayAsync.
        /// </summary>
        public Task<IDisplayResult> BuildDisplayAsync(TModel model) => Task.FromResult<IDisplayResult>(null);

        public Task<IDisplayResult> BuildEditorAsync(TModel model, BuildEditorContext context) => EditAsync(model.As<TSection>(), context);

        public async Task<IDisplayResult> UpdateEditorAsync(TModel model, BuildEditorContext context)
        {
            var section = model.As<TSection>();
            var result = await UpdateAsync(section, context);
            if (result != null)
            {
                model.Put(section);
            }
            return result;
        }
    }
}

namespace OrchardCore.DisplayManagement
{
    public interface IShapeFactory
    {
    }

    /// <summary>New.Foo(model) gives a shape "Foo" holding the model's properties.</summary>
    public class ShapeFactory : DynamicObject, IShapeFactory
    {
        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            var shape = new Shape { ShapeType = binder.Name };
            foreach (var property in args.Length == 1 ? args[0].GetType().GetProperties() : [])
            {
                shape.Properties[property.Name] = property.GetValue(args[0]);
            }
            result = Task.FromResult<object>(shape);
            return true;
        }
    }

    /// <summary>A shape's chained calls, such as .TotalItemCount(10), set its properties.</summary>
    public class Shape : DynamicObject
    {
        public string ShapeType { get; set; }

        public Dictionary<string, object> Properties { get; } = new();

        public T Get<T>(string name) => Properties.TryGetValue(name, out var value) && value is T t ? t : default;

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            Properties[binder.Name] = args.FirstOrDefault();
            result = this;
            return true;
        }
    }
}
