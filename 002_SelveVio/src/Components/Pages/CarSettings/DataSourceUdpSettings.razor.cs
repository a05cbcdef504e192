/*
 * Modal form for a car's UDP data source. OnParametersSet copies the port and the LTE65 IP into
 * bound properties. Apply writes them into a clone and hands that clone to Car.AddDataSource, so
 * the DataSource parameter itself is not edited.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.ComponentModel.DataAnnotations;
using SelveVio.Components.Shared;
using SelveVio.Telemetry;

namespace SelveVio.Components.Pages.CarSettings;

public partial class DataSourceUdpSettings : ModalFormBase
{
    [Parameter]
    [EditorRequired]
    public FM40Car Car { get; set; } = null!;

    [Parameter]
    [EditorRequired]
    public DataSourceUdp DataSource { get; set; } = null!;

    [Required(ErrorMessage = "Enter the UDP port used to receive data.")]
    [Range(1, 65535, ErrorMessage = "The UDP port has to be between 1 and 65535")]
    public int Port { get; private set; }

    public string LTE65_IP { get; private set; } = "";

    protected override void Apply()
    {
        var changedDataSource = DataSource.Clone();
        // The Range rule on Port lies within ushort's 0–65535 span.
        changedDataSource.Port = (ushort)Port;
        changedDataSource.LTE65.IP = LTE65_IP;
        Car.AddDataSource(changedDataSource);
    }

    protected override void OnParametersSet()
    {
        Port = DataSource.Port;
        LTE65_IP = DataSource.LTE65.IP;
        base.OnParametersSet();
    }
}
