namespace SelveVio.Pages
{
  [Microsoft.AspNetCore.Authorization.Authorize]
  [Microsoft.AspNetCore.Components.Route("/")]
  public partial class Monitor : Microsoft.AspNetCore.Components.ComponentBase
  {
  }
}
