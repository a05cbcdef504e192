// Stand-in for the NuGet package Blazor.Bootstrap (not served here): card, tooltip, collapse, button, icon and
// text input render Bootstrap 5 markup; only the members the SelveVio UI uses.
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BlazorBootstrap;

public abstract class BlazorBootstrapComponentBase : ComponentBase
{
    [Parameter] public string Id { get; set; }
    [Parameter] public string Class { get; set; }
    [Parameter] public string Style { get; set; }
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> AdditionalAttributes { get; set; }

    /// <summary>Opens the component's root element with the common attributes (sequence numbers 0-4).</summary>
    protected void OpenRoot(RenderTreeBuilder builder, string tag, params string[] classes)
    {
        builder.OpenElement(0, tag);
        builder.AddMultipleAttributes(1, AdditionalAttributes);
        builder.AddAttribute(2, "id", Id);
        builder.AddAttribute(3, "class", JoinClasses([.. classes, Class]));
        builder.AddAttribute(4, "style", Style);
    }

    protected static string JoinClasses(params string[] classes) => string.Join(" ", classes.Where(c => !string.IsNullOrWhiteSpace(c)));

    /// <summary>CheckCircleFill -> check-circle-fill</summary>
    protected static string ToKebab(Enum value) => Regex.Replace(value.ToString(), "(?<!^)([A-Z])", "-$1").ToLowerInvariant();
}

public enum CardColor { None, Dark }
public enum ButtonColor { None, Primary }
public enum ButtonSize { None, ExtraSmall }
public enum IconColor { None, Success, Danger }
public enum IconName { None, CheckCircleFill, CircleFill, EyeFill, EyeSlash }

public class Card : BlazorBootstrapComponentBase
{
    [Parameter] public RenderFragment ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        OpenRoot(builder, "div", "card");
        builder.AddContent(5, ChildContent);
        builder.CloseElement();
    }
}

public class CardHeader : BlazorBootstrapComponentBase
{
    [Parameter] public CardColor Color { get; set; }
    [Parameter] public RenderFragment ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        OpenRoot(builder, "div", "card-header", Color == CardColor.None ? null : "text-bg-" + ToKebab(Color));
        builder.AddContent(5, ChildContent);
        builder.CloseElement();
    }
}

public class Tooltip : BlazorBootstrapComponentBase
{
    [Parameter] public string Title { get; set; }
    [Parameter] public RenderFragment ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        OpenRoot(builder, "span");
        builder.AddAttribute(6, "title", Title);
        builder.AddContent(7, ChildContent);
        builder.CloseElement();
    }
}

/// <summary>Starts hidden; ShowAsync/HideAsync may be called from any thread.</summary>
public class Collapse : BlazorBootstrapComponentBase
{
    [Parameter] public RenderFragment ChildContent { get; set; }
    private bool Shown;

    public Task ShowAsync() => SetShownAsync(true);
    public Task HideAsync() => SetShownAsync(false);

    private Task SetShownAsync(bool shown) => InvokeAsync(() =>
    {
        Shown = shown;
        StateHasChanged();
    });

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        OpenRoot(builder, "div", "collapse", Shown ? "show" : null);
        builder.AddContent(5, ChildContent);
        builder.CloseElement();
    }
}

public class Button : BlazorBootstrapComponentBase
{
    [Parameter] public ButtonColor Color { get; set; }
    [Parameter] public ButtonSize Size { get; set; }
    [Parameter] public bool Outline { get; set; }
    [Parameter] public RenderFragment ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var color = Color == ButtonColor.None ? null : (Outline ? "btn-outline-" : "btn-") + ToKebab(Color);
        var size = Size == ButtonSize.ExtraSmall ? "btn-sm py-0 px-1" : null;
        OpenRoot(builder, "button", "btn", color, size);
        builder.AddAttribute(5, "type", "button");
        builder.AddContent(6, ChildContent);
        builder.CloseElement();
    }
}

/// <summary>Bootstrap icon (bi-*), or the classes given in CustomIconName.</summary>
public class Icon : BlazorBootstrapComponentBase
{
    [Parameter] public IconName Name { get; set; }
    [Parameter] public IconColor Color { get; set; }
    [Parameter] public string CustomIconName { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var icon = CustomIconName ?? "bi bi-" + ToKebab(Name);
        OpenRoot(builder, "i", icon, Color == IconColor.None ? null : "text-" + ToKebab(Color));
        builder.CloseElement();
    }
}

public class TextInput : BlazorBootstrapComponentBase
{
    [Parameter] public string Value { get; set; }
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    [Parameter] public Expression<Func<string>> ValueExpression { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        OpenRoot(builder, "input", "form-control");
        builder.AddAttribute(5, "type", "text");
        builder.AddAttribute(6, "value", Value);
        builder.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder<string>(this, value => ValueChanged.InvokeAsync(value), Value));
        builder.CloseElement();
    }
}
