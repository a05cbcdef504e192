/*
 * Renders a Blazor form for choosing which network adapters the app may use. Edits are staged and
 * only written back to the shared network settings on submit. OnInitialized copies the master flag
 * and each adapter's Selected flag into component state, and the checkboxes bind to those copies.
 * Any checkbox input marks the page modified, which enables Apply. A valid submit runs
 * SaveSettings, which copies the staged values back, saves, refreshes the adapters and clears the
 * modified flag.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;

namespace SelveVio.Pages
{
  public class ConfigureNetwork : ComponentBase
  {
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
      // The form's Model is the live settings object, but its inputs bind to the component's own
      // copies, so typing never changes settings before submit.
      builder.OpenComponent<EditForm>(0);
      builder.AddAttribute(1, "Model", (object)AppSettings.Default.Network);
      builder.AddAttribute(2, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveSettings));
      builder.AddAttribute(3, "ChildContent", (RenderFragment<EditContext>)(context => formBuilder =>
      {
        formBuilder.OpenElement(4, "div");
        formBuilder.AddAttribute(5, "class", "form-group row");
        formBuilder.OpenElement(6, "div");
        formBuilder.AddAttribute(7, "class", "custom-control custom-checkbox");
        formBuilder.OpenComponent<InputCheckbox>(8);
        formBuilder.AddAttribute(9, "id", "UseSelectedInterfaces");
        formBuilder.AddAttribute(10, "class", "custom-control-input");
        // oninput is passed to the rendered input element and runs alongside ValueChanged. It sets
        // IsModified for any toggle, so toggling a box back to its original value still leaves
        // Apply enabled.
        formBuilder.AddAttribute(11, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (Action<ChangeEventArgs>)(e => SetModified())));
        formBuilder.AddAttribute(12, "Value", UseSelectedInterfaces);
        formBuilder.AddAttribute(13, "ValueChanged", EventCallback.Factory.Create<bool>(this, (Action<bool>)(value => UseSelectedInterfaces = value)));
        formBuilder.AddAttribute(14, "ValueExpression", (Expression<Func<bool>>)(() => UseSelectedInterfaces));
        formBuilder.CloseComponent();
        formBuilder.AddMarkupContent(15, "\r\n      ");
        formBuilder.AddMarkupContent(16, "<label for=\"UseSelectedInterfaces\" class=\"custom-control-label\">Use only selected interfaces below</label>");
        formBuilder.CloseElement();
        formBuilder.CloseElement();
        formBuilder.AddMarkupContent(17, "\r\n  <div class=\"form-group row\"></div>\r\n\r\n  ");
        formBuilder.OpenElement(18, "div");
        formBuilder.AddAttribute(19, "class", "form-group row");
        formBuilder.OpenElement(20, "table");
        formBuilder.AddAttribute(21, "class", "table-sm table-hover table-bordered table-light");
        formBuilder.AddAttribute(22, "width", "100%");
        formBuilder.AddMarkupContent(23, "<thead><tr class=\"table-primary\"><td scope=\"col\">Adapter name</td>\r\n          <td scope=\"col\">IP/Subnet</td>\r\n          <td scope=\"col\">Supported/Interface type</td></tr></thead>\r\n      ");
        formBuilder.OpenElement(24, "tbody");
        // Row ids count from 1 because index is incremented before use, so the first adapter's
        // checkbox gets id Selected_1, which its label's for attribute matches.
        int index = 0;
        foreach (var networkAdapter in NetworkAdapters)
        {
          index++;
          string selectedId = $"Selected_{index}";
          string supportedId = $"Supported_{index}";
          // A row is greyed and its checkbox disabled unless the master flag is on and the adapter
          // is supported. For example, with UseSelectedInterfaces false every row is disabled;
          // with it true, only unsupported adapters are.
          bool isDisabled = !UseSelectedInterfaces || !networkAdapter.Adapter.Supported;
          string style = isDisabled ? "color:#6c757d" : "";
          string supportedIcon = networkAdapter.Adapter.Supported ? "bi-check" : "";

          // The same sequence numbers repeat on every loop pass, so each row produces an identical
          // render-tree shape.
          formBuilder.OpenElement(25, "tr");
          formBuilder.OpenElement(26, "td");
          formBuilder.OpenElement(27, "div");
          formBuilder.AddAttribute(28, "class", "custom-control custom-checkbox");
          formBuilder.OpenComponent<InputCheckbox>(29);
          formBuilder.AddAttribute(30, "id", selectedId);
          formBuilder.AddAttribute(31, "class", "custom-control-input");
          formBuilder.AddAttribute(32, "disabled", (object)isDisabled);
          formBuilder.AddAttribute(33, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (Action<ChangeEventArgs>)(e => SetModified())));
          formBuilder.AddAttribute(34, "Value", networkAdapter.Selected);
          // Writes to the staged copy, not Adapter.Selected. Each lambda captures that iteration's
          // own foreach variable, so every checkbox updates its own row.
          formBuilder.AddAttribute(35, "ValueChanged", EventCallback.Factory.Create<bool>(this, (Action<bool>)(value => networkAdapter.Selected = value)));
          formBuilder.AddAttribute(36, "ValueExpression", (Expression<Func<bool>>)(() => networkAdapter.Selected));
          formBuilder.CloseComponent();
          formBuilder.AddMarkupContent(37, "\r\n                  ");
          formBuilder.OpenElement(38, "label");
          formBuilder.AddAttribute(39, "for", selectedId);
          formBuilder.AddAttribute(40, "class", "custom-control-label");
          formBuilder.AddContent(41, networkAdapter.Adapter.Name);
          formBuilder.CloseElement();
          formBuilder.CloseElement();
          formBuilder.CloseElement();
          formBuilder.AddMarkupContent(42, "\r\n              ");
          formBuilder.OpenElement(43, "td");
          formBuilder.OpenElement(44, "label");
          formBuilder.AddAttribute(45, "style", style);
          formBuilder.AddContent(46, networkAdapter.Adapter.Subnets);
          formBuilder.CloseElement();
          formBuilder.CloseElement();
          formBuilder.AddMarkupContent(47, "\r\n              ");
          formBuilder.OpenElement(48, "td");
          formBuilder.OpenElement(49, "div");
          formBuilder.AddAttribute(50, "class", "custom-control custom-checkbox");
          formBuilder.OpenElement(51, "label");
          formBuilder.AddAttribute(52, "class", "custom-control-label " + supportedIcon);
          formBuilder.AddAttribute(53, "style", style);
          formBuilder.AddContent(54, (object)networkAdapter.Adapter.InterfaceType);
          formBuilder.CloseElement();
          formBuilder.CloseElement();
          formBuilder.CloseElement();
          formBuilder.CloseElement();
        }
        formBuilder.CloseElement();
        formBuilder.CloseElement();
        formBuilder.CloseElement();
        formBuilder.AddMarkupContent(55, "\r\n\r\n  ");
        formBuilder.OpenElement(56, "button");
        formBuilder.AddAttribute(57, "class", "btn btn-primary");
        formBuilder.AddAttribute(58, "data-dismiss", "modal");
        formBuilder.AddAttribute(59, "type", "Submit");
        // Apply stays disabled until some checkbox has fired oninput since the page loaded or was
        // last saved.
        formBuilder.AddAttribute(60, "disabled", DisableSave);
        formBuilder.AddContent(61, "Apply");
        formBuilder.CloseElement();
      }));
      // Form is assigned after the EditForm renders, so it is null before the first render.
      builder.AddComponentReferenceCapture(62, value => Form = (EditForm)value);
      builder.CloseComponent();
    }

    public Microsoft.AspNetCore.Components.Forms.EditForm? Form { get; private set; }

    public bool UseSelectedInterfaces { get; set; }

    /// <summary>
    /// Filled once in OnInitialized in the order of settings.Interfaces, which sets both the row
    /// order and the numeric ids.
    /// </summary>
    private List<NetworkAdapter> NetworkAdapters = new();

    protected override void OnInitialized()
    {
      var settings = AppSettings.Default.Network;
      UseSelectedInterfaces = settings.UseSelectedInterfaces;

      // Each adapter is wrapped with a separate Selected flag, so cancelling by navigating away
      // leaves the settings untouched.
      NetworkAdapters.AddRange(settings.Interfaces.Select(adapter => new NetworkAdapter {
        Selected = adapter.Selected,
        Adapter = adapter,
      }));

      base.OnInitialized();
    }

    /// <summary>
    /// Reached only through OnValidSubmit. Staged values are copied onto the settings objects
    /// before AppSettings.Save, so the save includes them.
    /// </summary>
    private void SaveSettings()
    {
      var settings = AppSettings.Default.Network;
      settings.UseSelectedInterfaces = UseSelectedInterfaces;
      foreach (var item in NetworkAdapters)
      {
        item.Adapter.Selected = item.Selected;
      }
      AppSettings.Save();
      settings.RefreshNetworkAdapters();
      // Clearing the flag disables Apply again until the next checkbox input.
      IsModified = false;
    }

    private bool IsModified { get; set; }
    private bool DisableSave => !IsModified;

    private void SetModified()
    {
      IsModified = true;
    }

    /// <summary>
    /// Pairs a settings adapter entry with the pending selection shown in its row.
    /// </summary>
    private class NetworkAdapter
    {
      public bool Selected;
      public AppSettings.NetworkSettings.Networkadapter Adapter;
    }
  }
}
