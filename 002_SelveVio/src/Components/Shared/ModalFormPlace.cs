/*
 * Hosts dynamically created components, each stored under a fresh Guid in ChildContents and
 * rendered by BuildRenderTree. Show builds a fragment that opens the given component type and
 * passes the named arguments as attributes. It also wires an OnClose callback that removes that
 * entry and forwards the result to FormClosed.
 */
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components;

namespace SelveVio.Components.Shared
{
    public class ModalFormPlace : ComponentBase
    {
        public Dictionary<Guid, RenderFragment> ChildContents = new Dictionary<Guid, RenderFragment>();

        [Parameter] public EventCallback<ModalForm.eButton> FormClosed { get; set; }

        public void Show(Type viewType, string[] argNames, object?[] argValues)
        {
            var guid = Guid.NewGuid();
            ChildContents[guid] = new RenderFragment((RenderTreeBuilder builder) =>
            {
                builder.OpenComponent(0, viewType);
                // Because the callback is created with this component as receiver, the component
                // re-renders after it runs, so the removed entry disappears.
                builder.AddAttribute(1, "OnClose", new EventCallbackFactory().Create<ModalForm.eButton>(this, (ModalForm.eButton result) =>
                {
                    ChildContents.Remove(guid);
                    FormClosed.InvokeAsync(result);
                }));
                // argNames and argValues pair up by index. Sequence numbers start at 2, after the
                // component and the OnClose attribute.
                for (int i = 0; i < argNames.Length; i++)
                    builder.AddAttribute(i + 2, argNames[i], argValues[i]);
                builder.CloseComponent();
            });
            StateHasChanged();
        }
        public void Show(Type viewType, string argName, object? argValue)
        {
            Show(viewType, new string[] {  argName }, new object[] { argValue } );
        }


        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            foreach( var childContent in ChildContents.Values )
                builder.AddContent(0, childContent);
        }
    }
}
