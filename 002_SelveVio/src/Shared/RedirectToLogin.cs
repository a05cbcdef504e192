using Microsoft.AspNetCore.Components;

namespace SelveVio.Components.Shared
{
  /// <summary>
  /// Sends the browser to the login page as soon as it is initialized, and renders nothing itself.
  /// </summary>
  public class RedirectToLogin : ComponentBase
  {
    #region Protected properties -------------------------------------------

    [Inject] protected NavigationManager NavigationManager { get; set; }

    #endregion

    #region Protected methods ----------------------------------------------
    protected override void OnInitialized()
    {
      base.OnInitialized();
      // Relative path, so it resolves against the app's base URI; forceLoad because the login page is not a Blazor page.
      NavigationManager.NavigateTo(@"Identity/Account/Login", forceLoad: true);
    }

    #endregion
  }
}
