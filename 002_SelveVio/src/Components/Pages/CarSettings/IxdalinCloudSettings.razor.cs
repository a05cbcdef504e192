/*
 * Edits one web-socket connection in a modal form: OnParametersSet loads the connection's region
 * and token into the form, and Apply writes them back, restarts the client when needed and adds
 * copies of the connection's cars to the configuration. A custom Direct Link URL appears as the
 * pseudo-region "Other", with the URL kept in OtherRegion.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components;
using SelveVio.Components.Shared;
using SelveVio.DirectLink;
using SelveVio.Models;
using static SelveVio.Settings.TelemetrySettings;

#nullable disable

namespace SelveVio.Components.Pages.CarSettings;

public partial class IxdalinCloudSettings : ModalFormBase
{
    [Inject]
    private SelveVioModel Model { get; set; }

    [Required(ErrorMessage = "Select the region")]
    public string Region { get; private set; } = string.Empty;

    [Required(ErrorMessage = "Enter your token")]
    public string Token { get; private set; } = string.Empty;

    private WebSocketSettings.UrlItem OtherRegion { get; } = new() { Region = "Other" };

    [Parameter]
    [EditorRequired]
    public WebsocketConnection Item { get; set; }

    [CustomValidation(typeof(IxdalinCloudSettings), nameof(IsOtherRegionUrlValid))]
    public string OtherRegionUrl { get => OtherRegion.Url; private set => OtherRegion.Url = value; }

    public static ValidationResult IsOtherRegionUrlValid(string url, ValidationContext context)
    {
        var form = (IxdalinCloudSettings)context.ObjectInstance;
        // Fails only when "Other" is selected but the URL item still reports a predefined region,
        // so a custom URL is required.
        if (form.Region == form.OtherRegion.Region && form.OtherRegion.IsPredefinedRegion)
        {
            return new ValidationResult("Please enter the Url of your Direct Link Service!");
        }
        return ValidationResult.Success;
    }

    protected override void OnParametersSet()
    {
        Region = Item?.Region ?? string.Empty;
        Token = Item?.Token ?? string.Empty;
        // A stored region that is itself a Direct Link URL is shown as "Other", with the URL in
        // the text field.
        if (WebSocketSettings.UrlItem.IsDirectLinkUrl(Region))
        {
            OtherRegion.Url = Region;
            Region = OtherRegion.Region;
        }
        base.OnParametersSet();
    }

    protected override void Apply()
    {
        Item.Region = AppSettings.Default.Telemetry.WebSocket.SelectRegion(Region == OtherRegion.Region ? OtherRegion.Url : Region);
        Item.Token = Token;
        // The client restarts only when there is none or the region or token changed, so applying
        // unchanged settings keeps the running client.
        if (Item.WebSocketClient == null || Item.WebSocketClient.Region != Item.Region || Item.WebSocketClient.Token != Item.Token)
        {
            Item.WebSocketClient = WebSocketClient.Start(Item.Region, Item.Token);
        }
        // Each car is cloned before its data source gets the new region and token, so the
        // connection's own items stay untouched.
        foreach (var car in Item.Items.Select(c => (ICar)c.Clone()))
        {
            var ds = car.DirectLinkDataSource;
            ds.Region = Item.Region;
            ds.Token = Item.Token;
            Model.Config.AddCar(car);
        }

        // This check stops a repeated Apply from adding the connection twice.
        if (!Model.Connections.Contains(Item)) Model.Connections.Add(Item);
    }
}
