namespace SelveVio.Components.Pages.Settings;

using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;

/// <summary>
/// Settings page for the alias name and how long temporary data files are kept.
/// </summary>
public class ConfigureOtherSettings : ComponentBase
{
  protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
  {
    __builder.OpenComponent<Microsoft.AspNetCore.Components.Forms.EditForm>(0);
    // The component itself is the model, so the data annotations on DeleteFilesAfter apply.
    // SaveSettings runs only after Required and ValidateTimeSpan both pass.
    __builder.AddComponentParameter(1, "Model", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<object>((object)this));
    __builder.AddComponentParameter(2, "OnValidSubmit", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Forms.EditContext>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Forms.EditContext>((object)this, new System.Action(SaveSettings))));
    __builder.AddAttribute(3, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.Forms.EditContext>)((context) => (__builder2) =>
    {
      __builder2.OpenComponent<Microsoft.AspNetCore.Components.Forms.DataAnnotationsValidator>(4);
      __builder2.CloseComponent();
      __builder2.AddMarkupContent(5, "\r\n  ");
      __builder2.OpenComponent<Microsoft.AspNetCore.Components.Forms.ValidationSummary>(6);
      __builder2.CloseComponent();
      __builder2.AddMarkupContent(7, "\r\n  ");
      __builder2.OpenElement(8, "div");
      __builder2.AddAttribute(9, "class", "form-group row");
      __builder2.OpenElement(10, "label");
      __builder2.AddAttribute(11, "for", "edAliasname");
      __builder2.AddAttribute(12, "class", "col-lg-2 col-md-4 col-sm-3 col-form-label text-right");
      __builder2.AddContent(13, "Alias name:");
      __builder2.CloseElement();
      __builder2.AddMarkupContent(14, "\r\n    ");
      __builder2.OpenElement(15, "div");
      __builder2.AddAttribute(16, "class", "col-lg-3 col-md-4 col-sm-6");
      __builder2.OpenComponent<Microsoft.AspNetCore.Components.Forms.InputText>(17);
      __builder2.AddComponentParameter(18, "class", "form-control");
      __builder2.AddComponentParameter(19, "id", "edAliasname");
      // An empty alias field shows the machine name as placeholder text only; no value is filled
      // in.
      __builder2.AddComponentParameter(20, "placeholder", global::System.Environment.MachineName);
      __builder2.AddComponentParameter(21, "oninput", (object)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>((object)this, new System.Action<Microsoft.AspNetCore.Components.ChangeEventArgs>((e) => {
        SetModified();
      })));
      __builder2.AddComponentParameter(22, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Aliasname));
      __builder2.AddComponentParameter(23, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<string>((object)this, (__value) => Aliasname = __value, Aliasname))));
      __builder2.AddComponentParameter(24, "ValueExpression", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<string>>>((System.Linq.Expressions.Expression<System.Func<string>>)(() => Aliasname)));
      __builder2.CloseComponent();
      __builder2.CloseElement();
      __builder2.CloseElement();
      __builder2.AddMarkupContent(25, "\r\n  ");
      __builder2.OpenElement(26, "div");
      __builder2.AddAttribute(27, "class", "form-group row");
      __builder2.OpenElement(28, "label");
      __builder2.AddAttribute(29, "for", "edDeleteFilesAfter");
      __builder2.AddAttribute(30, "class", "col-lg-2 col-md-4 col-sm-3 col-form-label text-right");
      __builder2.AddContent(31, "Keep files:");
      __builder2.CloseElement();
      __builder2.AddMarkupContent(32, "\r\n    ");
      __builder2.OpenElement(33, "div");
      __builder2.AddAttribute(34, "class", "col-lg-3 col-md-4 col-sm-6");
      __builder2.OpenComponent<Microsoft.AspNetCore.Components.Forms.InputText>(35);
      __builder2.AddComponentParameter(36, "class", "form-control");
      __builder2.AddComponentParameter(37, "id", "edDeleteFilesAfter");
      __builder2.AddComponentParameter(38, "placeholder", "d.hh:mm:ss");
      __builder2.AddComponentParameter(39, "oninput", (object)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>((object)this, new System.Action<Microsoft.AspNetCore.Components.ChangeEventArgs>((e) => {
        SetModified();
      })));
      __builder2.AddComponentParameter(40, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(DeleteFilesAfter));
      __builder2.AddComponentParameter(41, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<string>((object)this, (__value) => DeleteFilesAfter = __value, DeleteFilesAfter))));
      __builder2.AddComponentParameter(42, "ValueExpression", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<string>>>((System.Linq.Expressions.Expression<System.Func<string>>)(() => DeleteFilesAfter)));
      __builder2.CloseComponent();
      __builder2.AddMarkupContent(43, "\r\n      ");
      // Shows the Required or time-span error directly under the field, next to the summary at the
      // top.
      __builder2.OpenComponent<Microsoft.AspNetCore.Components.Forms.ValidationMessage<string>>(44);
      __builder2.AddComponentParameter(45, "For", (System.Linq.Expressions.Expression<System.Func<string>>)(() => DeleteFilesAfter));
      __builder2.CloseComponent();
      __builder2.AddMarkupContent(46, "\r\n      ");
      __builder2.AddMarkupContent(47, "<small class=\"form-text text-muted\">Enter the timespan to keep telemetry data files in temporary files (days.hh:mm:ss).</small>");
      __builder2.CloseElement();
      __builder2.CloseElement();
      __builder2.AddMarkupContent(48, "\r\n  ");
      __builder2.OpenElement(49, "button");
      __builder2.AddAttribute(50, "class", "btn btn-primary");
      __builder2.AddAttribute(51, "data-dismiss", "modal");
      __builder2.AddAttribute(52, "type", "Submit");
      __builder2.AddAttribute(53, "disabled", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(DisableSave));
      __builder2.AddContent(54, "Apply");
      __builder2.CloseElement();
    }));
    __builder.AddComponentReferenceCapture(55, (__value) => {
      Form = (Microsoft.AspNetCore.Components.Forms.EditForm)__value;
    });
    __builder.CloseComponent();
  }
  public EditForm Form { get; private set; } = null!;

  /// <summary>
  /// Base class initialisation.
  /// </summary>
  protected override void OnInitialized()
  {
    var settings = AppSettings.Default;

    // Loaded as the raw stored string, so a value that fails validation shows up as an error on
    // the first submit.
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
    // Null, empty and whitespace-only input are all stored as "", e.g. "   " becomes "". Any other
    // text is stored untrimmed.
    settings.AliasName = String.IsNullOrWhiteSpace(Aliasname) ? "" : Aliasname;

    AppSettings.Save();

    // Disables Apply until the next edit.
    IsModified = false;
  }

  public string Aliasname { get; set; } = "";

  /// <summary>
  /// Required rejects null, empty and whitespace-only strings, because empty strings are not
  /// allowed by default.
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
  /// Parses with TimeSpan.TryParse under the current culture. A null or non-string value fails.
  /// "1.02:00:00" is 1 day 2 hours, "7" is 7 days and "1:30" is 1 h 30 min.
  /// </summary>
  public static ValidationResult ValidateTimeSpan(object? value) 
  {
    if (TimeSpan.TryParse(value as string, out TimeSpan span))
    {
      // Zero passes and negative spans fail, e.g. "-1:00:00" is rejected.
      if (span >= TimeSpan.Zero)
        return ValidationResult.Success!;
    }

    // A null message makes the attribute's ErrorMessage the text shown to the user.
    return new ValidationResult(null);
  }
}
