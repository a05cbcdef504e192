/*
 * Hosts modal views created at run time, one render fragment per Guid key in ChildContents. Show
 * builds a fragment that renders the given component type with the named arguments. When the view
 * raises its OnClose callback, the fragment's entry is removed and FormClosed is raised with the
 * button.
 */
using Microsoft.AspNetCore.Components;
using SelveVio.Shared;

namespace SelveVio.WebServices
{
	public partial class ModalFormPlace : ComponentBase
	{
		public void Show(Type viewType, string[] argNames, object[] argValues)
		{
			Guid key = Guid.NewGuid();
			ChildContents[key] = x =>
			{
				x.OpenComponent(0, viewType);
				// The view type must accept an OnClose parameter of EventCallback<eButton>.
				x.AddAttribute(1, "OnClose", new EventCallbackFactory().Create<ModalForm.eButton>(this, result =>
				{
					ChildContents.Remove(key);
					FormClosed.InvokeAsync(result);
				}));
				for (int i = 0; i < argNames.Length; i++)
				{
					// Sequence numbers continue after 0 and 1, and names pair with values by
					// index.
					x.AddAttribute(i + 2, argNames[i], argValues[i]);
				}
				x.CloseComponent();
			};
			StateHasChanged();
		}
		public void Show(Type viewType, string argName, object? argValue)
		{
			this.Show(viewType, new string[] { argName }, new object[] { argValue! });
		}

		[Parameter] public EventCallback<ModalForm.eButton> FormClosed { get; set; }
		public Dictionary<Guid, RenderFragment> ChildContents = new();
	}
}
