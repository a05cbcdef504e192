/*
 * Edits a copy of a car's settings in a modal form and writes them back on apply. The Car setter
 * copies the incoming car once, fills the form fields from that copy and adds a blank source row.
 * The validators check the fields, then Apply copies the fields onto the copy, drops incomplete
 * source rows and passes the copy to the configuration through AddCar.
 */
namespace SelveVio.Pages;

using AppSettings;

using Microsoft.AspNetCore.Components;

using SelveVio.TELLEZA;
using SelveVio.Models;

using System.ComponentModel.DataAnnotations;

public partial class TELLEZACarSettings : SelveVio.Shared.ModalFormBase
{
  private TELLEZACar _Car;

  [Parameter]
  public TELLEZACar Car
  {
    get => _Car;
    set
    {
      // A null value clears the copy so the next car is copied afresh; a new car arriving while a
      // copy exists is ignored, which keeps edits in progress.
      if(value == null)
        this._Car = value;
      if(this._Car == null && value != null)
      {
        this._Car = value.Clone();
        // The clone shares the channel list with the car passed in, so the rows are copied too.
        this._Car.DistSources = value.DistSources.Select(ds => new DistSource() { DistSourceKind = ds.DistSourceKind, Name = ds.Name }).ToList();

        this.OnDistSourceChanged();

        this.ListenOnPort = this._Car.ListenOnPort;

        this.SetupsheetPath = this._Car.SetupsheetFilePath;

        this.UserConfigFolder = this._Car.UserConfigFolder;

        // Protection shows the car's own flag; it only takes effect while protection is enabled
        // globally too.
        this.Protection = new Signature(this.Car.Protection.Enabled, this.Car.Protection.Hint, this.Car.Protection.Password);
      }
    }
  }

  protected override void Apply()
  {
    // ValidateListenOnPort has kept the port within 1..65535, so the cast keeps the value.
    this.Car.ListenOnPort = (ushort)this.ListenOnPort;
    this.Car.SetupsheetFilePath = this.SetupsheetPath;
    this.Car.UserConfigFolder = this.UserConfigFolder;
    this.Car.Protection = this.Protection;

    // Rows missing a kind or a name, including the blank row added for input, are removed before
    // the car is saved.
    this.Car.DistSources.RemoveRange(this.Car.DistSources.Where(ds => ds.DistSourceKind == DistSourceKind.None || string.IsNullOrWhiteSpace(ds.Name)).ToArray());

    this.Model.Config.AddCar(this.Car);
  }

  [Required(ErrorMessage = "Enter a unique name for the car.")]
  public string Name
  {
    get => this.Car.Name;
    set => this.Car.Name = value;
  }

  [CustomValidation(typeof(TELLEZACarSettings), nameof(TELLEZACarSettings.ValidateListenOnPort))]
  public int ListenOnPort { get; set; }

  public static ValidationResult ValidateListenOnPort(object value, ValidationContext context)
  {
    // The car is read from the form being validated. A direct-link car skips the port check,
    // otherwise a non-int value, 0 or 70000 each fail.
    TELLEZACar car = (context.ObjectInstance as TELLEZACarSettings).Car;

    if(!car.IsDirectLink)
    {
      int port;

      if(value is int)
        port = (int)value;
      else
        return new ValidationResult("Enter the UDP port used to receive data.");

      if(port < 1 || port > 65535)
        return new ValidationResult("The UDP port has to be between 1 and 65535");
    }

    return ValidationResult.Success;
  }

  [SelveVio.Shared.FolderExists("The DCP Config folder doesn't exist")]
  public string UserConfigFolder
  {
    get => this.Car.UserConfigFolder;
    set => this.Car.UserConfigFolder = value;
  }

  [SelveVio.Shared.ValidateSignature()]
  public Signature Protection { get; set; }

  private void OnDistSourceChanged()
  {
    // With no rows, All is true, so an empty list also gets one blank row to fill in.
    if(this.Car.DistSources.All(ds => ds.DistSourceKind != DistSourceKind.None && !string.IsNullOrWhiteSpace(ds.Name)))
      this.Car.DistSources.Add(new DistSource() { DistSourceKind = DistSourceKind.None });
  }

  [Inject]
  SelveVioModel Model { get; set; }

  [CustomValidation(typeof(SelveVio.Shared.SetupsheetFilePath), nameof(SelveVio.Shared.SetupsheetFilePath.ValidateFilePath))]
  public string SetupsheetPath { get; set; } = string.Empty;
}
