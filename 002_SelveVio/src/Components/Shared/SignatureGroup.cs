/*
 * Exposes each field of the Protection parameter as its own property that reads and writes
 * straight through to that object.
 */
using Microsoft.AspNetCore.Components;

namespace SelveVio.Components.Shared
{
  public partial class SignatureGroup
  {
    [Parameter]
    public AppSettings.Signature Protection { get; set; } = new();
    public bool EnableProtection { get => Protection.Enabled; set => Protection.Enabled = value; }
    public string PasswordHint { get => Protection.Hint; set => Protection.Hint = value; }
    public string Password { get => Protection.Password; set => Protection.Password = value; }
  }
}
