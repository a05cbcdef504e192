/*
 * Code-behind for a Blazor settings page that re-renders on every tick of a program-wide timer and
 * whenever the model's connection collection changes, and opens an edit dialog for the
 * configuration object the user picks. The handlers are attached in OnInitialized and detached in
 * Dispose, so the two must stay paired. Edit picks a modal form by the runtime type of its first
 * argument, and OnFormClosed re-renders and saves the configuration only after OK.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using SelveVio.Components.Shared;
using SelveVio.DirectLink;
using static SelveVio.DirectLink.WebSocketClient;
using SelveVio.ExternalTelemetry;
using SelveVio.ExternalTelemetry.WinTax;
using SelveVio.TELLEZA;
using SelveVio.Models;
using SelveVio.Settings;
using SelveVio.Telemetry;
using static SelveVio.Components.Shared.ModalForm;

namespace SelveVio.Components.Pages.CarSettings
{
    public partial class Configure : IDisposable
    {

        /// <summary>
        /// Groups a websocket connection with its display name, optional car info and optional car.
        /// </summary>
        private class WebConnEntry
        {
          public bool Active; 

          public string Name; 
          public CarInfo? DicEntry;

          public WebsocketConnection WebsocketConnection; 

          public WebConnEntry(WebsocketConnection websocketConnection, string name, CarInfo? dicEntry, ICar? car)
          {
            WebsocketConnection = websocketConnection;
            Name = name;
            DicEntry = dicEntry;
            Car = car;
          }

          public ICar? Car { get; set; }
        }



        private List<WebConnEntry> WebConnEntries = new List<WebConnEntry>();
      
        private ModalFormPlace ModalForms;
        /// <summary>
        /// Reads AppSettings.Default.Proxy on each access rather than holding a copy.
        /// </summary>
        private ProxySettings Proxy => AppSettings.Default.Proxy;


        protected override void OnInitialized()
        {
            base.OnInitialized();
            Model.Connections.CollectionChanged += OnCarsChanged;
            Program.TimerElapsed += OnRefreshTimer;
        }

        public void Dispose()
        {
            // Without these removals, the events would keep referencing the disposed page and keep
            // asking it to re-render.
            Model.Connections.CollectionChanged -= OnCarsChanged;
            Program.TimerElapsed -= OnRefreshTimer;
        }

        private void OnRefreshTimer(object? sender, EventArgs args)
        {
            // StateHasChanged must run on the renderer's synchronization context, which
            // InvokeAsync supplies regardless of the thread raising the event.
            InvokeAsync(() =>
            {
                try { StateHasChanged(); } catch { /*Ignoring. May be triggered after screen is closed: ... WDPlayer.Model.Cars has changed ...*/ }
            });
        }

        private void OnCarsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
        {
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        private void Edit(params object[] args)
        {
            object source = args[0];

            // A websocket entry becomes a new FM40Car with one websocket data source copying its
            // region, token and name, so it falls through to the FM40Car branch; edits apply to
            // that new object, not the entry.
            if (source is WebConnEntry entry)
            {
              var fm40Car = new FM40Car();
              fm40Car.Name = entry.Name;
              fm40Car.XmlDataSources = [new DataSourceWebSocket { Region = entry.WebsocketConnection.Region, Token = entry.WebsocketConnection.Token, Name = entry.Name }];
              source = fm40Car;
            }

            // The first matching type wins, and a source of any other type opens nothing; the UDP
            // form gets the whole args array bound to the names DataSource and Car.
            if (source is WebsocketConnection websocketConnection)
                ModalForms.Show(typeof(IxdalinCloudSettings), "Item", websocketConnection);

            else if (source is FM40Car fm40Car)
                ModalForms.Show(typeof(FM40CarSettings), "Car", fm40Car);

            else if (source is TELLEZACar tellezaCar)
                ModalForms.Show(typeof(TELLEZACarSettings), "Car", tellezaCar);

            else if (source is WinTaxCar winTaxCar)
                ModalForms.Show(typeof(WinTaxCarSettings), "Car", winTaxCar);

            else if (source is SelveVio.ExternalTelemetry.Car extCar)
                ModalForms.Show(typeof(ExTCarSettings), "Car", extCar);

            else if (source is DataSourceUdp dataSourceUdp)
                ModalForms.Show(typeof(DataSourceUdpSettings), ["DataSource", "Car"], args);
        }

        /// <summary>
        /// Any button other than OK leaves the configuration unsaved.
        /// </summary>
        private void OnFormClosed(ModalForm.eButton result)
        {
            if (result == ModalForm.eButton.Ok)
            {
                // "OK" clicked
                StateHasChanged();
                Program.SaveConfiguration(true);
            }
        }
    }
}
