/*
 * Edits the password protection settings (enabled flag, hint, password) in an EditForm whose model
 * is the component itself. The DataAnnotationsValidator therefore checks the ValidateSignature
 * attribute on Protection. OnInitialized copies AppSettings.Default.Protection into a separate
 * Protection instance that the inputs bind to. On a valid submit, SaveSettings writes a new copy
 * back and calls AppSettings.Save, but only when some field differs. Any input event marks the
 * form modified, which enables the Apply button, and a save clears that flag again.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;

namespace SelveVio.Shared;
public class Signature : ComponentBase
{
   /// <summary>
   /// Set in OnInitialized, which runs before the first render, so the markup can read its members.
   /// </summary>
   [ValidateSignature]
   public AppSettings.Signature? Protection { get; set; }
   /// <summary>
   /// Assigned by the reference capture at the end of BuildRenderTree, so it stays null until the
   /// form has been rendered once.
   /// </summary>
   public EditForm? Form { get; private set; }

   protected override void BuildRenderTree(RenderTreeBuilder __builder)
   {
      __builder.OpenComponent<EditForm>(0);
      // Using this component as the model makes the validator inspect its properties, which is how
      // ValidateSignature on Protection gets checked.
      __builder.AddAttribute(1, "Model", RuntimeHelpers.TypeCheck<object>(this));
      // OnValidSubmit fires only after validation passes, so invalid settings never reach
      // SaveSettings.
      __builder.AddAttribute(2, "OnValidSubmit", RuntimeHelpers.TypeCheck<EventCallback<EditContext>>(
         EventCallback.Factory.Create<EditContext>(this, SaveSettings)));
      __builder.AddAttribute(3, "ChildContent", (RenderFragment<EditContext>)(context => __builder2 =>
      {
         __builder2.OpenComponent<DataAnnotationsValidator>(4);
         __builder2.CloseComponent();
         __builder2.AddMarkupContent(5, "\r\n  ");
         __builder2.OpenComponent<ValidationSummary>(6);
         __builder2.CloseComponent();
         __builder2.AddMarkupContent(7, "\r\n\r\n  ");

         __builder2.OpenElement(8, "div");
         __builder2.AddAttribute(9, "class", "form-group row");
         __builder2.OpenElement(10, "div");
         __builder2.AddAttribute(11, "class", "custom-control custom-checkbox");
         __builder2.OpenComponent<InputCheckbox>(12);
         __builder2.AddAttribute(13, "class", "custom-control-input");
         __builder2.AddAttribute(14, "id", "btnEnableProtection");
         // The oninput handler only flags the form as modified. The bound value itself is updated
         // through ValueChanged.
         __builder2.AddAttribute(15, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetModified()));
         __builder2.AddAttribute(16, "Value", RuntimeHelpers.TypeCheck<bool>(Protection.Enabled));
         __builder2.AddAttribute(17, "ValueChanged", RuntimeHelpers.TypeCheck<EventCallback<bool>>(
            EventCallback.Factory.Create<bool>(this,
               RuntimeHelpers.CreateInferredEventCallback(this, __value => Protection.Enabled = __value, Protection.Enabled))));
         __builder2.AddAttribute(18, "ValueExpression", RuntimeHelpers.TypeCheck<Expression<Func<bool>>>(() => Protection.Enabled));
         __builder2.CloseComponent();
         __builder2.AddMarkupContent(19, "\r\n      ");
         __builder2.AddMarkupContent(20, "<label for=\"btnEnableProtection\" class=\"custom-control-label\">Enable password protection</label>");
         __builder2.CloseElement();
         __builder2.CloseElement();

         // Recomputed on every render from the bound flag. Unchecking the box disables the hint
         // and password fields but keeps their values.
         bool isDisabled = !Protection.Enabled;

         __builder2.OpenElement(21, "div");
         __builder2.AddAttribute(22, "class", "form-group row");
         __builder2.OpenElement(23, "label");
         __builder2.AddAttribute(24, "for", "edSignatureHint");
         __builder2.AddAttribute(25, "class", "col-lg-2 col-md-4 col-sm-3 col-form-label text-right");
         __builder2.AddContent(26, "Password hint:");
         __builder2.CloseElement();
         __builder2.AddMarkupContent(27, "\r\n    ");
         __builder2.OpenElement(28, "div");
         __builder2.AddAttribute(29, "class", "col-lg-3 col-md-4 col-sm-6");
         __builder2.OpenComponent<InputText>(30);
         __builder2.AddAttribute(31, "class", "form-control");
         __builder2.AddAttribute(32, "id", "edSignatureHint");
         __builder2.AddAttribute(33, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetModified()));
         __builder2.AddAttribute(34, "disabled", isDisabled);
         __builder2.AddAttribute(35, "Value", RuntimeHelpers.TypeCheck<string>(Protection.Hint));
         __builder2.AddAttribute(36, "ValueChanged", RuntimeHelpers.TypeCheck<EventCallback<string>>(
            EventCallback.Factory.Create<string>(this,
               RuntimeHelpers.CreateInferredEventCallback(this, __value => Protection.Hint = __value, Protection.Hint))));
         __builder2.AddAttribute(37, "ValueExpression", RuntimeHelpers.TypeCheck<Expression<Func<string>>>(() => Protection.Hint));
         __builder2.CloseComponent();
         __builder2.AddMarkupContent(38, "\r\n      ");
         __builder2.AddMarkupContent(39, "<small class=\"form-text text-muted\">Enter a password hint which is used in WinDarab to enter the corresponding password.</small>");
         __builder2.CloseElement();
         __builder2.CloseElement();
         __builder2.AddMarkupContent(40, "\r\n\r\n  ");

         __builder2.OpenElement(41, "div");
         __builder2.AddAttribute(42, "class", "form-group row");
         __builder2.OpenElement(43, "label");
         __builder2.AddAttribute(44, "for", "edSignaturePwd");
         __builder2.AddAttribute(45, "class", "col-lg-2 col-md-4 col-sm-3 col-form-label text-right text-right");
         __builder2.AddContent(46, "Password:");
         __builder2.CloseElement();
         __builder2.AddMarkupContent(47, "\r\n    ");
         __builder2.OpenElement(48, "div");
         __builder2.AddAttribute(49, "class", "col-lg-3 col-md-4 col-sm-6");
         __builder2.OpenComponent<InputText>(50);
         __builder2.AddAttribute(51, "class", "form-control");
         // The password type masks the text, and new-password asks the browser not to fill in a
         // stored password.
         __builder2.AddAttribute(52, "type", "password");
         __builder2.AddAttribute(53, "autocomplete", "new-password");
         __builder2.AddAttribute(54, "id", "edSignaturePwd");
         __builder2.AddAttribute(55, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetModified()));
         __builder2.AddAttribute(56, "disabled", isDisabled);
         __builder2.AddAttribute(57, "Value", RuntimeHelpers.TypeCheck<string>(Protection.Password));
         __builder2.AddAttribute(58, "ValueChanged", RuntimeHelpers.TypeCheck<EventCallback<string>>(
            EventCallback.Factory.Create<string>(this,
               RuntimeHelpers.CreateInferredEventCallback(this, __value => Protection.Password = __value, Protection.Password))));
         __builder2.AddAttribute(59, "ValueExpression", RuntimeHelpers.TypeCheck<Expression<Func<string>>>(() => Protection.Password));
         __builder2.CloseComponent();
         __builder2.AddMarkupContent(60, "\r\n      ");
         __builder2.AddMarkupContent(61, "<small class=\"form-text text-muted\">Enter the password which has to be entered.</small>");
         __builder2.CloseElement();
         __builder2.CloseElement();
         __builder2.AddMarkupContent(62, "\r\n\r\n  ");

         __builder2.OpenElement(63, "button");
         __builder2.AddAttribute(64, "class", "btn btn-primary");
         // Bootstrap uses data-dismiss to close the enclosing modal when the button is clicked.
         __builder2.AddAttribute(65, "data-dismiss", "modal");
         __builder2.AddAttribute(66, "type", "Submit");
         // Disabled until some field raises oninput after the last save.
         __builder2.AddAttribute(67, "disabled", DisableSave);
         __builder2.AddContent(68, "Apply");
         __builder2.CloseElement();
      }));
      __builder.AddComponentReferenceCapture(69, __value => Form = (EditForm)__value);
      __builder.CloseComponent();
   }

   protected override void OnInitialized()
   {
      var protect = AppSettings.Default.Protection;
      // A separate copy, so form edits do not reach AppSettings.Default.Protection until a valid
      // submit saves them.
      Protection = new(protect.Enabled, protect.Hint, protect.Password);
      base.OnInitialized();
   }

   void SaveSettings()
   {
      var protect = AppSettings.Default.Protection;
      // Compared field by field. For example, if the hint goes from "a" to "ab" and back to "a",
      // nothing is written, yet IsModified is still cleared.
      if (protect.Enabled != Protection.Enabled ||
          protect.Hint != Protection.Hint ||
          protect.Password != Protection.Password) {
         // Update settings if changed; a copy, so the form keeps editing its own instance
         AppSettings.Default.Protection = new(Protection.Enabled, Protection.Hint, Protection.Password);
         AppSettings.Save();
      }

      // Cleared whether or not anything was saved, so Apply stays disabled until the next edit.
      IsModified = false;
   }

   bool IsModified { get; set; }

   bool DisableSave
   {
      get { return !IsModified; }
   }

   void SetModified()
   {
      IsModified = true;
   }
}
