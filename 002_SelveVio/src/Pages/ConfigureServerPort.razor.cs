/*
 * Renders a card for choosing the TCP/UDP port the server listens on and three network options,
 * and shows a warning while the injected Service reports its ports as invalid. OnInitialized loads
 * the stored values into private backing fields and maps the port to a radio choice. The wrapping
 * properties call SetModified when assigned, which enables Apply. SaveSettings turns the radio
 * choice back into a port number, writes the four values into AppSettings.Default, and saves only
 * when at least one differs from what is stored.
 */
using System;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Forms;
using SelveVio.Settings;

namespace SelveVio.Pages;

public class ConfigureServerPort : ComponentBase
{
  /// <summary>
  /// Sequence numbers here follow the same rule as in any hand-built render tree: each must be
  /// unique in this method and stable between renders.
  /// </summary>
  protected override void BuildRenderTree(RenderTreeBuilder __builder)
  {
    __builder.OpenElement(0, "div");
    __builder.AddAttribute(1, "class", "card mt-4");
    __builder.OpenElement(2, "div");
    __builder.AddAttribute(3, "class", "card-header alert-primary");
    // ServicePortsValid is read on each render, so the warning icon appears or disappears only
    // when this component re-renders.
    if (!Service.ServicePortsValid)
      __builder.AddMarkupContent(4, "<i class=\"bi bi-exclamation-triangle-fill h4 \" style=\"color:red\"></i>");
    __builder.AddMarkupContent(5, "    TCP/UDP Server Ports\r\n  ");
    __builder.CloseElement();
    __builder.AddMarkupContent(6, "\r\n  ");
    __builder.OpenElement(7, "div");
    __builder.AddAttribute(8, "class", "card-body");
    __builder.OpenComponent<EditForm>(9);
    // The model is the live network settings object, while the inputs bind to this component's
    // properties. Stored values change only in SaveSettings.
    __builder.AddAttribute(10, "Model", (object)AppSettings.Default.Network);
    __builder.AddAttribute(11, "OnValidSubmit", EventCallback.Factory.Create<EditContext>((object)this, SaveSettings));
    __builder.AddAttribute(12, "ChildContent", (RenderFragment<EditContext>)(context => __builder2 =>
      {
        __builder2.OpenElement(13, "div");
        __builder2.AddAttribute(14, "class", "row");
        __builder2.OpenElement(15, "div");
        __builder2.AddAttribute(16, "class", "col-6");
        __builder2.AddMarkupContent(17, "<div class=\"form-group row\">\r\n            Select the server port SelveVio is listening for clients\r\n          </div>\r\n          ");
        __builder2.OpenElement(18, "div");
        __builder2.AddAttribute(19, "class", "form-group row");
        __builder2.OpenElement(20, "div");
        __builder2.AddAttribute(21, "class", "custom-control");
        __builder2.OpenComponent<InputRadioGroup<int>>(22);
        __builder2.AddAttribute(23, "Name", "ServerPort");
        // The radio group holds a choice index of 0, 1 or 2, not a port. SaveSettings maps choices
        // 0 and 1 to fixed ports.
        __builder2.AddAttribute(24, "Value", (object)ServerPortSelection);
        __builder2.AddAttribute(25, "ValueChanged", (object)EventCallback.Factory.Create<int>((object)this, EventCallback.Factory.CreateInferred<int>((object)this, __value => ServerPortSelection = __value, ServerPortSelection)));
        __builder2.AddAttribute(26, "ValueExpression", (object)(Expression<Func<int>>)(() => ServerPortSelection));
        __builder2.AddAttribute(27, "ChildContent", (RenderFragment)(__builder3 =>
        {
          __builder3.OpenComponent<InputRadio<int>>(28);
          __builder3.AddAttribute(29, "id", "ServerPortPrimary");
          // The choice values 0, 1 and 2 must match the cases in OnInitialized, SaveSettings and
          // DisableOther.
          __builder3.AddAttribute(30, "Value", (object)0);
          __builder3.CloseComponent();
          __builder3.AddContent(31, " Primary/Default port (TCP/UDP ");
          // These displayed port numbers are literals that also appear in OnInitialized and
          // SaveSettings. Changing a port means changing it in all three places.
          __builder3.AddContent(32, 6000);
          __builder3.AddMarkupContent(33, ")<br>\r\n                ");
          __builder3.OpenComponent<InputRadio<int>>(34);
          __builder3.AddAttribute(35, "id", "ServerPortSecondary");
          __builder3.AddAttribute(36, "Value", (object)1);
          __builder3.AddAttribute(37, "class", "custom-radio");
          __builder3.CloseComponent();
          __builder3.AddContent(38, " Secondary port (TCP/UDP ");
          __builder3.AddContent(39, 6065);
          __builder3.AddMarkupContent(40, ")<br>\r\n                ");
          __builder3.OpenComponent<InputRadio<int>>(41);
          __builder3.AddAttribute(42, "id", "ServerPortOther");
          __builder3.AddAttribute(43, "Value", (object)2);
          __builder3.AddAttribute(44, "class", "custom-radio");
          __builder3.CloseComponent();
          __builder3.AddMarkupContent(45, " Other port:\r\n                ");
          __builder3.OpenComponent<InputNumber<int>>(46);
          __builder3.AddAttribute(47, "id", "edServerPort");
          __builder3.AddAttribute(48, "style", "width:80px");
          // The number box is disabled unless choice 2 is selected, but it still shows ServerPort.
          // With the Primary choice it keeps showing the old number until Apply sets ServerPort to
          // 6000.
          __builder3.AddAttribute(49, "disabled", (object)DisableOther);
          __builder3.AddAttribute(50, "Value", (object)ServerPort);
          __builder3.AddAttribute(51, "ValueChanged", (object)EventCallback.Factory.Create<int>((object)this, EventCallback.Factory.CreateInferred<int>((object)this, __value => ServerPort = __value, ServerPort)));
          __builder3.AddAttribute(52, "ValueExpression", (object)(Expression<Func<int>>)(() => ServerPort));
          __builder3.CloseComponent();
        }));
        __builder2.CloseComponent();
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(53, "\r\n        ");
        __builder2.OpenElement(54, "div");
        __builder2.AddAttribute(55, "class", "col-6");
        __builder2.AddMarkupContent(56, "<div class=\"form-group row\">\r\n            Experimental settings\r\n          </div>\r\n          ");
        __builder2.OpenElement(57, "div");
        __builder2.AddAttribute(58, "class", "form-group");
        __builder2.OpenComponent<InputCheckbox>(59);
        // This page has no oninput handlers; the property setters call SetModified themselves
        // whenever ValueChanged assigns them.
        __builder2.AddAttribute(60, "Value", (object)UseUDPBroadcast);
        __builder2.AddAttribute(61, "ValueChanged", (object)EventCallback.Factory.Create<bool>((object)this, EventCallback.Factory.CreateInferred<bool>((object)this, __value => UseUDPBroadcast = __value, UseUDPBroadcast)));
        __builder2.AddAttribute(62, "ValueExpression", (object)(Expression<Func<bool>>)(() => UseUDPBroadcast));
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(63, " Use UDP broadcast (default: yes)<br>\r\n            ");
        __builder2.OpenComponent<InputCheckbox>(64);
        __builder2.AddAttribute(65, "Value", (object)UseAsyncCalls);
        __builder2.AddAttribute(66, "ValueChanged", (object)EventCallback.Factory.Create<bool>((object)this, EventCallback.Factory.CreateInferred<bool>((object)this, __value => UseAsyncCalls = __value, UseAsyncCalls)));
        __builder2.AddAttribute(67, "ValueExpression", (object)(Expression<Func<bool>>)(() => UseAsyncCalls));
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(68, " Use asynchronous calls (default: no)<br>\r\n            ");
        __builder2.OpenComponent<InputCheckbox>(69);
        __builder2.AddAttribute(70, "Value", (object)ResendWithUDP);
        __builder2.AddAttribute(71, "ValueChanged", (object)EventCallback.Factory.Create<bool>((object)this, EventCallback.Factory.CreateInferred<bool>((object)this, __value => ResendWithUDP = __value, ResendWithUDP)));
        __builder2.AddAttribute(72, "ValueExpression", (object)(Expression<Func<bool>>)(() => ResendWithUDP));
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(73, " Resend real time data via UDP (default: no)<br>");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.CloseElement();
        // The explanatory message uses the same ServicePortsValid check as the header icon, so
        // both appear together.
        if (!Service.ServicePortsValid)
          __builder2.AddMarkupContent(74, "<div class=\"form-group row\"><div class=\"custom-control\"><table><tr><td><i class=\"bi bi-exclamation-triangle-fill h4 \" style=\"color:red\"></i></td>\r\n                <td width=\"8\"></td>\r\n                <td>\r\n                  SelveVio couldn't open the configured TCP/UDP ports.<br>\r\n                  Probably the port(s) is used by another application.\r\n                </td></tr></table></div></div>");
        __builder2.OpenElement(75, "button");
        __builder2.AddAttribute(76, "class", "btn btn-primary");
        __builder2.AddAttribute(77, "data-dismiss", "modal");
        __builder2.AddAttribute(78, "type", "Submit");
        // The button is enabled only while IsModified is true, because a false value drops the
        // disabled attribute.
        __builder2.AddAttribute(79, "disabled", DisableSave);
        __builder2.AddContent(80, "Apply");
        __builder2.CloseElement();
      }));
    // Form is assigned after the first render and stays null before that.
    __builder.AddComponentReferenceCapture(81, (object obj) => Form = (EditForm)obj);
    __builder.CloseComponent();
    __builder.CloseElement();
    __builder.CloseElement();
  }

  public EditForm Form { get; private set; }

  /// <summary>
  /// Loads the stored values into the backing fields directly, so loading bypasses the setters that
  /// would call SetModified. ServerPortSelection is set through its setter, which marks the form
  /// modified whenever the value changes from its default of 0.
  /// </summary>
  protected override void OnInitialized()
  {
    _ServerPort = AppSettings.Default.ServerPort;
    _UseUDPBroadcast = AppSettings.Default.Network.UseUDPBroadcast;
    _UseAsyncCalls = AppSettings.Default.Network.UseAsyncCalls;
    _ResendWithUDP = AppSettings.Default.Network.ResendWithUDP;
    // 6000 maps to choice 0 and 6065 to choice 1. Any other port, such as 7000, maps to choice 2
    // and stays in the number box.
    switch (ServerPort)
    {
      case 6000:
        ServerPortSelection = 0;
        break;
      case 6065:
        ServerPortSelection = 1;
        break;
      default:
        ServerPortSelection = 2;
        break;
    }
    // Clears the flag that the ServerPortSelection setter may have set. For example, a stored port
    // of 6065 changes the selection from 0 to 1 and would otherwise start the form with Apply
    // enabled.
    IsModified = false;
    base.OnInitialized();
  }

  /// <summary>
  /// Turns the choice into a port: 0 gives 6000, 1 gives 6065, and 2 keeps the number typed in the
  /// box. Example: stored 6000 and choice 1 give ServerPort 6065, which differs, so all four values
  /// are written and saved.
  /// </summary>
  private void SaveSettings()
  {
    // There is no case for 2, so that choice leaves ServerPort as the user typed it.
    switch (ServerPortSelection)
    {
      case 0:
        ServerPort = 6000;
        break;
      case 1:
        ServerPort = 6065;
        break;
    }
    // Saves only when at least one of the four values differs from the stored one. Apply with no
    // real change therefore does not call AppSettings.Save.
    if (AppSettings.Default.ServerPort != ServerPort || AppSettings.Default.Network.UseUDPBroadcast != UseUDPBroadcast || AppSettings.Default.Network.UseAsyncCalls != UseAsyncCalls || AppSettings.Default.Network.ResendWithUDP != ResendWithUDP)
    {
      AppSettings.Default.ServerPort = ServerPort;
      AppSettings.Default.Network.UseUDPBroadcast = UseUDPBroadcast;
      AppSettings.Default.Network.UseAsyncCalls = UseAsyncCalls;
      AppSettings.Default.Network.ResendWithUDP = ResendWithUDP;
      AppSettings.Save();
    }
    // Assigning ServerPort above may call SetModified, so the flag is cleared last to leave Apply
    // disabled after a submit.
    IsModified = false;
  }

  private bool IsModified { get; set; }
  private bool DisableSave => !IsModified;

  /// <summary>
  /// Called by every setter below. Whether Apply is enabled depends only on the flag set here.
  /// </summary>
  private int SetModified()
  {
    IsModified = true;
    return 0;
  }

  /// <summary>
  /// The setter marks the form modified only on a real change, so assigning the current choice
  /// again does not enable Apply.
  /// </summary>
  private int ServerPortSelection
  {
    get
    {
      return _ServerPortSelection;
    }
    set
    {
      if (_ServerPortSelection != value)
      {
        _ServerPortSelection = value;
        SetModified();
      }
    }
  }

  private int _ServerPortSelection;

  /// <summary>
  /// Like ServerPortSelection, this setter calls SetModified only when the number actually changes.
  /// This applies both to typing in the box and to SaveSettings assigning a fixed port.
  /// </summary>
  private int ServerPort
  {
    get
    {
      return _ServerPort;
    }
    set
    {
      if (_ServerPort != value)
      {
        _ServerPort = value;
        SetModified();
      }
    }
  }

  /// <summary>
  /// Initialised from the stored port when the component is created. OnInitialized reads the stored
  /// port again into this field.
  /// </summary>
  private int _ServerPort = AppSettings.Default.ServerPort;

  /// <summary>
  /// True for choices 0 and 1, which disables the number box so that only choice 2 takes a typed
  /// port.
  /// </summary>
  private bool DisableOther => ServerPortSelection != 2;

  /// <summary>
  /// Unlike the port properties, this setter and the two that follow call SetModified on every
  /// assignment, even when the value stays the same.
  /// </summary>
  private bool UseUDPBroadcast
  {
    get
    {
      return _UseUDPBroadcast;
    }
    set
    {
      _UseUDPBroadcast = value;
      SetModified();
    }
  }

  private bool _UseUDPBroadcast;

  private bool UseAsyncCalls
  {
    get
    {
      return _UseAsyncCalls;
    }
    set
    {
      _UseAsyncCalls = value;
      SetModified();
    }
  }

  private bool _UseAsyncCalls;

  private bool ResendWithUDP
  {
    get
    {
      return _ResendWithUDP;
    }
    set
    {
      _ResendWithUDP = value;
      SetModified();
    }
  }

  private bool _ResendWithUDP;

  /// <summary>
  /// Supplied by dependency injection before OnInitialized runs. Its ServicePortsValid flag decides
  /// whether the warning icon and message are shown.
  /// </summary>
  [Inject]
  private Service Service { get; set; }
}
