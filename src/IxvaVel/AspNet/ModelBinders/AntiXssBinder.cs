using Ganss.Xss;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace IxvaVel.AspNet.ModelBinders;

/// <summary>
/// Binds string values from the route, query and form with the markup that could run script
/// stripped; other values are left to the default binders.
/// </summary>
public class AntiXssBinder : IModelBinderProvider, IModelBinder
{
    private static readonly HtmlSanitizer Sanitizer = new HtmlSanitizer();

    public IModelBinder? GetBinder(ModelBinderProviderContext context)
    {
        var bindingSource = context.BindingInfo.BindingSource;
        if (context.Metadata.ModelType == typeof(string)
            && (bindingSource == null || bindingSource == BindingSource.ModelBinding || bindingSource == BindingSource.Path
                || bindingSource == BindingSource.Query || bindingSource == BindingSource.Form))
        {
            return this;
        }
        return null;
    }

    public Task BindModelAsync(ModelBindingContext bindingContext)
    {
        var valueResult = bindingContext.ValueProvider.GetValue(bindingContext.ModelName);
        if (valueResult != ValueProviderResult.None)
        {
            bindingContext.ModelState.SetModelValue(bindingContext.ModelName, valueResult);
            var value = valueResult.FirstValue;
            bindingContext.Result = ModelBindingResult.Success(value == null ? null : Sanitizer.Sanitize(value));
        }
        return Task.CompletedTask;
    }
}
