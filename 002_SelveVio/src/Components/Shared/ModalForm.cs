/*
 * Holds the state and callbacks of a modal dialog whose buttons are selected by the eButton flags.
 * Ok awaits OnApply, and Cancel awaits OnCancel with the pressed button. Then, unless a handler
 * set DontClose, the form hides itself and raises OnClosed with that button. DontClose is cleared
 * after each use, so it keeps the dialog open for that one click only.
 */
using BlazorBootstrap;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using System;

namespace SelveVio.Components.Shared
{
    public partial class ModalForm : ComponentBase
    {
        /// <summary>
        /// A handler sets this during OnApply or OnCancel to keep the dialog open, and Ok or Cancel
        /// clear it again.
        /// </summary>
        public bool DontClose { get; set; } = false;
        public EditForm Form { get; private set; }

        [Parameter] public EditContext? EditContext { get; set; }
        [Parameter] public RenderFragment? Title { get; set; } = null;
        [Parameter, EditorRequired] public string? Caption { get; set; }
        [Parameter] public string? OkText { get; set; } = "Ok";
        [Parameter] public string? CancelText { get; set; } = "Cancel";
        [Parameter] public eButton Buttons { get; set; } = eButton.Ok | eButton.Cancel;
        [Parameter, EditorRequired] public RenderFragment ChildContent { get; set; }

        [Parameter] public EventCallback OnApply { get; set; }
        [Parameter] public EventCallback<eButton> OnCancel { get; set; }
        [Parameter] public EventCallback<eButton> OnClosed { get; set; }

        /// <summary>
        /// Values are distinct powers of two, so Buttons can combine several of them; None selects
        /// no button.
        /// </summary>
        [Flags]
        public enum eButton
        {
            None = 0,
            Ok = 1,
            Cancel = 2,
            Yes = 4,
            No = 8,
            Ignore = 16,
            Retry = 32
        }

        async void Ok()
        {
            await OnApply.InvokeAsync();
            if (DontClose)
                DontClose = false;
            else
            {
                Visible = false;
                await OnClosed.InvokeAsync(eButton.Ok);
            }
        }
        async void Cancel(eButton button)
        {
            await OnCancel.InvokeAsync(button);
            if (DontClose)
                DontClose = false;
            else
            {
                Visible = false;
                await OnClosed.InvokeAsync(button);
            }
        }
        /// <summary>
        /// Starts true and is cleared by Ok or Cancel once a close goes ahead.
        /// </summary>
        public new bool Visible { get; private set; } = true;
    }
}
