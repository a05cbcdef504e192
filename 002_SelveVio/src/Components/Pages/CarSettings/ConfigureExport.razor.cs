/*
 * Loads the export settings into editable text when the page starts, checks the lap time limit
 * text as a non-negative time span, and writes both values back and saves them in SaveSettings.
 * Edits call SetModified, which enables saving through DisableSave until a save clears the flag
 * again.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using System.ComponentModel.DataAnnotations;

namespace SelveVio.Components.Pages.CarSettings;

public partial class ConfigureExport
{
    public EditForm? Form { get; private set; }

    public string DefaultTemplate { get; set; } = "";

    [CustomValidation(typeof(ConfigureExport), nameof(ValidateTimeSpan), ErrorMessage = "Please enter a valid time span using the format hh:mm:ss")]
    public string LapTimeLimit { get; set; } = "";

    public static ValidationResult ValidateTimeSpan(object? value)
    {
        string text = value as string ?? string.Empty;
        // Blank text passes, so the limit can be left empty; text that does not parse, or a
        // negative span such as "-00:01:00", fails.
        if (!string.IsNullOrWhiteSpace(text) && (!TimeSpan.TryParse(value as string, out var result) || result < TimeSpan.Zero))
        {
            // The message is null, so the attribute's own ErrorMessage is shown instead.
            return new ValidationResult(null);
        }

        return ValidationResult.Success!;
    }

    protected override void OnInitialized()
    {
        var exportSettings = AppSettings.Default.Export;

        DefaultTemplate = exportSettings.DefaultTemplate;
        // A zero limit is shown as an empty field, and SaveSettings turns an empty field back into
        // zero, so zero means no limit is set.
        LapTimeLimit = exportSettings.LapTimeLimit == TimeSpan.Zero ? "" : exportSettings.LapTimeLimit.ToString();
        
        base.OnInitialized();
    }

    private void SaveSettings()
    {
        var exportSettings = AppSettings.Default.Export;

        exportSettings.DefaultTemplate = DefaultTemplate;
        // Anything the validator would reject is stored as zero. For example, "1:30" parses as
        // 01:30:00 and is kept.
        exportSettings.LapTimeLimit = !string.IsNullOrWhiteSpace(LapTimeLimit) && TimeSpan.TryParse(LapTimeLimit, out var lapTimeLimit) && lapTimeLimit >= TimeSpan.Zero
                                      ? lapTimeLimit
                                      : TimeSpan.Zero;

        AppSettings.Save();

        // Clearing the flag makes DisableSave true again until the next edit.
        IsModified = false;
    }

    private bool IsModified { get; set; } = false;

    private bool DisableSave => !IsModified;

    private void SetModified()
    {
        IsModified = true;
    }
}
