/*
 * Renders a small primary button inside a Bootstrap tooltip that shows the Tooltip text. The
 * button holds a plus icon followed by the caller's ChildContent, and its clicks go to the onclick
 * callback.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Rendering;

namespace SelveVio.Components.Shared
{
  public class AddButton : ComponentBase
  {
    #region Public properties -----------------------------------------

    [Parameter]
    public RenderFragment ChildContent { get; set; }

    [Parameter]
    public EventCallback<MouseEventArgs> onclick { get; set; }

    [Parameter]
    public string Tooltip { get; set; }

    #endregion

    #region Protected methods -----------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
      builder.OpenComponent<BlazorBootstrap.Tooltip>(0);
      builder.AddAttribute(1, "Class", "d-inline-block");
      builder.AddAttribute(2, "Title", Tooltip);
      builder.AddAttribute(3, "role", "button");
      // The button is passed as the tooltip's ChildContent, so the tooltip wraps the button
      // element.
      builder.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
      {
        content.OpenElement(5, "button");
        content.AddAttribute(6, "type", "button");
        content.AddAttribute(7, "class", "btn btn-sm btn-primary px-1 d-flex");
        // Forwards clicks to the parent's onclick callback. If the parent binds no handler, the
        // click has no effect.
        content.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onclick));
        content.AddMarkupContent(9, "<div class=\"oi oi-plus mr-1\" aria-hidden=\"true\"></div>\r\n    ");
        content.AddContent(10, ChildContent);
        content.CloseElement();
      }));
      builder.CloseComponent();
    }

    #endregion
  }
}
