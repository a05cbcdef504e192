/*
 * Renders a labelled text input for an optional setup sheet file path and exposes it as a two-way
 * bindable FilePath parameter. Edits in the InputText flow through ValueChanged into the FilePath
 * setter. The setter stores the value and notifies the parent through FilePathChanged.
 * ValidateFilePath is attached to FilePath through CustomValidation. It accepts a blank path, or a
 * path naming a file that exists where this code runs.
 */
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;

namespace SelveVio.Components.Shared;
public class SetupsheetFilePath : ComponentBase
{
   // https://blazor-university.com/components/two-way-data-binding/
   private string _FilePath = string.Empty;

   protected override void BuildRenderTree(RenderTreeBuilder builder)
   {
      builder.OpenElement(0, "div");
      builder.AddAttribute(1, "class", "form-group row");
      builder.OpenElement(2, "label");
      builder.AddAttribute(3, "for", "setupSheet");
      builder.AddAttribute(4, "class", "col-sm-3 col-form-label text-right");
      builder.AddContent(5, "Setupsheet");
      builder.CloseElement();
      builder.AddMarkupContent(6, "\r\n  ");
      builder.OpenElement(7, "div");
      builder.AddAttribute(8, "class", "col-sm-8");
      // InputText needs an EditContext cascaded from an enclosing EditForm, so this component must
      // be placed inside one.
      builder.OpenComponent<InputText>(9);
      builder.AddAttribute(10, "id", "setupSheet");
      builder.AddAttribute(11, "class", "form-control");
      builder.AddAttribute(12, "aria-describedby", "emailHelp");
      builder.AddAttribute(13, "placeholder", "<Optional: File path of the setupsheet XML for this car>");
      // Value, ValueChanged and ValueExpression together bind the input to FilePath.
      // ValueExpression identifies the field, so validation messages and CSS state attach to
      // FilePath.
      builder.AddAttribute(14, "Value", RuntimeHelpers.TypeCheck<string>(FilePath));
      builder.AddAttribute(15, "ValueChanged", RuntimeHelpers.TypeCheck<EventCallback<string>>(
         EventCallback.Factory.Create<string>(this,
            RuntimeHelpers.CreateInferredEventCallback(this, value => FilePath = value, FilePath))));
      builder.AddAttribute(16, "ValueExpression", RuntimeHelpers.TypeCheck<Expression<Func<string>>>(() => FilePath));
      builder.CloseComponent();
      builder.CloseElement();
      builder.CloseElement();
   }

   [Parameter]
   public EventCallback<string> FilePathChanged { get; set; }

   [Parameter]
   [CustomValidation(typeof(SetupsheetFilePath), nameof(ValidateFilePath))]
   public string FilePath
   {
      get { return _FilePath; }
      set
      {
         // Only a real change raises FilePathChanged. When the parent feeds the same value back
         // through the parameter, no further notification follows.
         if (value != _FilePath)  // NB: not strictly needed
         {
            _FilePath = value;
            FilePathChanged.InvokeAsync(_FilePath);
         }
      }
   }

   /// <summary>
   /// A value that is not a string becomes null and passes, the same as an empty path.
   /// </summary>
   public static ValidationResult? ValidateFilePath(object? value, ValidationContext context)
   {
      string? filePath = value as string;
      // For example, "" or "   " passes because the path is optional. A non-blank path passes only
      // if File.Exists finds it on the machine executing this component.
      if (string.IsNullOrWhiteSpace(filePath) || File.Exists(filePath)) {
         return ValidationResult.Success;
      }
      return new ValidationResult("The setupsheet file doesn't exist.");
   }
}
