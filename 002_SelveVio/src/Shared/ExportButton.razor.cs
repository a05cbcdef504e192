/*
 * Offers an export button for a car's current stream, alongside a ModalFormPlace host that can
 * open FileExportDlg. The button is disabled unless a current stream exists and reports CanExport.
 * A click goes to the parent's onclick callback when one is bound. Otherwise the component opens
 * the export dialog itself and passes the car as its "Car" parameter.
 */
#region using directives

using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using SelveVio.Components.Pages;

#endregion

namespace SelveVio.Components.Shared
{
  public class ExportButton : ComponentBase
  {
    #region Public properties -----------------------------------------

    [Parameter]
    public ICar Car { get; set; }

    [Parameter]
    public EventCallback<MouseEventArgs> onclick { get; set; }

    #endregion

    #region private methods -------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
      builder.OpenComponent<ModalFormPlace>(0);
      builder.AddAttribute(1, "FormClosed", EventCallback.Factory.Create<ModalForm.eButton>(this, OnFormClosed));
      // The reference is captured at render time, and OnClick uses it to show the dialog.
      builder.AddComponentReferenceCapture(2, value => ModalForms = (ModalFormPlace)value);
      builder.CloseComponent();
      builder.AddMarkupContent(3, "\r\n\r\n");
      builder.OpenComponent<BlazorBootstrap.Tooltip>(4);
      builder.AddAttribute(5, "Class", "d-inline-block");
      builder.AddAttribute(6, "Title", "Export to WinDarab file");
      builder.AddAttribute(7, "role", "button");
      builder.AddAttribute(8, "ChildContent", (RenderFragment)(content =>
      {
        content.OpenElement(9, "button");
        content.AddAttribute(10, "class", "btn btn-sm bi-file-arrow-down-fill px-1");
        content.AddAttribute(11, "aria-hidden", "true");
        content.AddAttribute(12, "disabled", ExportDisabled);
        content.AddAttribute(13, "style", "border-color:transparent");
        content.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
        content.CloseElement();
      }));
      builder.CloseComponent();
    }

    private void OnClick(MouseEventArgs args)
    {
      // A bound parent handler takes over completely, and the built-in dialog is then not shown.
      if (onclick.HasDelegate)
      {
        onclick.InvokeAsync(args);
      }
      else if (Car.CurrentStream != null && Car.CurrentStream.CanExport )
      {
        ModalForms.Show(typeof(FileExportDlg), "Car", Car);
      }
    }
    private void OnFormClosed()
    {
    }
    /// <summary>
    /// The null-conditional keeps a missing stream from throwing. A null result is not equal to
    /// true, so the button is disabled.
    /// </summary>
    private bool ExportDisabled => (Car.CurrentStream?.CanExport != true);
    #endregion

    #region private vars ----------------------------------------------

    private ModalFormPlace? ModalForms;
    #endregion
  }
}
