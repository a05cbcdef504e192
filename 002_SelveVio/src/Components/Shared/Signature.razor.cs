/*
 * Keeps a local Protection instance seeded from AppSettings.Default for editing, then writes it
 * back and saves only when a field differs; IsModified gates saving.
 */
using Microsoft.AspNetCore.Components;
using System.ComponentModel.DataAnnotations;

namespace SelveVio.Components.Shared
{
  public partial class Signature
  {
    public Microsoft.AspNetCore.Components.Forms.EditForm Form { get; private set; }

    [ValidateSignature]
    public AppSettings.Signature Protection { get; } = new();

    protected override void OnInitialized()
    {
      // Fields are copied into the separate instance, so unsaved edits never reach
      // AppSettings.Default.
      AppSettings.Signature stored = AppSettings.Default.Protection;
      Protection.Enabled = stored.Enabled;
      Protection.Hint = stored.Hint;
      Protection.Password = stored.Password;
      base.OnInitialized();
    }

    private void SaveSettings()
    {
      AppSettings.Signature oldProtection = AppSettings.Default.Protection;
      // When all three fields match, nothing is written or saved, yet IsModified is still cleared.
      if (oldProtection.Enabled != Protection.Enabled || oldProtection.Hint != Protection.Hint || oldProtection.Password != Protection.Password)
      {
        // Store a copy, so the form keeps editing its own instance.
        AppSettings.Default.Protection = new AppSettings.Signature(Protection.Enabled, Protection.Hint, Protection.Password);
        AppSettings.Save();
      }
      IsModified = false;
    }

    private bool IsModified { get; set; }
    /// <summary>
    /// Saving stays disabled until SetModified runs, and again after each save.
    /// </summary>
    private bool DisableSave => !IsModified;

    private void SetModified()
    {
      IsModified = true;
    }
  }
}
