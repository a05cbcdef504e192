/*
 * Renders a small form for the alias name and how long telemetry temporary files are kept, checks
 * it with data annotations and saves it to AppSettings.Default. OnInitialized copies both stored
 * values into bound properties. The component is its own form model, so the Required and
 * CustomValidation attributes on DeleteFilesAfter are what the validator checks. Only a submit
 * that passes those checks reaches SaveSettings. Typing marks the form modified, which enables
 * Apply until the next save.
 */
namespace SelveVio.Components.Pages.Settings;

using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;

public class ConfigureOtherSettings : ComponentBase
{
  protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
  {
    builder.OpenComponent<Microsoft.AspNetCore.Components.Forms.EditForm>(0);
    // Using the component itself as the model lets DataAnnotationsValidator read the attributes
    // declared on its properties.
    builder.AddComponentParameter(1, "Model", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<object>(this));
    builder.AddComponentParameter(2, "OnValidSubmit", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Forms.EditContext>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Forms.EditContext>(this, new System.Action(SaveSettings))));
    builder.AddAttribute(3, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.Forms.EditContext>)((context) => (form) =>
    {
      // The validator checks the model on submit and on field changes, and the summary lists every
      // failing message at the top of the form.
      form.OpenComponent<Microsoft.AspNetCore.Components.Forms.DataAnnotationsValidator>(4);
      form.CloseComponent();
      form.AddMarkupContent(5, "\r\n  ");
      form.OpenComponent<Microsoft.AspNetCore.Components.Forms.ValidationSummary>(6);
      form.CloseComponent();
      form.AddMarkupContent(7, "\r\n  ");
      form.OpenElement(8, "div");
      form.AddAttribute(9, "class", "form-group row");
      form.OpenElement(10, "label");
      form.AddAttribute(11, "for", "edAliasname");
      form.AddAttribute(12, "class", "col-lg-2 col-md-4 col-sm-3 col-form-label text-right");
      form.AddContent(13, "Alias name:");
      form.CloseElement();
      form.AddMarkupContent(14, "\r\n    ");
      form.OpenElement(15, "div");
      form.AddAttribute(16, "class", "col-lg-3 col-md-4 col-sm-6");
      form.OpenComponent<Microsoft.AspNetCore.Components.Forms.InputText>(17);
      form.AddComponentParameter(18, "class", "form-control");
      form.AddComponentParameter(19, "id", "edAliasname");
      // When the alias is empty the machine name shows as a placeholder.
      form.AddComponentParameter(20, "placeholder", global::System.Environment.MachineName);
      form.AddComponentParameter(21, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, new System.Action<Microsoft.AspNetCore.Components.ChangeEventArgs>((e) => {
        SetModified();
      })));
      form.AddComponentParameter(22, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Aliasname));
      form.AddComponentParameter(23, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<string>(this, (value) => Aliasname = value, Aliasname))));
      form.AddComponentParameter(24, "ValueExpression", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<string>>>((System.Linq.Expressions.Expression<System.Func<string>>)(() => Aliasname)));
      form.CloseComponent();
      form.CloseElement();
      form.CloseElement();
      form.AddMarkupContent(25, "\r\n  ");
      form.OpenElement(26, "div");
      form.AddAttribute(27, "class", "form-group row");
      form.OpenElement(28, "label");
      form.AddAttribute(29, "for", "edDeleteFilesAfter");
      form.AddAttribute(30, "class", "col-lg-2 col-md-4 col-sm-3 col-form-label text-right");
      form.AddContent(31, "Keep files:");
      form.CloseElement();
      form.AddMarkupContent(32, "\r\n    ");
      form.OpenElement(33, "div");
      form.AddAttribute(34, "class", "col-lg-3 col-md-4 col-sm-6");
      form.OpenComponent<Microsoft.AspNetCore.Components.Forms.InputText>(35);
      form.AddComponentParameter(36, "class", "form-control");
      form.AddComponentParameter(37, "id", "edDeleteFilesAfter");
      form.AddComponentParameter(38, "placeholder", "d.hh:mm:ss");
      // Any keystroke marks the form modified and enables Apply, even before the text has passed
      // validation.
      form.AddComponentParameter(39, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, new System.Action<Microsoft.AspNetCore.Components.ChangeEventArgs>((e) => {
        SetModified();
      })));
      form.AddComponentParameter(40, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(DeleteFilesAfter));
      form.AddComponentParameter(41, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<string>(this, (value) => DeleteFilesAfter = value, DeleteFilesAfter))));
      form.AddComponentParameter(42, "ValueExpression", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<string>>>((System.Linq.Expressions.Expression<System.Func<string>>)(() => DeleteFilesAfter)));
      form.CloseComponent();
      form.AddMarkupContent(43, "\r\n      ");
      // Shows the DeleteFilesAfter errors right under its input, in addition to the summary.
      form.OpenComponent<Microsoft.AspNetCore.Components.Forms.ValidationMessage<string>>(44);
      form.AddComponentParameter(45, "For", (System.Linq.Expressions.Expression<System.Func<string>>)(() => DeleteFilesAfter));
      form.CloseComponent();
      form.AddMarkupContent(46, "\r\n      ");
      form.AddMarkupContent(47, "<small class=\"form-text text-muted\">Enter the timespan to keep telemetry data files in temporary files (days.hh:mm:ss).</small>");
      form.CloseElement();
      form.CloseElement();
      form.AddMarkupContent(48, "\r\n  ");
      form.OpenElement(49, "button");
      form.AddAttribute(50, "class", "btn btn-primary");
      form.AddAttribute(51, "data-dismiss", "modal");
      form.AddAttribute(52, "type", "Submit");
      // Disabled until some input sets IsModified.
      form.AddAttribute(53, "disabled", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(DisableSave));
      form.AddContent(54, "Apply");
      form.CloseElement();
    }));
    // Stores the rendered EditForm instance in Form after render; Form is null until then.
    builder.AddComponentReferenceCapture(55, (value) => {
      Form = (Microsoft.AspNetCore.Components.Forms.EditForm)value;
    });
    builder.CloseComponent();
  }
  public EditForm Form { get; private set; } = null!;

  /// <summary>
  /// Base class initialisation.
  /// </summary>
  protected override void OnInitialized()
  {
    // Copies the stored values once, so later edits stay local until a valid submit.
    var settings = AppSettings.Default;

    DeleteFilesAfter = settings.DeleteFilesAfterXml;
    Aliasname = settings.AliasName;

    base.OnInitialized();
  }

  /// <summary>
  /// Save setiings to app settings.
  /// </summary>
  private void SaveSettings()
  {
    // Settings
    var settings = AppSettings.Default;

    // Raw values in case of non-XML stuff
    settings.DeleteFilesAfterXml = DeleteFilesAfter;
    // Null, empty or whitespace-only aliases are stored as an empty string.
    settings.AliasName = String.IsNullOrWhiteSpace(Aliasname) ? "" : Aliasname;

    // Persist first, then clear the flag so Apply is disabled again.
    AppSettings.Save();

    IsModified = false;
  }

  public string Aliasname { get; set; } = "";

  /// <summary>
  /// Both checks must pass: the text cannot be empty, and it must parse as a non-negative time
  /// span.
  /// </summary>
  [Required(ErrorMessage = "This value is required")]
  [CustomValidation(typeof(ConfigureOtherSettings), nameof(ValidateTimeSpan), ErrorMessage = "Please enter a valid time span: <days>.<hh>::<mm>:<ss>")]
  public string DeleteFilesAfter { get; set; } = "";

  private bool IsModified { get; set; }
  private bool DisableSave => !IsModified;

  private void SetModified()
  {
    IsModified = true;
  }

  /// <summary>
  /// Checks the input with TimeSpan.TryParse: "2.00:00:00" gives two days and passes, "5" parses as
  /// five days and passes, and "-1" parses as minus one day and fails the sign check. A value that
  /// is not a string becomes null, which does not parse.
  /// </summary>
  public static ValidationResult ValidateTimeSpan(object? value) 
  {
    if (TimeSpan.TryParse(value as string, out TimeSpan span))
    {
      if (span >= TimeSpan.Zero)
        return ValidationResult.Success!;
    }

    // The failure has no message of its own, so the text shown is the ErrorMessage given on the
    // attribute.
    return new ValidationResult(null);
  }
}
