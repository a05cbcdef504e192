/*
 * Renders a proxy form whose four fields are copies of the stored proxy settings. OnInitialized
 * copies them from AppSettings.Default.Proxy into the component properties, the inputs bind to
 * those properties, and SaveProxySettings copies them back and calls AppSettings.Save when the
 * form is submitted. Edits do not touch the stored settings until a submit, so leaving the form
 * without submitting keeps the stored values. Every input's oninput handler calls SetModified,
 * which enables the Apply button; a save disables it again.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Forms;
using SelveVio.Settings;

namespace SelveVio.Pages;

public class ConfigureProxy : ComponentBase
{
  /// <summary>
  /// The integers passed to the builder are the renderer's sequence numbers for each source
  /// position, used to diff one render against the next. They must stay unique within this method
  /// and stable across renders, so a new element needs numbers that are not already in use.
  /// </summary>
  protected override void BuildRenderTree(RenderTreeBuilder __builder)
  {
    __builder.OpenComponent<EditForm>(0);
    // The form's model is the live proxy settings object, but every input below binds to this
    // component's own properties. Typed values therefore stay in those properties until
    // SaveProxySettings copies them over.
    __builder.AddAttribute(1, "Model", (object)AppSettings.Default.Proxy);
    // SaveProxySettings runs when the form is submitted and validation leaves no messages. No
    // validator component is added inside this form.
    __builder.AddAttribute(2, "OnValidSubmit", EventCallback.Factory.Create<EditContext>((object)this, SaveProxySettings));
    __builder.AddAttribute(3, "ChildContent", (RenderFragment<EditContext>)(context => __builder2 =>
      {
        __builder2.OpenElement(4, "div");
        __builder2.AddAttribute(5, "class", "form-group row");
        __builder2.OpenElement(6, "div");
        __builder2.AddAttribute(7, "class", "custom-control custom-checkbox");
        __builder2.OpenComponent<InputCheckbox>(8);
        __builder2.AddAttribute(9, "id", "UseSystemProxy");
        __builder2.AddAttribute(10, "class", "custom-control-input");
        // The form is marked modified on the browser's input event rather than through
        // ValueChanged, which only assigns the property. This handler and its copies on the other
        // inputs are what enable Apply.
        __builder2.AddAttribute(11, "oninput", (EventCallback<ChangeEventArgs>)EventCallback.Factory.Create<ChangeEventArgs>((object)this, (Action<ChangeEventArgs>)(e => SetModified())));
        // Value, ValueChanged and ValueExpression together form a two-way binding. ValueExpression
        // lets the input identify which field it edits for the form's EditContext.
        __builder2.AddAttribute(12, "Value", (object)UseSystemProxy);
        __builder2.AddAttribute(13, "ValueChanged", (object)EventCallback.Factory.Create<bool>((object)this, EventCallback.Factory.CreateInferred<bool>((object)this, __value => UseSystemProxy = __value, UseSystemProxy)));
        __builder2.AddAttribute(14, "ValueExpression", (object)(System.Linq.Expressions.Expression<Func<bool>>)(() => UseSystemProxy));
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(15, "\r\n      ");
        __builder2.AddMarkupContent(16, "<label for=\"UseSystemProxy\" class=\"custom-control-label\">Use system proxy for Raceconnect</label>");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(17, "\r\n  ");
        __builder2.OpenElement(18, "div");
        __builder2.AddAttribute(19, "class", "form-group row");
        __builder2.OpenElement(20, "label");
        __builder2.AddAttribute(21, "for", "ProxyUrl");
        __builder2.AddAttribute(22, "class", "col-lg-2 col-md-4 col-sm-3 col-form-label text-right");
        __builder2.AddContent(23, "Proxy URL:");
        __builder2.CloseElement();
        __builder2.AddMarkupContent(24, "\r\n    ");
        __builder2.OpenElement(25, "div");
        __builder2.AddAttribute(26, "class", "col-lg-10 col-md-9 col-sm-8");
        __builder2.OpenComponent<InputText>(27);
        __builder2.AddAttribute(28, "class", "form-control");
        __builder2.AddAttribute(29, "id", "ProxyUrl");
        __builder2.AddAttribute(30, "placeholder", "Proxy Url");
        __builder2.AddAttribute(31, "oninput", (EventCallback<ChangeEventArgs>)EventCallback.Factory.Create<ChangeEventArgs>((object)this, (Action<ChangeEventArgs>)(e => SetModified())));
        __builder2.AddAttribute(32, "Value", (object)ProxyUrl);
        __builder2.AddAttribute(33, "ValueChanged", (object)EventCallback.Factory.Create<string>((object)this, EventCallback.Factory.CreateInferred<string>((object)this, __value => ProxyUrl = __value, ProxyUrl)));
        __builder2.AddAttribute(34, "ValueExpression", (object)(System.Linq.Expressions.Expression<Func<string>>)(() => ProxyUrl));
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(35, "\r\n      ");
        __builder2.AddMarkupContent(36, "<small class=\"form-text text-muted\">If you need to use a proxy other than the System Proxy</small>");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(37, "\r\n  ");
        __builder2.AddMarkupContent(38, "<div class=\"form-group row\"><h6>\r\n      Authentication:\r\n      <small class=\"text-muted\">You will probably leave this area blank</small></h6></div>\r\n  ");
        __builder2.OpenElement(39, "div");
        __builder2.AddAttribute(40, "class", "form-group row");
        __builder2.OpenElement(41, "label");
        __builder2.AddAttribute(42, "for", "Username");
        __builder2.AddAttribute(43, "class", "col-lg-2 col-md-4 col-sm-3 col-form-label text-right");
        __builder2.AddContent(44, "Username:");
        __builder2.CloseElement();
        __builder2.AddMarkupContent(45, "\r\n    ");
        __builder2.OpenElement(46, "div");
        __builder2.AddAttribute(47, "class", "col-lg-5 col-md-5 col-sm-4");
        __builder2.OpenComponent<InputText>(48);
        __builder2.AddAttribute(49, "class", "form-control");
        __builder2.AddAttribute(50, "id", "Username");
        __builder2.AddAttribute(51, "placeholder", "Username");
        __builder2.AddAttribute(52, "oninput", (EventCallback<ChangeEventArgs>)EventCallback.Factory.Create<ChangeEventArgs>((object)this, (Action<ChangeEventArgs>)(e => SetModified())));
        __builder2.AddAttribute(53, "Value", (object)ProxyUser);
        __builder2.AddAttribute(54, "ValueChanged", (object)EventCallback.Factory.Create<string>((object)this, EventCallback.Factory.CreateInferred<string>((object)this, __value => ProxyUser = __value, ProxyUser)));
        __builder2.AddAttribute(55, "ValueExpression", (object)(System.Linq.Expressions.Expression<Func<string>>)(() => ProxyUser));
        __builder2.CloseComponent();
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(56, "\r\n  ");
        __builder2.OpenElement(57, "div");
        __builder2.AddAttribute(58, "class", "form-group row");
        __builder2.OpenElement(59, "label");
        __builder2.AddAttribute(60, "for", "Password");
        __builder2.AddAttribute(61, "class", "col-lg-2 col-md-4 col-sm-3 col-form-label text-right");
        __builder2.AddContent(62, "Password:");
        __builder2.CloseElement();
        __builder2.AddMarkupContent(63, "\r\n    ");
        __builder2.OpenElement(64, "div");
        __builder2.AddAttribute(65, "class", "col-lg-5 col-md-5 col-sm-4");
        __builder2.OpenComponent<InputText>(66);
        __builder2.AddAttribute(67, "class", "form-control");
        __builder2.AddAttribute(68, "id", "Password");
        __builder2.AddAttribute(69, "type", "password");
        // The password type masks the typed text, and new-password asks the browser not to fill in
        // a saved login password.
        __builder2.AddAttribute(70, "autocomplete", "new-password");
        __builder2.AddAttribute(71, "placeholder", "Password");
        __builder2.AddAttribute(72, "oninput", (EventCallback<ChangeEventArgs>)EventCallback.Factory.Create<ChangeEventArgs>((object)this, (Action<ChangeEventArgs>)(e => SetModified())));
        __builder2.AddAttribute(73, "Value", (object)ProxyPassword);
        __builder2.AddAttribute(74, "ValueChanged", (object)EventCallback.Factory.Create<string>((object)this, EventCallback.Factory.CreateInferred<string>((object)this, __value => ProxyPassword = __value, ProxyPassword)));
        __builder2.AddAttribute(75, "ValueExpression", (object)(System.Linq.Expressions.Expression<Func<string>>)(() => ProxyPassword));
        __builder2.CloseComponent();
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(76, "\r\n\r\n  ");
        __builder2.OpenElement(77, "button");
        __builder2.AddAttribute(78, "class", "btn btn-primary");
        __builder2.AddAttribute(79, "data-dismiss", "modal");
        __builder2.AddAttribute(80, "type", "Submit");
        // Blazor leaves out the disabled attribute when the value is false, so the button is
        // enabled exactly while IsModified is true. On first render IsModified is false, so Apply
        // stays disabled until an input event.
        __builder2.AddAttribute(81, "disabled", DisableSave);
        __builder2.AddContent(82, "Apply");
        __builder2.CloseElement();
      }));
    // Stores the rendered EditForm instance in Form. Form is null until the first render has
    // completed.
    __builder.AddComponentReferenceCapture(83, (object obj) => Form = (EditForm)obj);
    __builder.CloseComponent();
  }

  public EditForm Form { get; private set; }

  /// <summary>
  /// Edit buffers for the stored proxy values. They are filled once in OnInitialized and written
  /// back only in SaveProxySettings.
  /// </summary>
  public bool UseSystemProxy { get; set; }
  public string ProxyUrl { get; set; }
  public string ProxyUser { get; set; }
  public string ProxyPassword { get; set; }

  /// <summary>
  /// Copies the stored settings into the buffers before the first render. These are plain
  /// auto-properties, so loading them does not mark the form modified.
  /// </summary>
  protected override void OnInitialized()
  {
    ProxySettings proxy = AppSettings.Default.Proxy;
    UseSystemProxy = proxy.UseSystemProxy;
    ProxyUrl = proxy.Url;
    ProxyUser = proxy.Username;
    ProxyPassword = proxy.Password;
    base.OnInitialized();
  }

  /// <summary>
  /// Writes all four buffered values into the shared proxy settings object without comparing them
  /// to the stored ones, then persists them with AppSettings.Save. It then disables Apply by
  /// clearing IsModified. AppSettings.Default.Proxy is read again here, so the values go to
  /// whichever object the settings hold at save time.
  /// </summary>
  private void SaveProxySettings()
  {
    ProxySettings proxy = AppSettings.Default.Proxy;
    proxy.UseSystemProxy = UseSystemProxy;
    proxy.Url = ProxyUrl;
    proxy.Username = ProxyUser;
    proxy.Password = ProxyPassword;
    AppSettings.Save();
    IsModified = false;
  }

  /// <summary>
  /// False when the component is created, set true by SetModified and cleared after a save. Apply
  /// is enabled only while it is true.
  /// </summary>
  private bool IsModified { get; set; }
  private bool DisableSave => !IsModified;

  private void SetModified()
  {
    IsModified = true;
  }
}
