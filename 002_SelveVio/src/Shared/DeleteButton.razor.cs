/*
 * Renders a small trash-icon button inside a Bootstrap tooltip and forwards its clicks to the
 * onclick callback. When Visible is false, the button stays in the markup but gets the d-none
 * class, so it is hidden rather than removed.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Rendering;

namespace SelveVio.Components.Shared
{
  public class DeleteButton : ComponentBase
  {
    #region Public properties -----------------------------------------

    [Parameter]
    public EventCallback<MouseEventArgs> onclick { get; set; }

    [Parameter]
    public bool Visible { get; set; } = true;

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
      builder.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
      {
        content.OpenElement(5, "button");
        // With Visible true, an empty string is appended, which leaves a trailing space in the
        // class list. With Visible false, d-none is appended.
        content.AddAttribute(6, "class", "btn btn-sm oi oi-trash px-1 " + (Visible ? "" : "d-none"));
        content.AddAttribute(7, "aria-hidden", "true");
        content.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onclick));
        content.CloseElement();
      }));
      builder.CloseComponent();
    }

    #endregion
  }
}
