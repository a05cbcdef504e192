/*
 * Base for modal dialogs. A click on Ok awaits OnApply, and Cancel or another button awaits
 * OnCancel with that button. Either handler can set DontClose to keep the dialog open once.
 * Otherwise Visible becomes false and OnClosed receives the button.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using System;

namespace SelveVio.Shared
{
	public partial class ModalForm : ComponentBase
	{
		/// <summary>
		/// Each button has its own bit, so Buttons can combine several of them, such as the default
		/// Ok | Cancel.
		/// </summary>
		[Flags]
		public enum eButton
		{
			None = 0,
			Ok = 1 << 0,
			Cancel = 1 << 1,
			Yes = 1 << 2,
			No = 1 << 3,
			Ignore = 1 << 4,
			Retry = 1 << 5,
		}
		public bool Visible { get; private set; } = true;
		/// <summary>
		/// This works as a one-shot flag: it is reset after it stops a single close.
		/// </summary>
		public bool DontClose { get; set; } = false;

		public EditForm? Form { get; private set; }

		/// <summary>
		/// Parameters
		/// </summary>
		[Parameter] public EditContext EditContext { get; set; }
		[Parameter] public RenderFragment? Title { get; set; }
		[Parameter] public string? Caption { get; set; }
		[Parameter] public RenderFragment? ChildContent { get; set; }
		[Parameter] public string OkText { get; set; } = "Ok";
		[Parameter] public string CancelText { get; set; } = "Cancel";
		[Parameter] public EventCallback OnApply { get; set; }
		[Parameter] public EventCallback<eButton> OnCancel { get; set; }
		[Parameter] public EventCallback<eButton> OnClosed { get; set; }
		[Parameter] public eButton Buttons { get; set; } = eButton.Ok | eButton.Cancel;

		private async void Ok()
		{
			await OnApply.InvokeAsync(null);
			if (DontClose)
			{
				DontClose = false;
				return;
			}
			Visible = false;
			await OnClosed.InvokeAsync(eButton.Ok);
		}
		private async void Cancel(eButton button)
		{
			await OnCancel.InvokeAsync(button);
			if (DontClose)
			{
				DontClose = false;
				return;
			}
			Visible = false;
			await OnClosed.InvokeAsync(button);
		}
	}
}
