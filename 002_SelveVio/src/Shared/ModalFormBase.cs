/*
 * Base for dialog content components that plug into a ModalForm. Assigning the ModalForm property
 * wires the form's apply action to the derived Apply and relays the form's close result to this
 * component's OnClose. It also hands the form the current EditContext. Disposal clears both
 * references through the overridable Disposing hook.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;

namespace SelveVio.Components.Shared
{
  public abstract class ModalFormBase : ComponentBase, IDisposable
  {
    #region Public properties ----------------------------------------------

    [Parameter]
    public EventCallback<ModalForm.eButton> OnClose { get; set; }

    #endregion

    #region Public methods -------------------------------------------------

    void IDisposable.Dispose() => Disposing();

    #endregion

    #region Protected methods ------------------------------------------

    protected abstract void Apply();

    protected ModalForm ModalForm
    {
      get => _ModalForm;
      set
      {
        _ModalForm = value;
        if (_ModalForm != null)
        {
          _ModalForm.OnApply = EventCallback.Factory.Create(this, () => Apply());
          _ModalForm.OnClosed = EventCallback.Factory.Create<ModalForm.eButton>(this, (result) => OnClose.InvokeAsync(result));
          // The form receives whatever EditContext holds at the moment of assignment. A later
          // replacement isn't passed on.
          _ModalForm.EditContext = EditContext;
        }
      }
    }

    protected EditContext EditContext { get; set; }

    protected override void OnInitialized()
    {
      // A derived class may set EditContext before calling base. Otherwise the component itself
      // becomes the validated model.
      EditContext ??= new EditContext(this);
      base.OnInitialized();
    }

    protected virtual void Disposing()
    {
      ModalForm = null;
      EditContext = null;
    }

    #endregion

    #region Private --------------------------------------------------------

    private ModalForm _ModalForm;

    #endregion
  }
}
