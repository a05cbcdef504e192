/*
 * Shows a header row with a chevron icon that toggles a collapsible body, and keeps the open or
 * closed state in protected browser session storage under the key SessionStoreEntry. The body
 * starts collapsed. After the first render, the stored value is read and applied without being
 * written back. Each later change, whether from the icon or from the IsCollapsed setter, hides or
 * shows the Collapse component. It then stores the new state when a key is given.
 */
#region using directives

using BlazorBootstrap;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;

#endregion

namespace SelveVio.Components.Shared
{
  public class CollapsibleCard : ComponentBase
  {
    #region Public properties -----------------------------------------

    [Parameter]
    public string SessionStoreEntry { get; set; }

    [Parameter]
    public RenderFragment Header { get; set; }

    [Parameter]
    public RenderFragment Body { get; set; }

    /// <summary>
    /// The setter starts the asynchronous change without awaiting it, so it returns before the
    /// Collapse call or the storage write completes.
    /// </summary>
    public bool IsCollapsed { get => _IsCollapsed; set => SetIsCollapsedAsync(value).GetAwaiter(); }

    private async Task SetIsCollapsedAsync(bool value, bool storeState = true)
    {
      // An unchanged value returns early, so Collapse isn't called and storage isn't rewritten for
      // the same state.
      if (_IsCollapsed == value)
        return;

      _IsCollapsed = value;

      if (_IsCollapsed)
        await Collapse.HideAsync();
      else
        await Collapse.ShowAsync();

      // storeState is false only when restoring from storage, so a value that was just read isn't
      // written back.
      if (storeState&&!string.IsNullOrWhiteSpace(SessionStoreEntry))
        await ProtectedSessionStore.SetAsync(SessionStoreEntry, _IsCollapsed);
    }

    public async void ToggleAsync()
    {
      await SetIsCollapsedAsync(!IsCollapsed);
    }
    #endregion

    #region private methods -------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
      builder.OpenElement(0, "div");
      builder.AddAttribute(1, "class", "collapsible d-flex");
      builder.AddContent(2, Header);
      builder.AddMarkupContent(3, "\r\n  ");
      builder.OpenComponent<Icon>(4);
      builder.AddAttribute(5, "CustomIconName", "oi oi-chevron-bottom ms-2");
      builder.AddAttribute(6, "Class", "justify-content-end");
      builder.AddAttribute(7, "aria-hidden", "true");
      builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAsync));
      builder.CloseComponent();
      builder.CloseElement();
      builder.AddMarkupContent(9, "\r\n");
      builder.OpenComponent<Collapse>(10);
      builder.AddAttribute(11, "ChildContent", (RenderFragment)(content =>
      {
        content.AddContent(12, Body);
      }));
      // Captures the Collapse instance that SetIsCollapsedAsync drives. It exists only after
      // rendering, which is why the stored state is applied in OnAfterRenderAsync.
      builder.AddComponentReferenceCapture(13, value => Collapse = (Collapse)value);
      builder.CloseComponent();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
      if (firstRender && !string.IsNullOrWhiteSpace(SessionStoreEntry))
      {
        var State = await ProtectedSessionStore.GetAsync<bool>(SessionStoreEntry);
        // A missing or unreadable entry gives Success false and therefore collapsed. A stored
        // false opens the card, and a stored true keeps it closed.
        await SetIsCollapsedAsync(!State.Success || State.Value, false);
      }

      await base.OnAfterRenderAsync(firstRender);
    }

    #endregion

    [Inject]
    private ProtectedSessionStorage ProtectedSessionStore { get; set; }

    #region private vars ----------------------------------------------

    private Collapse Collapse;

    private bool _IsCollapsed = true;
    #endregion
  }
}
