/*
 * Renders a modal dialog for editing one FM40 car's settings and keeps the edited values.
 * OnParametersSet copies the Car parameter into the form's own properties. BuildForm renders
 * inputs bound to those properties and shows only the fields that suit the selected StreamType.
 * Apply writes the values onto a clone of the car and passes the clone to the injected model's
 * config. Validation attributes on the properties, including the shared static Validation method,
 * check values against the current StreamType; the helper methods wrap each input in a render
 * region so its inner sequence numbers can restart at zero.
 */
namespace SelveVio.Components.Pages.CarSettings;

using Signature = SelveVio.AppSettings.Signature;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Net.NetworkInformation;
using System.Web;
using SelveVio.Components.Shared;
using SelveVio.Models;
using SelveVio.Telemetry;


public class FM40CarSettings : ModalFormBase
{
    /// <summary>
    /// Renders the ModalForm shell with its caption and passes the markup built by BuildForm as its
    /// ChildContent.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ModalForm>(0);
        builder.AddComponentParameter(1, "Caption", "LTE65 Receiver");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)BuildForm);
        // Stores the rendered ModalForm instance in the inherited ModalForm property.
        builder.AddComponentReferenceCapture(3, form => ModalForm = (ModalForm)form);
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the form body. Outer sequence numbers are fixed per field, from 1 to 15, across all
    /// branches, so a field keeps its number whichever StreamType is selected and the renderer can
    /// match it between renders.
    /// </summary>
    private void BuildForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "form");

        AddLabeled(builder, 1, "Name", b =>
            AddTextInput(b, 0, "carName", "My Car", Name, value => Name = value, () => Name));

        AddLabeled(builder, 2, "Stream Type", b =>
        {
            b.OpenComponent<WDSDropdown<StreamType>>(0);
            b.AddComponentParameter(1, "value", StreamType);
            // Picking an item only updates StreamType; the branches below read that value on the
            // next render, which changes the fields shown.
            b.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<StreamType>(this, value => StreamType = value));
            b.AddAttribute(3, "ChildContent", (RenderFragment)(items =>
            {
                AddDropdownItem(items, 0, StreamType.IxdalinDataStream, "Ixdalin Data Stream");
                AddDropdownItem(items, 1, StreamType.UDPProxy, "UDP Proxy");
                AddDropdownItem(items, 2, StreamType.MCastProxy, "Multicast Proxy");
            }));
            b.CloseComponent();
        });

        if (StreamType == StreamType.IxdalinDataStream)
        {
            AddLabeled(builder, 3, "Project Key", b =>
            {
                AddTextInput(b, 0, "projectKey", null, ProjectKey, value => ProjectKey = value, () => ProjectKey);
                b.AddMarkupContent(1, "<small class=\"form-text text-muted\">Find this value in your Racecon project.</small>");
            });

            // ShowAutoIni is raised in OnParametersSet only when the car's first data source is a
            // websocket source.
            if (ShowAutoIni)
            {
                AddLabeled(builder, 4, "Use DCP Ini File", b =>
                {
                    b.OpenElement(0, "div");
                    b.AddAttribute(1, "class", "custom-control custom-checkbox");
                    b.OpenComponent<InputCheckbox>(2);
                    b.AddComponentParameter(3, "id", "AutoIniEnabled");
                    b.AddComponentParameter(4, "class", "custom-control-input");
                    b.AddComponentParameter(5, "Value", AutoIniEnabled);
                    b.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => AutoIniEnabled = value));
                    b.AddComponentParameter(7, "ValueExpression", (Expression<Func<bool>>)(() => AutoIniEnabled));
                    b.CloseComponent();
                    b.AddMarkupContent(8, "<label for=\"AutoIniEnabled\" class=\"custom-control-label\">Use DCP INI-file received via DirectLink.</label>");
                    b.CloseElement();
                });
            }

            // This is checked again on every render: ticking the auto-ini checkbox hides the
            // folder field once the websocket source has reported that ini content is available.
            if (IniFolderRequired)
            {
                AddLabeled(builder, 5, "Ini File Folder", b =>
                    AddTextInput(b, 0, "iniFolder", "<Folder containing the ini files for this car>", IniFolder,
                        value => IniFolder = value, () => IniFolder));
            }

            builder.OpenComponent<SetupsheetFilePath>(6);
            builder.AddComponentParameter(7, "FilePath", SetupsheetPath);
            builder.AddComponentParameter(8, "FilePathChanged", EventCallback.Factory.Create<string>(this, value => SetupsheetPath = value));
            builder.CloseComponent();

            // SignatureGroup gets the Signature instance that OnParametersSet built, and Apply
            // later assigns that same instance to the car.
            builder.OpenComponent<SignatureGroup>(9);
            builder.AddComponentParameter(10, "Protection", Protection);
            builder.CloseComponent();
        }

        if (StreamType == StreamType.UDPProxy)
        {
            AddLabeled(builder, 11, "UDP-Port", b =>
            {
                // The UDP port field and the multicast port field both bind to the single Port
                // property.
                AddPortInput(b, 0, "udpPort");
                b.AddMarkupContent(1, "<small>Enter the UDP port on which data is received.</small>");
            });
        }

        if (StreamType == StreamType.MCastProxy)
        {
            AddLabeled(builder, 12, "MCast-Addr", b =>
            {
                AddTextInput(b, 0, "mcastAddr", "<Multicast addr 227.x.x.x>", MCastAddr, value => MCastAddr = value, () => MCastAddr);
                b.AddMarkupContent(1, "<small>Enter the Multicast address on which data is received.</small>");
            });
            AddLabeled(builder, 13, "MCast-Port", b =>
            {
                AddPortInput(b, 0, "mcastPort");
                b.AddMarkupContent(1, "<small>Enter the Multicast port on which data is received.</small>");
            });
            AddLabeled(builder, 14, "Local-Addr", b =>
            {
                AddTextInput(b, 0, "localAddr", "<Interface IP>", LocalAddr, value => LocalAddr = value, () => LocalAddr);
                b.AddMarkupContent(1, "<small>Enter the local address/interface to bind the mutlicast receiver.</small>");
            });
        }

        // Both proxy modes show this field, which matches ForwardToRequired, so the field is
        // required only while it is visible.
        if (StreamType != StreamType.IxdalinDataStream)
        {
            AddLabeled(builder, 15, "Forward to", b =>
            {
                AddTextInput(b, 0, "forwardTo", "<hostname/ip>:<port>", ForwardTo, value => ForwardTo = value, () => ForwardTo);
                b.AddMarkupContent(1, "<small>You can enter multiple destination separated by commas.</small>");
            });
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Wraps content in an InputWithLabel. The region gives the content its own sequence number
    /// space, so callers can number its children from zero without clashing with the outer form's
    /// numbers.
    /// </summary>
    private static void AddLabeled(RenderTreeBuilder builder, int sequence, string label, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<InputWithLabel>(0);
        builder.AddComponentParameter(1, "Label", label);
        builder.AddAttribute(2, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders an InputText that writes back through setValue. valueExpression supplies the field
    /// identifier that Blazor input components use to attach validation messages to the property. A
    /// null placeholder leaves that attribute out.
    /// </summary>
    private void AddTextInput(RenderTreeBuilder builder, int sequence, string id, string? placeholder, string value,
        Action<string> setValue, Expression<Func<string>> valueExpression)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<InputText>(0);
        builder.AddComponentParameter(1, "id", id);
        builder.AddComponentParameter(2, "class", "form-control");
        if (placeholder != null)
            builder.AddComponentParameter(3, "placeholder", placeholder);
        builder.AddComponentParameter(4, "Value", value);
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        builder.AddComponentParameter(6, "ValueExpression", valueExpression);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// This always binds to Port, whatever id it is given.
    /// </summary>
    private void AddPortInput(RenderTreeBuilder builder, int sequence, string id)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<InputNumber<int>>(0);
        builder.AddComponentParameter(1, "id", id);
        builder.AddComponentParameter(2, "class", "form-control");
        builder.AddComponentParameter(3, "placeholder", "<port>");
        builder.AddComponentParameter(4, "Value", Port);
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<int>(this, value => Port = value));
        builder.AddComponentParameter(6, "ValueExpression", (Expression<Func<int>>)(() => Port));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The item's ChildContent ignores the value it receives and shows the fixed text.
    /// </summary>
    private static void AddDropdownItem(RenderTreeBuilder builder, int sequence, StreamType value, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<WDSDropdownListItem<StreamType>>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment<StreamType>)(_ => b => b.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    [Parameter, EditorRequired] public FM40Car? Car { get; set; }

    /// <summary>
    /// Loads the form from Car each time parameters are set, so Car must not be null. Fields the
    /// current StreamType does not use are reset; for example, a UDP proxy car gets an empty
    /// IniFolder, MCastAddr and LocalAddr.
    /// </summary>
    protected override void OnParametersSet()
    {
        Name = Car!.Name;
        ProjectKey = Car.ProjectKey;
        AutoIniEnabled = Car.EnableAutoIniFileContent;
        StreamType = Car.StreamType;
        SetupsheetPath = Car.SetupsheetFilePath;
        // Both flags start false and are raised only in the websocket branch below, so a proxy car
        // never shows the auto-ini checkbox.
        IniFileContentAvailable = false;
        ShowAutoIni = false;
        switch (StreamType)
        {
            case StreamType.UDPProxy:
            case StreamType.MCastProxy:
                ForwardTo = Car.ForwardTo;
                IniFolder = "";
                // If the first source is not UDP, Port, MCastAddr and LocalAddr keep the values
                // they already held, which are 0 and empty strings on a fresh form.
                if (Car.XmlDataSources.FirstOrDefault() is DataSourceUdp uds)
                {
                    Port = uds.Port;
                    MCastAddr = (StreamType == StreamType.MCastProxy) ? uds.MCastAddr : "";
                    LocalAddr = (StreamType == StreamType.MCastProxy) ? uds.LocalAddr : "";
                }
                break;
            default:
                IniFolder = Car.IniFolder;
                ForwardTo = "";
                // Like the proxy branch, only the first source is looked at; a UDP source appended
                // while the car was a proxy stays behind it.
                if (Car.XmlDataSources.FirstOrDefault() is DataSourceWebSocket wds)
                {
                    IniFileContentAvailable = wds.IniFileContentAvailable;
                    // BuildForm shows the checkbox only for a car with a websocket data source.
                    ShowAutoIni = true;
                }
                break;
        }
        // Protection shows the car's own flag, which only takes effect while the global setting is
        // enabled; hint and password are carried over either way.
        Protection = new Signature(Car.Protection.Enabled,
            Car.Protection.Hint, Car.Protection.Password);
        base.OnParametersSet();
    }

    /// <summary>
    /// Edits go to the object that Clone returns, and that object is then passed to AddCar. Name,
    /// project key, auto-ini flag, setup sheet path and stream type are written for every type.
    /// Protection and IniFolder are written only for the data stream, and ForwardTo and the UDP
    /// source only for the proxies, so the clone keeps its existing values for the rest.
    /// </summary>
    protected override void Apply()
    {
        var car = Car!.Clone();
        car.Name = Name;
        car.ProjectKey = ProjectKey;
        car.EnableAutoIniFileContent = AutoIniEnabled;
        car.SetupsheetFilePath = SetupsheetPath;
        car.StreamType = StreamType;
        switch (StreamType)
        {
            case StreamType.UDPProxy:
            case StreamType.MCastProxy:
                car.ForwardTo = ForwardTo;
                // Reuses the first data source when it is already UDP so its other settings
                // survive; otherwise a new UDP source is appended via AddDataSource, which leaves
                // any earlier sources in the list. AddDataSource copies the source, so it is
                // added only after its fields are set.
                var udpSource = car.XmlDataSources.FirstOrDefault() as DataSourceUdp;
                bool newSource = udpSource == null;
                if (newSource)
                    udpSource = new DataSourceUdp();
                // The cast keeps the low 16 bits, so any port inside the 1-65535 range checked by
                // Validation passes through unchanged; for example, 5000 stays 5000.
                udpSource.Port = (ushort)Port;
                udpSource.MCastAddr = (StreamType == StreamType.MCastProxy) ?
                    MCastAddr : "";
                udpSource.LocalAddr = (StreamType == StreamType.MCastProxy) ?
                    LocalAddr : "";
                if (newSource)
                    car.AddDataSource(udpSource);
                break;
            case StreamType.IxdalinDataStream:
                car.Protection = Protection;
                car.IniFolder = IniFolder;
                break;
        }
        Model!.Config.AddCar(car);
    }

    /// <summary>
    /// Copied from the websocket source in OnParametersSet; it feeds IniFolderRequired.
    /// </summary>
    private bool IniFileContentAvailable { get; set; }

    private bool ShowAutoIni { get; set; }

    public bool AutoIniEnabled { get; private set; }

    /// <summary>
    /// Example: with the data stream selected, ini content available and auto-ini enabled, both
    /// negations are false, so no folder is needed. Turning auto-ini off makes the folder required
    /// again.
    /// </summary>
    private bool IniFolderRequired => StreamType == StreamType.IxdalinDataStream && (!IniFileContentAvailable || !AutoIniEnabled);

    private bool ForwardToRequired => StreamType != StreamType.IxdalinDataStream;

    // Stream Type
    public StreamType StreamType { get; private set; }

    // UDP port number
    [CustomValidation(typeof(FM40CarSettings), nameof(Validation))]
    public int Port { get; private set; }
    /// <summary>
    /// Port, LocalAddr and MCastAddr all share this method. It ignores value, reads the property
    /// from the form instance, and chooses the check by StreamType and MemberName. Example: a UDP
    /// proxy with Port 0 fails, but the same form with an empty LocalAddr passes, because only Port
    /// is checked for that type.
    /// </summary>
    public static ValidationResult Validation(object? value, ValidationContext context)
    {
        var form = (FM40CarSettings)context.ObjectInstance;
        switch (form.StreamType)
        {
            case StreamType.IxdalinDataStream:
                return ValidationResult.Success!;
            case StreamType.UDPProxy:
                if (context.MemberName == nameof(FM40CarSettings.Port))
                {
                    if (form.Port is < 1 or > 65535)
                    {
                        return new ValidationResult("Enter the UDP port (1-65535) to listen for data.");
                    }
                }
                break;
            case StreamType.MCastProxy:
                switch (context.MemberName)
                {
                    case nameof(FM40CarSettings.LocalAddr):
                        // IsWhiteSpace is also true for an empty span, and a null string gives an
                        // empty span. So only blank input is rejected, and any typed address
                        // passes.
                        if ((form.LocalAddr).AsSpan().IsWhiteSpace()) // Allow for 0.0.0.0
                            return new ValidationResult("Enter the local address/interface to bind the multicast receiver.");
                        break;
                    case nameof(FM40CarSettings.MCastAddr):
                        if ((form.MCastAddr).AsSpan().IsWhiteSpace())
                            return new ValidationResult("Enter the multicast address to listen for data.");
                        break;
                    case nameof(FM40CarSettings.Port):
                        if (form.Port is < 1 or > 65535)
                            return new ValidationResult("Enter the Multicast port (1-65535) to listen for data.");
                        break;
                }
                break;
        }
        // This is reached for member names that no case checks, and for a StreamType outside the
        // three cases.
        return ValidationResult.Success!;
    }

    /// <summary>
    /// Apply uses this through Model!, which assumes the injection has filled it.
    /// </summary>
    [Inject] private SelveVioModel? Model { get; set; }

    // Car Name
    [Required(ErrorMessage = "Enter a unique name for the car.")]
    public string Name { get; private set; } = string.Empty;

    // FM40.ProjectKey
    [Required(ErrorMessage = "Please enter the ProjectKey to identify data packets.")]
    public string ProjectKey { get; private set; } = string.Empty;

    // FM40.Protection
    [ValidateSignature]
    public Signature Protection { get; private set; } = new Signature();

    // FM40.IniFile
    [RequiredIf(nameof(IniFolderRequired), ErrorMessage = "Enter the folder where WinDarab looks for " +
                                                          "the telemetry channel definition files.")]
    public string IniFolder { get; private set; } = "";
    
    // FM40.ForwardTo
    [RequiredIf(nameof(ForwardToRequired), ErrorMessage = "Enter the destination host/ip and port.")]
    public string ForwardTo { get; private set; } = "";

    // FM40.Setupsheet Path
    [CustomValidation(typeof(SetupsheetFilePath), nameof(SetupsheetFilePath.ValidateFilePath))]
    public string SetupsheetPath { get; private set; } = "";

    // UDP Driver Datasource: LocalAddr
    [CustomValidation(typeof(FM40CarSettings), nameof(Validation))]
    public string LocalAddr { get; private set; } = "";

    // UDP Driver Datasource: MCastAddr
    [CustomValidation(typeof(FM40CarSettings), nameof(Validation))]
    public string MCastAddr { get; private set; } = "";
}
