using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Identity;
using SelveVio.Models;

namespace SelveVio.Components.Pages.Settings;

public partial class ConfigureLogin : ComponentBase
{
  [Inject]
  private UserManager<IdentityUser> UserManager { get; set; } = null!;
  public string Username { get; set; } = "";
  public string Password { get; set; } = "";
  private bool IsModified { get; set; }
  private bool DisableSave => !IsModified;
  public EditForm Form { get; private set; } = null!;

  protected override void OnInitialized()
  {
    var credentials = AppSettings.Default.LoginCredentials;
    Username = credentials.Username;
    Password = credentials.Password;

    base.OnInitialized();
  }

  private void SaveProxySettings()
  {
    var credentials = AppSettings.Default.LoginCredentials;
    try
    {
      // If the username has changed ... it is a new user.
      // The change of a password won't create a new user!

      var user = UserManager.FindByNameAsync(credentials.Username).Result;
      // The user is looked up by the stored name. A missing user or a different entered name
      // creates a new user instead of renaming the old one.
      if (user is null || user.UserName != Username)
      {
        var newUser = new IdentityUser(Username);
        newUser.EmailConfirmed = true;
        var created = UserManager.CreateAsync(newUser, Password).Result;
        // A rejected user (e.g. a password the policy refuses) keeps the old one and the settings.
        if (!created.Succeeded)
        {
          throw new InvalidOperationException(string.Join(" ", created.Errors.Select(e => e.Description)));
        }
        // The old user is deleted only after the new one was created. A failed creation therefore
        // leaves the old login in place.
        if (user is not null)
        {
          UserManager.DeleteAsync(user).Wait();
        }
      }
      else // Change password
      {
        // A password the policy refuses keeps the old one and the settings, as for a new user.
        foreach (var validator in UserManager.PasswordValidators)
        {
          // Every registered validator must accept the password before the hash is replaced. The
          // first rejection aborts.
          var validated = validator.ValidateAsync(UserManager, user, Password).Result;
          if (!validated.Succeeded)
          {
            throw new InvalidOperationException(string.Join(" ", validated.Errors.Select(e => e.Description)));
          }
        }
        var hasher = new PasswordHasher<IdentityUser>();
        user.PasswordHash = hasher.HashPassword(user, Password);
      }
    }
    catch (Exception ex)
    {
      System.Logging.Write("Failed to change Login user!", ex);
      return;
    }

    // Reached only when the identity change succeeded. Any failure returns from the catch and
    // keeps the stored credentials.
    credentials.Username = Username;
    credentials.Password = Password;

    AppSettings.Save();
    IsModified = false;
  }

  private void SetModified()
  {
    IsModified = true;
  }
}
