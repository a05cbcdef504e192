/*
 * Renders a small gear-icon button inside a Bootstrap tooltip that shows Tooltip, and passes its
 * clicks to the parent through onclick.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Rendering;

namespace SelveVio.Components.Shared
{
  public class EditButton : ComponentBase
  {
    #region Public properties -----------------------------------------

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
      // The button is handed to the tooltip as its ChildContent, so the tooltip wraps the button
      // element.
      builder.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
      {
        content.OpenElement(5, "button");
        content.AddAttribute(6, "class", "btn btn-sm oi oi-cog px-1");
        content.AddAttribute(7, "aria-hidden", "true");
        // If the parent binds no handler, the click has no effect.
        content.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onclick));
        content.CloseElement();
      }));
      builder.CloseComponent();
    }

    #endregion
  }
}
