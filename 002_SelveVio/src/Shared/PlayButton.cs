/*
 * Renders a small icon button inside a Bootstrap tooltip that starts or stops a car's stream. A
 * click goes to the parent's onclick callback when one is bound. Otherwise the button toggles the
 * car itself, stopping it if started and starting it if not. The CSS class and the tooltip text
 * are read from Car.IsStarted on each render, and a null Car counts as stopped.
 */
using BlazorBootstrap;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SelveVio.Components.Shared;
public class PlayButton : ComponentBase
{
   [Parameter]
   public ICar Car { get; set; }

   [Parameter]
   public EventCallback<MouseEventArgs> onclick { get; set; }

   protected override void BuildRenderTree(RenderTreeBuilder builder)
   {
      builder.OpenComponent<Tooltip>(0);
      builder.AddAttribute(1, "Class", "d-inline-block");
      builder.AddAttribute(2, "Title", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(tooltipText));
      builder.AddAttribute(3, "role", "button");
      // The button is passed as the tooltip's ChildContent, so the tooltip wraps it and shows on
      // hover over the button.
      builder.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
      {
         content.OpenElement(5, "button");
         // For example, a started car yields "btn btn-sm oi btn-stop px-1", so the icon comes from
         // the btn-stop or btn-play class.
         content.AddAttribute(6, "class", "btn btn-sm oi " + btnCssClass + " px-1");
         content.AddAttribute(7, "aria-hidden", "true");
         content.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
         content.CloseElement();
      }));
      builder.CloseComponent();
   }

   void OnClick(MouseEventArgs args)
   {
      // A bound parent callback replaces the built-in toggle entirely, so the parent then decides
      // what the click does to the car.
      if (onclick.HasDelegate) {
         onclick.InvokeAsync(args);
      }
      else {
         if (Car.IsStarted) {
            Car.Stop();
         }
         else {
            Car.Start();
         }
      }
   }

   string btnCssClass
   {
      get {
         if (Car?.IsStarted ?? false) {
            return "btn-stop";
         }
         return "btn-play";
      }
   }

   string tooltipText
   {
      get {
         if (Car?.IsStarted ?? false) {
            return "Stop the stream";
         }
         return "Start the stream";
      }
   }
}
