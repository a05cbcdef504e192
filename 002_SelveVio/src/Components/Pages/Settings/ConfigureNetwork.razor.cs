/*
 * Renders a network settings form, keeps editable copies of the stored network settings, and
 * writes them back when Apply is pressed. OnInitialized copies the interface flag, one wrapper per
 * stored adapter and the granted-subnet text out of AppSettings.Default.Network into component
 * state. The form binds only to that state, so settings stay untouched while the user edits. Any
 * input sets IsModified, which enables Apply. A valid submit runs SaveSettings, which copies the
 * state back, saves it, refreshes the adapters and disables Apply again.
 */
namespace SelveVio.Components.Pages.Settings;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;

public class ConfigureNetwork : ComponentBase
{
  protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
  {
    // The EditForm is given the live network settings object as its Model, but every input binds
    // to component properties; there is no validator component, so submit goes straight to
    // SaveSettings.
    builder.OpenComponent<Microsoft.AspNetCore.Components.Forms.EditForm>(0);
    builder.AddComponentParameter(1, "Model", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<object>(AppSettings.Default.Network));
    builder.AddComponentParameter(2, "OnValidSubmit", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Forms.EditContext>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Forms.EditContext>(this, new System.Action(SaveSettings))));
    builder.AddAttribute(3, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.Forms.EditContext>)((context) => (form) =>
    {
      form.OpenElement(4, "div");
      form.AddAttribute(5, "class", "form-group row");
      form.OpenElement(6, "div");
      form.AddAttribute(7, "class", "custom-control custom-checkbox");
      form.OpenComponent<Microsoft.AspNetCore.Components.Forms.InputCheckbox>(8);
      form.AddComponentParameter(9, "id", "UseSelectedInterfaces");
      form.AddComponentParameter(10, "class", "custom-control-input");
      // Passed as an extra attribute to the checkbox element, so any click marks the page modified
      // and enables Apply, on its own path beside the two-way binding below.
      form.AddComponentParameter(11, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, new System.Action<Microsoft.AspNetCore.Components.ChangeEventArgs>((e) => {
        SetModified();
      })));
      form.AddComponentParameter(12, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(UseSelectedInterfaces));
      // Value, ValueChanged and ValueExpression together make a two-way binding: a change writes
      // the new value into UseSelectedInterfaces and re-renders, which re-evaluates the per-row
      // disabled state.
      form.AddComponentParameter(13, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<bool>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<bool>(this, (value) => UseSelectedInterfaces = value, UseSelectedInterfaces))));
      form.AddComponentParameter(14, "ValueExpression", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<bool>>>((System.Linq.Expressions.Expression<System.Func<bool>>)(() => UseSelectedInterfaces)));
      form.CloseComponent();
      form.AddMarkupContent(15, "\r\n      ");
      form.AddMarkupContent(16, "<label for=\"UseSelectedInterfaces\" class=\"custom-control-label\">Use only selected interfaces below</label>");
      form.CloseElement();
      form.CloseElement();
      form.AddMarkupContent(17, "\r\n  <div class=\"form-group row\"></div>\r\n\r\n  ");
      form.OpenElement(18, "div");
      form.AddAttribute(19, "class", "form-group row");
      form.OpenElement(20, "table");
      form.AddAttribute(21, "class", "table-sm table-hover table-bordered table-light");
      form.AddAttribute(22, "width", "100%");
      form.AddMarkupContent(23, "<thead><tr class=\"table-primary\"><td scope=\"col\">Adapter name</td>\r\n          <td scope=\"col\">IP/Subnet</td>\r\n          <td scope=\"col\">Supported/Interface type</td></tr></thead>\r\n      ");
      form.OpenElement(24, "tbody");
      // Counts from 1, so rows get ids Selected_1, Selected_2 and so on, and each label's for
      // attribute pairs with its own checkbox.
      var index = 0;
      foreach (var networkAdapter in NetworkAdapters)
      {
        index++;
        var selectedId = $"Selected_{index}";
        // A row is greyed and locked if the master checkbox is off or the adapter is unsupported;
        // for example, master on but Supported false still gives disabled true.
        var disabled = !UseSelectedInterfaces || !networkAdapter.Adapter.Supported;
        var style = disabled ? "color:#6c757d" : "";
        // Unsupported adapters get no icon class, so only supported rows show a check mark beside
        // the interface type.
        var supportedClass = networkAdapter.Adapter.Supported ? "bi-check" : "";
        // Every row reuses the same sequence numbers, so on re-render rows are matched by their
        // position in NetworkAdapters.
        form.OpenElement(25, "tr");
        form.OpenElement(26, "td");
        form.OpenElement(27, "div");
        form.AddAttribute(28, "class", "custom-control custom-checkbox");
        form.OpenComponent<Microsoft.AspNetCore.Components.Forms.InputCheckbox>(29);
        form.AddComponentParameter(30, "id", selectedId);
        form.AddComponentParameter(31, "class", "custom-control-input");
        form.AddComponentParameter(32, "disabled", disabled);
        form.AddComponentParameter(33, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, new System.Action<Microsoft.AspNetCore.Components.ChangeEventArgs>((e) => {
          SetModified();
        })));
        form.AddComponentParameter(34, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(networkAdapter.Selected));
        // Writes only to the wrapper's Selected copy; the stored adapter changes only when
        // SaveSettings runs.
        form.AddComponentParameter(35, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<bool>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<bool>(this, (value) => networkAdapter.Selected = value, networkAdapter.Selected))));
        form.AddComponentParameter(36, "ValueExpression", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<bool>>>((System.Linq.Expressions.Expression<System.Func<bool>>)(() => networkAdapter.Selected)));
        form.CloseComponent();
        form.AddMarkupContent(37, "\r\n                  ");
        form.OpenElement(38, "label");
        form.AddAttribute(39, "for", selectedId);
        form.AddAttribute(40, "class", "custom-control-label");
        form.AddContent(41, networkAdapter.Adapter.Name);
        form.CloseElement();
        form.CloseElement();
        form.CloseElement();
        form.AddMarkupContent(42, "\r\n              ");
        form.OpenElement(43, "td");
        form.OpenElement(44, "label");
        form.AddAttribute(45, "style", style);
        form.AddContent(46, networkAdapter.Adapter.Subnets);
        form.CloseElement();
        form.CloseElement();
        form.AddMarkupContent(47, "\r\n              ");
        form.OpenElement(48, "td");
        form.OpenElement(49, "div");
        form.AddAttribute(50, "class", "custom-control custom-checkbox");
        form.OpenElement(51, "label");
        form.AddAttribute(52, "class", "custom-control-label " + supportedClass);
        form.AddAttribute(53, "style", style);
        form.AddContent(54, networkAdapter.Adapter.InterfaceType);
        form.CloseElement();
        form.CloseElement();
        form.CloseElement();
        form.CloseElement();
      }
      form.CloseElement();
      form.CloseElement();
      form.CloseElement();
      form.AddMarkupContent(55, "\r\n\r\n  ");
      form.OpenElement(56, "div");
      form.AddAttribute(57, "class", "form-group row my-4");
      form.OpenElement(58, "div");
      form.AddAttribute(59, "class", "custom-control custom-checkbox");
      form.AddMarkupContent(60, "<label for=\"edGrantedSubnets\" class=\"custom-control-label\">Allow access from remote subnets:</label>\r\n      ");
      form.OpenComponent<BlazorBootstrap.TextInput>(61);
      form.AddComponentParameter(62, "Id", "edGrantedSubnets");
      form.AddComponentParameter(63, "Class", "custom-control-input");
      form.AddComponentParameter(64, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, new System.Action<Microsoft.AspNetCore.Components.ChangeEventArgs>((e) => {
        SetModified();
      })));
      form.AddComponentParameter(65, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(GrantedSubnets));
      form.AddComponentParameter(66, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<string>(this, (value) => GrantedSubnets = value, GrantedSubnets))));
      form.AddComponentParameter(67, "ValueExpression", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<string>>>((System.Linq.Expressions.Expression<System.Func<string>>)(() => GrantedSubnets)));
      form.CloseComponent();
      form.AddMarkupContent(68, "\r\n      ");
      form.AddMarkupContent(69, "<small class=\"form-text text-muted\">Comma separated list; Only private ip ranges within 10.0.0.0/8, 172.16.0.0/12, 192.168.0.0/16</small>");
      form.CloseElement();
      form.CloseElement();
      form.AddMarkupContent(70, "\r\n\r\n  ");
      form.OpenElement(71, "button");
      form.AddAttribute(72, "class", "btn btn-primary");
      form.AddAttribute(73, "data-dismiss", "modal");
      form.AddAttribute(74, "type", "Submit");
      // Apply stays disabled until some input has set IsModified.
      form.AddAttribute(75, "disabled", DisableSave);
      form.AddContent(76, "Apply");
      form.CloseElement();
    }));
    // Stores the rendered EditForm instance in Form once the component has rendered.
    builder.AddComponentReferenceCapture(77, (value) => {
      Form = (Microsoft.AspNetCore.Components.Forms.EditForm)value;
    });
    builder.CloseComponent();
  }

  /// <summary>
  /// Holds null until the first render has captured the form reference.
  /// </summary>
  public EditForm Form { get; private set; } = null!;

  /// <summary>
  /// Working copy of the stored flag; bound to the master checkbox and written back only on save.
  /// </summary>
  public bool UseSelectedInterfaces { get; set; }


  /// <summary>
  /// Base class initialisation.
  /// </summary>
  protected override void OnInitialized()
  {
    // Runs once per component instance, so the adapter list is filled a single time and starts
    // from the saved state.
    var settings = AppSettings.Default.Network;

    UseSelectedInterfaces = settings.UseSelectedInterfaces;

    // Each wrapper starts with the adapter's stored Selected value and keeps a reference to the
    // adapter itself for saving.
    NetworkAdapters.AddRange(settings.Interfaces.Select(adapter => new NetworkAdapter(adapter.Selected, adapter)));

    GrantedSubnets = settings.XmlGrantedSubnets;

    base.OnInitialized();
  }

  /// <summary>
  /// Order matters: values are copied into the settings object before AppSettings.Save persists
  /// them, and the adapter refresh runs after the save.
  /// </summary>
  private void SaveSettings()
  {
    // Settings
    var settings = AppSettings.Default.Network;

    settings.UseSelectedInterfaces = UseSelectedInterfaces;

    // Pushes every row's checkbox state back onto the adapter it wraps, whether or not it changed.
    foreach (var adapter in NetworkAdapters)
    {
      // Check for potential change
      adapter.Adapter.Selected = adapter.Selected;
    }

    // The subnet text is stored exactly as typed.
    settings.XmlGrantedSubnets = GrantedSubnets;

    AppSettings.Save();

    // Put it into our settings
    settings.RefreshNetworkAdapters();

    // Clearing the flag disables Apply again until the next edit.
    IsModified = false;
  }

  /// <summary>
  /// One entry per configured interface, in settings order, which is also the table's row order.
  /// </summary>
  List<NetworkAdapter> NetworkAdapters = [];

  public string GrantedSubnets { get; set; } = "";

  private bool IsModified { get; set; }
  /// <summary>
  /// Bound to the button's disabled attribute, so it is true exactly while nothing has been edited.
  /// </summary>
  private bool DisableSave => !IsModified;

  private void SetModified()
  {
    IsModified = true;
  }

  /// <summary>
  /// Pairs a pending checkbox value with the adapter it belongs to, so edits can be made and
  /// dropped without touching the stored adapter.
  /// </summary>
  class NetworkAdapter(bool selected, AppSettings.NetworkSettings.Networkadapter adapter)
  {
    internal bool Selected = selected;
    internal AppSettings.NetworkSettings.Networkadapter Adapter = adapter;
  }


}
