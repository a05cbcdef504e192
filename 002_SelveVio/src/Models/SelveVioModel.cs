using System.Collections.ObjectModel;
using SelveVio.DirectLink;
using SelveVio.Telemetry;

namespace SelveVio.Models
{
    /// <summary>
    /// What the screens show: the configured cars grouped into Connections (a WebsocketConnection per
    /// DirectLink region/token with its cars, then each other car) and the log lines.
    /// </summary>
    public class SelveVioModel
    {
        private readonly Service Service;
        public ServiceConfig Config => Service.Config;
        public ObservableCollection<object> Connections { get; } = [];
        /// <summary>Writers lock it (ToArrayLocked readers do).</summary>
        public ObservableCollection<LogEntry> LogEntries { get; } = [];

        public SelveVioModel(Service service)
        {
            Service = service;
            Logging.Log += (text, color) =>
            {
                lock (LogEntries)
                    LogEntries.Add(new LogEntry(DateTime.Now, text, color));
            };
            Config.Cars.CollectionChanged += (s, e) => UpdateConnections();
            UpdateConnections();
        }

        private void UpdateConnections()
        {
            lock (Connections)
            {
                var cars = Config.CarsSafe;
                foreach (var connection in Connections.OfType<WebsocketConnection>())
                    lock (connection.ItemList)
                    {
                        connection.ItemList.Clear();
                        connection.ItemList.AddRange(cars.Where(connection.Owns));
                    }
                foreach (var car in cars)
                {
                    if (car.DirectLinkDataSource is { } ds)
                    {
                        if (!Connections.OfType<WebsocketConnection>().Any(c => c.Owns(car)))
                        {
                            var connection = new WebsocketConnection { Region = ds.Region, Token = ds.Token };
                            connection.ItemList.Add(car);
                            connection.WebSocketClient = WebSocketClient.Start(ds.Region, ds.Token);
                            Connections.Add(connection);
                        }
                    }
                    else if (!Connections.Contains(car))
                        Connections.Add(car);
                }
                foreach (var car in Connections.OfType<ICar>().Except(cars).ToArray())
                    Connections.Remove(car);
            }
        }

        /// <summary>Ends the connection and removes its cars from the configuration.</summary>
        public void Delete(WebsocketConnection connection)
        {
            // Cars first: while the connection is listed, removing one car does not make a new connection for the others.
            foreach (var car in connection.Items)
                Config.RemoveCar(car);
            connection.WebSocketClient = null;
            lock (Connections)
                Connections.Remove(connection);
            Program.SaveConfiguration(true);
        }

        public void Delete(ICar car)
        {
            Config.RemoveCar(car);
            Program.SaveConfiguration(true);
        }

        public void Delete(IFM40DataSource dataSource, FM40Car car)
        {
            car.RemoveDataSource(dataSource);
            Program.SaveConfiguration(true);
        }
    }
}
