/*
 * Modal form for a car's settings. OnParametersSet copies the name, listen port, setup sheet path
 * and protection into the form's properties. Apply writes them onto a clone of the car and passes
 * it to Model.Config.AddCar, so the Car parameter is left unchanged. Protection is rebuilt as a
 * new Signature from the car's values, so edits in the form don't reach Car.Protection.
 */
using Microsoft.AspNetCore.Components;
using System.ComponentModel.DataAnnotations;
using SelveVio.Components.Shared;
using SelveVio.ExternalTelemetry;
using SelveVio.Models;

namespace SelveVio.Components.Pages.CarSettings;

public partial class ExTCarSettings : ModalFormBase
{
    [Parameter]
    [EditorRequired]
    public Car Car { get; set; } = null!;

    [Inject] private SelveVioModel Model { get; set; } = null!;

    [Required(ErrorMessage = "Enter a unique name for the car.")]
    public string Name { get; private set; } = "";

    [Required(ErrorMessage = "Enter the UDP port used to receive data.")]
    [Range(1, 65535, ErrorMessage = "The UDP port has to be between 1 and 65535")]
    public int ListenOnPort { get; private set; }

    [CustomValidation(typeof(SetupsheetFilePath), nameof(SetupsheetFilePath.ValidateFilePath))]
    public string SetupsheetPath { get; private set; } = "";

    [ValidateSignature]
    public AppSettings.Signature Protection { get; private set; } = new AppSettings.Signature();

    protected override void OnParametersSet()
    {
        Name = Car.Name;
        ListenOnPort = Car.ListenOnPort;
        SetupsheetPath = Car.SetupsheetFilePath;

        // Protection shows the car's own setting; it only takes effect while the global protection
        // is enabled. Hint and password come from the car.
        Protection = new AppSettings.Signature(Car.Protection.Enabled, Car.Protection.Hint, Car.Protection.Password) ;
        base.OnParametersSet();
    }

    protected override void Apply()
    {
        var changedCar = Car.Clone();

        changedCar.Name = Name;
        // The Range rule on ListenOnPort lies within ushort's span.
        changedCar.ListenOnPort = (ushort)ListenOnPort;
        changedCar.SetupsheetFilePath = SetupsheetPath;
        // The form's Signature object is assigned as is, so the clone and the form share the same
        // instance.
        changedCar.Protection = Protection;
        Model.Config.AddCar(changedCar);
    }
}
