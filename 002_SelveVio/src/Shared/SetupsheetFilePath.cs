using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;

namespace SelveVio.Components.Shared;
/// <summary>
/// Text field for an optional setup-sheet path that supports two-way binding through FilePath and
/// FilePathChanged.
/// </summary>
public class SetupsheetFilePath : ComponentBase
{
   // https://blazor-university.com/components/two-way-data-binding/
   private string _FilePath = string.Empty;

   protected override void BuildRenderTree(RenderTreeBuilder __builder)
   {
      __builder.OpenElement(0, "div");
      __builder.AddAttribute(1, "class", "form-group row");
      __builder.OpenElement(2, "label");
      __builder.AddAttribute(3, "for", "setupSheet");
      __builder.AddAttribute(4, "class", "col-sm-3 col-form-label text-right");
      __builder.AddContent(5, "Setupsheet");
      __builder.CloseElement();
      __builder.AddMarkupContent(6, "\r\n  ");
      __builder.OpenElement(7, "div");
      __builder.AddAttribute(8, "class", "col-sm-8");
      __builder.OpenComponent<InputText>(9);
      __builder.AddAttribute(10, "id", "setupSheet");
      __builder.AddAttribute(11, "class", "form-control");
      __builder.AddAttribute(12, "aria-describedby", "emailHelp");
      __builder.AddAttribute(13, "placeholder", "<Optional: File path of the setupsheet XML for this car>");
      // The field is bound to FilePath, so each edit goes through its setter and notifies the
      // parent.
      __builder.AddAttribute(14, "Value", RuntimeHelpers.TypeCheck<string>(FilePath));
      __builder.AddAttribute(15, "ValueChanged", RuntimeHelpers.TypeCheck<EventCallback<string>>(
         EventCallback.Factory.Create<string>(this,
            RuntimeHelpers.CreateInferredEventCallback(this, __value => FilePath = __value, FilePath))));
      __builder.AddAttribute(16, "ValueExpression", RuntimeHelpers.TypeCheck<Expression<Func<string>>>(() => FilePath));
      __builder.CloseComponent();
      __builder.CloseElement();
      __builder.CloseElement();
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
         // Skipping equal values avoids raising FilePathChanged when the parent feeds the same
         // path back in.
         if (value != _FilePath)  // NB: not strictly needed
         {
            _FilePath = value;
            // Not awaited, so the parent callback may still be running when the setter returns.
            FilePathChanged.InvokeAsync(_FilePath);
         }
      }
   }

   /// <summary>
   /// Empty, whitespace-only or non-string values count as valid because the path is optional; any
   /// other value must name an existing file on the server's file system.
   /// </summary>
   public static ValidationResult? ValidateFilePath(object? value, ValidationContext context)
   {
      string? filePath = value as string;
      if (string.IsNullOrWhiteSpace(filePath) || File.Exists(filePath)) {
         return ValidationResult.Success;
      }
      return new ValidationResult("The setupsheet file doesn't exist.");
   }
}
