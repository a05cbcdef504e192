/*
 * Renders a modal settings form for one TELLEZA car and hands the edited values to the injected
 * model. OnParametersSet copies the car's name, network endpoint, config folder, setup sheet path,
 * protection and distribution channels into this component's own properties, which the form inputs
 * bind to. BuildRenderTree wraps those inputs in a ModalForm and keeps a reference to it. Apply
 * builds a clone of the car from the edited properties, drops incomplete channel rows and passes
 * the clone to Model.Config.AddCar. Validation attributes on the bound properties check the input,
 * including a static port check that reads the car's link type.
 */
using Signature = SelveVio.AppSettings.Signature;
using BlazorBootstrap;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using SelveVio.Components.Shared;
using SelveVio.TELLEZA;
using SelveVio.Models;

namespace SelveVio.Components.Pages.CarSettings
{
  public class TELLEZACarSettings : ModalFormBase
  {
    /// <summary>
    /// Opens a ModalForm whose body is drawn by BuildFormContent, passed as a RenderFragment so it
    /// runs when the modal renders its child content. The reference capture stores the rendered
    /// ModalForm instance in the inherited ModalForm property.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
      builder.OpenComponent<ModalForm>(0);
      builder.AddComponentParameter(1, "Caption", "Logging Stream - Settings");
      builder.AddAttribute(2, "ChildContent", (RenderFragment)BuildFormContent);
      builder.AddComponentReferenceCapture(98, component => ModalForm = (ModalForm)component);
      builder.CloseComponent();
    }

    /// <summary>
    /// Each field row follows one pattern: a form-group row with a label column and an input
    /// column. Inputs get Value, ValueChanged and ValueExpression together. Blazor input components
    /// need ValueExpression to find the field for validation messages, and ValueChanged writes each
    /// edit back to the property so the next render shows it.
    /// </summary>
    private void BuildFormContent(RenderTreeBuilder builder)
    {
      // Name
      builder.OpenElement(3, "div");
      builder.AddAttribute(4, "class", "form-group row");
      builder.OpenElement(5, "label");
      builder.AddAttribute(6, "class", "col-sm-3 col-form-label text-right");
      builder.AddContent(7, "Name:");
      builder.CloseElement();
      builder.AddMarkupContent(8, "\r\n    ");
      builder.OpenElement(9, "div");
      builder.AddAttribute(10, "class", "col-sm-8");
      builder.OpenComponent<InputText>(11);
      builder.AddComponentParameter(12, "id", "name");
      builder.AddComponentParameter(13, "class", "form-control");
      builder.AddComponentParameter(14, "Value", Name);
      builder.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { Name = value; }));
      builder.AddComponentParameter(16, "ValueExpression", (Expression<Func<string>>)(() => Name));
      builder.CloseComponent();
      builder.CloseElement();
      builder.CloseElement();

      // IP and port only apply when the stream is received over UDP, not over a direct link.
      if (!Car.IsDirectLink)
      {
        // Listen on IP
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "form-group row");
        builder.OpenElement(19, "label");
        builder.AddAttribute(20, "class", "col-sm-3 col-form-label text-right");
        builder.AddContent(21, "Listen on IP:");
        builder.CloseElement();
        builder.AddMarkupContent(22, "\r\n      ");
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "col-sm-8");
        builder.OpenComponent<InputText>(25);
        builder.AddComponentParameter(26, "id", "listenOnIP");
        builder.AddComponentParameter(27, "class", "form-control");
        builder.AddComponentParameter(28, "Value", ListenOnIP);
        builder.AddComponentParameter(29, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { ListenOnIP = value; }));
        builder.AddComponentParameter(30, "ValueExpression", (Expression<Func<string>>)(() => ListenOnIP));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        // Listen on Port
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "form-group row");
        builder.OpenElement(33, "label");
        builder.AddAttribute(34, "class", "col-sm-3 col-form-label text-right");
        builder.AddContent(35, "Listen on Port:");
        builder.CloseElement();
        builder.AddMarkupContent(36, "\r\n      ");
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "col-sm-8");
        // InputNumber<int> parses the text box into an int, so ListenOnPort only ever holds a
        // parsed integer and the range check is left to ValidateListenOnPort.
        builder.OpenComponent<InputNumber<int>>(39);
        builder.AddComponentParameter(40, "id", "listenOnPort");
        builder.AddComponentParameter(41, "class", "form-control");
        builder.AddComponentParameter(42, "Value", ListenOnPort);
        builder.AddComponentParameter(43, "ValueChanged", EventCallback.Factory.Create<int>(this, value => { ListenOnPort = value; }));
        builder.AddComponentParameter(44, "ValueExpression", (Expression<Func<int>>)(() => ListenOnPort));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
      }

      // DCP config folder
      builder.OpenElement(45, "div");
      builder.AddAttribute(46, "class", "form-group row");
      builder.OpenElement(47, "label");
      builder.AddAttribute(48, "class", "col-sm-3 col-form-label text-right");
      builder.AddContent(49, "DCP Config folder:");
      builder.CloseElement();
      builder.AddMarkupContent(50, "\r\n    ");
      builder.OpenElement(51, "div");
      builder.AddAttribute(52, "class", "col-sm-8");
      builder.OpenComponent<InputText>(53);
      builder.AddComponentParameter(54, "id", "userConfigFolder");
      builder.AddComponentParameter(55, "class", "form-control");
      builder.AddComponentParameter(56, "placeholder", "<Required, if stream doesn't contain its DCP configuration.'>");
      builder.AddComponentParameter(57, "Value", UserConfigFolder);
      builder.AddComponentParameter(58, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { UserConfigFolder = value; }));
      builder.AddComponentParameter(59, "ValueExpression", (Expression<Func<string>>)(() => UserConfigFolder));
      builder.CloseComponent();
      builder.CloseElement();
      builder.CloseElement();
      builder.AddMarkupContent(60, "\r\n\r\n  ");

      // vehicle setup sheet path
      builder.OpenComponent<SetupsheetFilePath>(61);
      // FilePath and FilePathChanged form a two-way binding, so a path chosen in
      // SetupsheetFilePath lands in SetupsheetPath.
      builder.AddComponentParameter(62, "FilePath", SetupsheetPath);
      builder.AddComponentParameter(63, "FilePathChanged", EventCallback.Factory.Create<string>(this, value => { SetupsheetPath = value; }));
      builder.CloseComponent();
      builder.AddMarkupContent(64, "\r\n  ");

      // Protection
      builder.OpenComponent<SignatureGroup>(65);
      // Only the Signature object is passed, with no change callback, and Apply later stores that
      // same object on the clone.
      builder.AddComponentParameter(66, "Protection", Protection);
      builder.CloseComponent();
      builder.AddMarkupContent(67, "\r\n\r\n  ");

      // Dist channels
      builder.OpenElement(68, "div");
      builder.AddAttribute(69, "class", "form-group row");
      builder.OpenElement(70, "label");
      builder.AddAttribute(71, "class", "col-sm-3 col-form-label text-right");
      builder.AddContent(72, "Dist channels:");
      builder.CloseElement();
      builder.AddMarkupContent(73, "\r\n    ");
      builder.OpenElement(74, "div");
      builder.AddAttribute(75, "class", "col-sm-8");
      builder.OpenElement(76, "table");
      builder.AddAttribute(77, "class", "col");
      builder.AddMarkupContent(78, "<tr class=\"alert-primary\"><th>Type</th>\r\n          <th>Channel Name</th></tr>");

      // One table row per entry in the dialog's copies of the channels. OnParametersSet normally
      // leaves a trailing blank row here for adding a new channel.
      foreach (var distSource in DistSources)
      {
        builder.OpenElement(79, "tr");
        builder.OpenElement(80, "td");
        builder.OpenComponent<WDSDropdown<DistSourceKind>>(81);
        // After a kind is picked, OnDistSourceChanged may append a fresh blank row. Typing a name
        // alone does not run that check, so the new row appears only after a kind selection.
        builder.AddComponentParameter(82, "OnSelected", EventCallback.Factory.Create<DistSourceKind>(this, OnDistSourceChanged));
        builder.AddComponentParameter(83, "value", distSource.DistSourceKind);
        // The ValueChanged handler writes into the dialog's copies of the DistSource objects.
        builder.AddComponentParameter(84, "ValueChanged", EventCallback.Factory.Create<DistSourceKind>(this, value => { distSource.DistSourceKind = value; }));
        // The tip shows the row's current kind as text before the list is opened.
        builder.AddAttribute(85, "InitialTip", (RenderFragment)(tip => tip.AddContent(86, distSource.DistSourceKind.ToString())));
        builder.AddAttribute(87, "ChildContent", (RenderFragment)(items =>
        {
          // Every DistSourceKind value, None included, becomes an item. The foreach variable is
          // fresh on each pass, so each item's lambda shows its own value.
          foreach (var enumValue in Enum.GetValues<DistSourceKind>())
          {
            items.OpenComponent<WDSDropdownListItem<DistSourceKind>>(88);
            items.AddComponentParameter(89, "Value", enumValue);
            items.AddComponentParameter(90, "ChildContent", (RenderFragment<DistSourceKind>)(context => item => item.AddContent(91, enumValue.ToString())));
            items.CloseComponent();
          }
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(92, "\r\n            ");
        builder.OpenElement(93, "td");
        builder.OpenComponent<InputText>(94);
        builder.AddComponentParameter(95, "Value", distSource.Name);
        builder.AddComponentParameter(96, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { distSource.Name = value; }));
        builder.AddComponentParameter(97, "ValueExpression", (Expression<Func<string>>)(() => distSource.Name));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
      }

      // Closes the table, then the input column, then the form-group row.
      builder.CloseElement();
      builder.CloseElement();
      builder.CloseElement();
    }

    #region Parameters

    /// <summary>
    /// OnParametersSet and the port validator both read Car without a null check, so a null car
    /// throws there.
    /// </summary>
    [Parameter, EditorRequired]
    public TELLEZACar Car { get; set; }

    #endregion

    /// <summary>
    /// Runs each time the parent supplies parameters and overwrites every edited field with the
    /// car's values, so unsaved edits are reset whenever this runs again.
    /// </summary>
    protected override void OnParametersSet()
    {
      // The rows are edited as copies, so the car passed in keeps its channels until Apply.
      DistSources = Car.DistSources.Select(ds => new DistSource { DistSourceKind = ds.DistSourceKind, Name = ds.Name }).ToList();
      // Runs before the other fields are copied, so the table already shows the blank entry row on
      // first render.
      OnDistSourceChanged();

      Name = Car.Name;

      ListenOnIP = Car.ListenOnIP;
      ListenOnPort = Car.ListenOnPort;
      SetupsheetPath = Car.SetupsheetFilePath;
      UserConfigFolder = Car.UserConfigFolder;
      // Protection shows the car's own flag, which only takes effect while protection is also
      // enabled globally in AppSettings.
      Protection = new Signature(Car.Protection.Enabled, Car.Protection.Hint, Car.Protection.Password);

      base.OnParametersSet();
    }

    /// <summary>
    /// Copies every edited property onto a clone and hands it to the model.
    /// </summary>
    protected override void Apply()
    {
      // Edits go to a clone, so Car itself keeps its values until AddCar runs.
      var car = Car.Clone();

      car.Name = Name;
      car.ListenOnIP = ListenOnIP;
      // For a car without a direct link, the validator holds the port to 1..65535, which fits
      // ushort unchanged. For example, 8080 stays 8080.
      car.ListenOnPort = (ushort)ListenOnPort;
      car.SetupsheetFilePath = SetupsheetPath;
      car.UserConfigFolder = UserConfigFolder;
      car.Protection = Protection;
      // ToList builds a new list, so the removal below does not shrink the dialog's DistSources,
      // although both lists hold the same DistSource objects.
      car.DistSources = DistSources.ToList();
      // Drops the trailing blank row and any other row lacking a kind or a name. For example, rows
      // (some kind, "x"), (None, "") and (some kind, " ") leave only the first.
      car.DistSources.RemoveRange(car.DistSources.Where(ds => ds.DistSourceKind == DistSourceKind.None || string.IsNullOrWhiteSpace(ds.Name)).ToArray());

      Model.Config.AddCar(car);
    }

    // Listen on IP

    public string ListenOnIP { get; private set; } = string.Empty;

    // Listen on Port

    [CustomValidation(typeof(TELLEZACarSettings), nameof(ValidateListenOnPort))]
    public int ListenOnPort { get; private set; }

    /// <summary>
    /// Static so CustomValidationAttribute can call it. It receives the boxed property value and
    /// reads the link type from the component being validated.
    /// </summary>
    public static ValidationResult? ValidateListenOnPort(object value, ValidationContext context)
    {
      // The cast assumes the object being validated is this settings component.
      var tellezaSettings = (TELLEZACarSettings)context.ObjectInstance;
      // With a direct link the IP and port rows are not rendered, so any port value is accepted.
      if (!tellezaSettings.Car.IsDirectLink)
      {
        int port;

        // A value that is not a boxed int, null included, is reported as a missing port.
        if (value is int intPort)
        {
          port = intPort;
        }
        else
        {
          return new ValidationResult("Enter the UDP port used to receive data.");
        }

        // Bounds are inclusive. 0 and 70000 are rejected, while 1 and 65535 pass.
        if (port < 1 || port > 65535)
        {
          return new ValidationResult("The UDP port has to be between 1 and 65535");
        }
      }

      return ValidationResult.Success;
    }

    // Name

    [Required(ErrorMessage = "Enter a unique name for the car.")]
    public string Name { get; private set; } = string.Empty;

    // Dist source

    private List<DistSource> DistSources { get; set; } = new();

    /// <summary>
    /// Appends a blank row only when every existing row has a kind other than None and a non-blank
    /// name. With an empty list, All is true, so a car with no channels still gets one entry row.
    /// Once added, the blank row makes All false, so repeated calls do not stack further blank
    /// rows.
    /// </summary>
    private void OnDistSourceChanged()
    {
      if (DistSources.All(ds => ds.DistSourceKind != DistSourceKind.None && !string.IsNullOrWhiteSpace(ds.Name)))
      {
        DistSources.Add(new DistSource() { DistSourceKind = DistSourceKind.None });
      }
    }

    // Required for Save

    [Inject]
    private SelveVioModel Model { get; set; }

    // DCP config folder

    [FolderExists("The DCP Config folder doesn't exist")]
    public string UserConfigFolder { get; private set; } = string.Empty;

    // Protection

    [ValidateSignature]
    public Signature Protection { get; private set; } = new();

    // vehicle setup sheet path

    [CustomValidation(typeof(SetupsheetFilePath), nameof(SetupsheetFilePath.ValidateFilePath))]
    public string SetupsheetPath { get; private set; } = string.Empty;
  }
}
