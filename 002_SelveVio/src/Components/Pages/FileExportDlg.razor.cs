/*
 * Exports the car's current stream to a file from a modal dialog, running the export on a
 * background task. Each parameter set creates a fresh export object and resets the range to the
 * whole recording. Choosing a range applies it to that export and clears its file path. Apply
 * copies the path, starts the export and hides the buttons; when the export finishes, a Close
 * button returns.
 */
using BlazorBootstrap;
using Microsoft.AspNetCore.Components;
using System.ComponentModel.DataAnnotations;
using SelveVio.Components.Shared;
using SelveVio.Export;

namespace SelveVio.Components.Pages;

public partial class FileExportDlg : ModalFormBase
{
  [Parameter, EditorRequired]
  public ICar? Car { get; set; }
  private IExportFile? FileExport;
  protected string ExportMessage { get; set; } = string.Empty;
  private Task? ExportTask;

  protected override void OnParametersSet()
  {
    // Car must be set before this runs; if it is missing, the null-forgiving operator leads to a
    // NullReferenceException here.
    FileExport = Car!.CurrentStream.CreateFileExport();
    // Set through the property after FileExport exists, so the new export gets the whole-recording
    // range.
    BeginOfExport = eBeginOfExport.Recording;

    base.OnParametersSet();
  }

  protected override void Apply()
  {
    ExportMessage = "Export is running. Please wait ...";
    FileExport!.FilePath = FilePath;

    ExportTask = Task.Run(() =>
    {
      ExportResult res = FileExport.Export();
      if (res.Success)
      {
        ExportMessage = "Export has completed.";
      }
      else
      {
        ExportMessage = $"Export failed: {res.Exception!.Message}";
      }
      // The dialog is changed on the renderer's thread, not on the export task's.
      InvokeAsync(() =>
      {
        ModalForm!.Buttons = ModalForm.eButton.Cancel;
        ModalForm.CancelText = "Close";
        StateHasChanged();
      });
    });
    // While the export runs, the dialog cannot close and shows no buttons until the task restores
    // Cancel.
    ModalForm.DontClose = true;
    ModalForm.Buttons = ModalForm.eButton.None;
  }

  public enum eBeginOfExport
  {
    Recording,
    CurrentLap,
    PreviousLap
  }

  [Required(ErrorMessage = "Enter the destination file name.")]
  public string? FilePath
  {
    // The path lives on the export object, so it reads null after every range change until the
    // user enters one again.
    get => FileExport!.FilePath;
    private set => FileExport!.FilePath = value;
  }

  private eBeginOfExport _BeginOfExport;
  public eBeginOfExport BeginOfExport
  {
    get => _BeginOfExport;
    private set
    {
      _BeginOfExport = value;
      if (FileExport is not null)
      {
        switch (_BeginOfExport)
        {
          case eBeginOfExport.Recording: FileExport.SetRangeToAll(); break;
          case eBeginOfExport.CurrentLap: FileExport.SetRangeToCurrentLap(); break;
          case eBeginOfExport.PreviousLap: FileExport.SetRangeToPreviousLap(); break;
          default: throw new ArgumentOutOfRangeException($"Unsupported enum value: {BeginOfExport}");
        }
        FileExport.FilePath = null; // ensure to always create a new file path
      }
    }
  }

  [Inject]
  private Models.SelveVioModel Model { get; set; } = null!;
}
