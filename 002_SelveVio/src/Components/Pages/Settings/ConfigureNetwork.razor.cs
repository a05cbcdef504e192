namespace SelveVio.Components.Pages.Settings;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;

/// <summary>
/// Settings page for which network interfaces are used and which remote subnets are granted. Edits
/// go into local copies and are written to AppSettings.Default.Network only when Apply is
/// submitted.
/// </summary>
public class ConfigureNetwork : ComponentBase
{
  protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
  {
    __builder.OpenComponent<Microsoft.AspNetCore.Components.Forms.EditForm>(0);
    // No validator component is added to this form, so OnValidSubmit fires on every submit. The
    // inputs bind to this component's own members, not to this model.
    __builder.AddComponentParameter(1, "Model", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<object>((object)AppSettings.Default.Network));
    __builder.AddComponentParameter(2, "OnValidSubmit", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Forms.EditContext>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Forms.EditContext>((object)this, new System.Action(SaveSettings))));
    __builder.AddAttribute(3, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.Forms.EditContext>)((context) => (__builder2) =>
    {
      __builder2.OpenElement(4, "div");
      __builder2.AddAttribute(5, "class", "form-group row");
      __builder2.OpenElement(6, "div");
      __builder2.AddAttribute(7, "class", "custom-control custom-checkbox");
      __builder2.OpenComponent<Microsoft.AspNetCore.Components.Forms.InputCheckbox>(8);
      __builder2.AddComponentParameter(9, "id", "UseSelectedInterfaces");
      __builder2.AddComponentParameter(10, "class", "custom-control-input");
      // Marks the page modified on every input event, so Apply enables as soon as the user touches
      // the control.
      __builder2.AddComponentParameter(11, "oninput", (object)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>((object)this, new System.Action<Microsoft.AspNetCore.Components.ChangeEventArgs>((e) => {
        SetModified();
      })));
      __builder2.AddComponentParameter(12, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(UseSelectedInterfaces));
      __builder2.AddComponentParameter(13, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<bool>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<bool>((object)this, (__value) => UseSelectedInterfaces = __value, UseSelectedInterfaces))));
      __builder2.AddComponentParameter(14, "ValueExpression", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<bool>>>((System.Linq.Expressions.Expression<System.Func<bool>>)(() => UseSelectedInterfaces)));
      __builder2.CloseComponent();
      __builder2.AddMarkupContent(15, "\r\n      ");
      __builder2.AddMarkupContent(16, "<label for=\"UseSelectedInterfaces\" class=\"custom-control-label\">Use only selected interfaces below</label>");
      __builder2.CloseElement();
      __builder2.CloseElement();
      __builder2.AddMarkupContent(17, "\r\n  <div class=\"form-group row\"></div>\r\n\r\n  ");
      __builder2.OpenElement(18, "div");
      __builder2.AddAttribute(19, "class", "form-group row");
      __builder2.OpenElement(20, "table");
      __builder2.AddAttribute(21, "class", "table-sm table-hover table-bordered table-light");
      __builder2.AddAttribute(22, "width", "100%");
      __builder2.AddMarkupContent(23, "<thead><tr class=\"table-primary\"><td scope=\"col\">Adapter name</td>\r\n          <td scope=\"col\">IP/Subnet</td>\r\n          <td scope=\"col\">Supported/Interface type</td></tr></thead>\r\n      ");
      __builder2.OpenElement(24, "tbody");
      // Row ids start at 1 and follow list order, e.g. Selected_1, Selected_2. Each label's "for"
      // points at its row's checkbox through the same id.
      var index = 0;
      foreach (var networkAdapter in NetworkAdapters)
      {
        index++;
        var selectedId = $"Selected_{index}";
        // A row is greyed and locked when the global switch is off or the adapter is unsupported.
        // Its pending Selected value is kept and still written back on save.
        var disabled = !UseSelectedInterfaces || !networkAdapter.Adapter.Supported;
        var style = disabled ? "color:#6c757d" : "";
        var supportedClass = networkAdapter.Adapter.Supported ? "bi-check" : "";
        // Every row reuses sequence numbers 25 to 54 and has no key, so rows are matched to
        // earlier renders by position.
        __builder2.OpenElement(25, "tr");
        __builder2.OpenElement(26, "td");
        __builder2.OpenElement(27, "div");
        __builder2.AddAttribute(28, "class", "custom-control custom-checkbox");
        __builder2.OpenComponent<Microsoft.AspNetCore.Components.Forms.InputCheckbox>(29);
        __builder2.AddComponentParameter(30, "id", selectedId);
        __builder2.AddComponentParameter(31, "class", "custom-control-input");
        __builder2.AddComponentParameter(32, "disabled", disabled);
        __builder2.AddComponentParameter(33, "oninput", (object)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>((object)this, new System.Action<Microsoft.AspNetCore.Components.ChangeEventArgs>((e) => {
          SetModified();
        })));
        __builder2.AddComponentParameter(34, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(networkAdapter.Selected));
        __builder2.AddComponentParameter(35, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<bool>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<bool>((object)this, (__value) => networkAdapter.Selected = __value, networkAdapter.Selected))));
        __builder2.AddComponentParameter(36, "ValueExpression", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<bool>>>((System.Linq.Expressions.Expression<System.Func<bool>>)(() => networkAdapter.Selected)));
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(37, "\r\n                  ");
        __builder2.OpenElement(38, "label");
        __builder2.AddAttribute(39, "for", selectedId);
        __builder2.AddAttribute(40, "class", "custom-control-label");
        __builder2.AddContent(41, networkAdapter.Adapter.Name);
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(42, "\r\n              ");
        __builder2.OpenElement(43, "td");
        __builder2.OpenElement(44, "label");
        __builder2.AddAttribute(45, "style", style);
        __builder2.AddContent(46, networkAdapter.Adapter.Subnets);
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(47, "\r\n              ");
        __builder2.OpenElement(48, "td");
        __builder2.OpenElement(49, "div");
        __builder2.AddAttribute(50, "class", "custom-control custom-checkbox");
        __builder2.OpenElement(51, "label");
        __builder2.AddAttribute(52, "class", "custom-control-label " + supportedClass);
        __builder2.AddAttribute(53, "style", style);
        __builder2.AddContent(54, (object)networkAdapter.Adapter.InterfaceType);
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.CloseElement();
      }
      __builder2.CloseElement();
      __builder2.CloseElement();
      __builder2.CloseElement();
      __builder2.AddMarkupContent(55, "\r\n\r\n  ");
      __builder2.OpenElement(56, "div");
      __builder2.AddAttribute(57, "class", "form-group row my-4");
      __builder2.OpenElement(58, "div");
      __builder2.AddAttribute(59, "class", "custom-control custom-checkbox");
      __builder2.AddMarkupContent(60, "<label for=\"edGrantedSubnets\" class=\"custom-control-label\">Allow access from remote subnets:</label>\r\n      ");
      __builder2.OpenComponent<BlazorBootstrap.TextInput>(61);
      __builder2.AddComponentParameter(62, "Id", "edGrantedSubnets");
      __builder2.AddComponentParameter(63, "Class", "custom-control-input");
      __builder2.AddComponentParameter(64, "oninput", (object)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>((object)this, new System.Action<Microsoft.AspNetCore.Components.ChangeEventArgs>((e) => {
        SetModified();
      })));
      __builder2.AddComponentParameter(65, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(GrantedSubnets));
      __builder2.AddComponentParameter(66, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<string>((object)this, (__value) => GrantedSubnets = __value, GrantedSubnets))));
      __builder2.AddComponentParameter(67, "ValueExpression", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<string>>>((System.Linq.Expressions.Expression<System.Func<string>>)(() => GrantedSubnets)));
      __builder2.CloseComponent();
      __builder2.AddMarkupContent(68, "\r\n      ");
      __builder2.AddMarkupContent(69, "<small class=\"form-text text-muted\">Comma separated list; Only private ip ranges within 10.0.0.0/8, 172.16.0.0/12, 192.168.0.0/16</small>");
      __builder2.CloseElement();
      __builder2.CloseElement();
      __builder2.AddMarkupContent(70, "\r\n\r\n  ");
      __builder2.OpenElement(71, "button");
      __builder2.AddAttribute(72, "class", "btn btn-primary");
      __builder2.AddAttribute(73, "data-dismiss", "modal");
      __builder2.AddAttribute(74, "type", "Submit");
      // Apply stays disabled until SetModified runs, and again after each save.
      __builder2.AddAttribute(75, "disabled", DisableSave);
      __builder2.AddContent(76, "Apply");
      __builder2.CloseElement();
    }));
    // Form is assigned only after the first render, so it is null before then despite the null!
    // initialiser.
    __builder.AddComponentReferenceCapture(77, (__value) => {
      Form = (Microsoft.AspNetCore.Components.Forms.EditForm)__value;
    });
    __builder.CloseComponent();
  }

  public EditForm Form { get; private set; } = null!;

  public bool UseSelectedInterfaces { get; set; }


  /// <summary>
  /// Base class initialisation.
  /// </summary>
  protected override void OnInitialized()
  {
    var settings = AppSettings.Default.Network;

    UseSelectedInterfaces = settings.UseSelectedInterfaces;

    // Each adapter's Selected flag is copied into a wrapper, so unsaved toggles leave the settings
    // object unchanged. The page fills the list only in OnInitialized, once per component
    // instance, so entries are not duplicated.
    NetworkAdapters.AddRange(settings.Interfaces.Select(adapter => new NetworkAdapter(adapter.Selected, adapter)));

    // The subnet list is carried as the raw stored string; this page does not split or check it.
    GrantedSubnets = settings.XmlGrantedSubnets;

    base.OnInitialized();
  }

  /// <summary>
  /// Writes the pending values into the settings, persists them, then refreshes the adapters.
  /// Clearing IsModified at the end disables Apply until the next edit.
  /// </summary>
  private void SaveSettings()
  {
    // Settings
    var settings = AppSettings.Default.Network;

    settings.UseSelectedInterfaces = UseSelectedInterfaces;

    // Only here do checkbox changes reach the settings adapters. Before Apply they live only in
    // the wrappers.
    foreach (var adapter in NetworkAdapters)
    {
      // Check for potential change
      adapter.Adapter.Selected = adapter.Selected;
    }

    settings.XmlGrantedSubnets = GrantedSubnets;

    AppSettings.Save();

    // Put it into our settings
    settings.RefreshNetworkAdapters();

    // Reset only after Save and refresh return, so an exception on either leaves Apply enabled.
    IsModified = false;
  }

  /// <summary>
  /// Holds one wrapper per settings interface, in the same order, which also fixes the row ids.
  /// </summary>
  List<NetworkAdapter> NetworkAdapters = [];

  public string GrantedSubnets { get; set; } = "";

  private bool IsModified { get; set; }
  /// <summary>
  /// Drives the button's disabled attribute; there is no other gate on submitting.
  /// </summary>
  private bool DisableSave => !IsModified;

  private void SetModified()
  {
    IsModified = true;
  }

  /// <summary>
  /// Pairs the pending selection with the settings adapter it came from, so the write-back in
  /// SaveSettings can find its target.
  /// </summary>
  class NetworkAdapter(bool selected, AppSettings.NetworkSettings.Networkadapter adapter)
  {
    internal bool Selected = selected;
    internal AppSettings.NetworkSettings.Networkadapter Adapter = adapter;
  }


}
