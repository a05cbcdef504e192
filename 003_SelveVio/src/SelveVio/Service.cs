/*
 * Runs the backend service: it loads and watches an XML configuration, starts the configured cars,
 * and serves a UDP socket and a TCP listener on the configured server port. Start creates the
 * cancellation sources, starts the statistics timer and calls Initialize, which derives ServerId,
 * starts the cars, waits two seconds and launches the service-port loop. Stop stops the cars,
 * drains tasks registered through RunTask, then cancels the ports. The port loop rebinds both
 * listeners whenever StopServicePorts is cancelled, and while they run a timer broadcasts server
 * info. Config, ClientSessions and the network interface list are used as locks shared by the
 * reload task, the timers and the senders.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Xml.Serialization;
using Ixdalin.Tools;
using Ixdalin.Types.DCP;
using SelveVio.DirectLink;
using SelveVio.TELLEZA;
using SelveVio.Sessions;
using SelveVio.Telemetry;
using static SelveVio.WDSCommand;
using Timer = System.Threading.Timer;

namespace SelveVio;

public partial class Service
{
    /// <summary>
    /// Chooses the transport in SendWDSPacketTo: Tcp sends over each session's own connection, and
    /// Udp sends over the shared service UDP socket to the session's UDP or broadcast endpoint.
    /// </summary>
    internal enum SocketKind
    {
        Tcp,
        Udp
    }

    /// <summary>
    /// Cancelled only in Stop; it ends the ServicePortAsync loop and makes BroadcastServerInfo
    /// return before broadcasting.
    /// </summary>
    private CancellationTokenSource CancelSource;
    /// <summary>
    /// ServicePortAsync replaces this on every pass of its loop, so cancelling the current instance
    /// ends only that pass; both listeners stop and the loop recreates them, which is how a
    /// ServerPort change takes effect.
    /// </summary>
    private CancellationTokenSource StopServicePorts;

    public ServiceConfig Config;

    private FileSystemWatcher ConfigFileWatcher;

    /// <summary>
    /// Null whenever the UDP listener is not running; RunServiceSocketAsync sets it and clears it,
    /// and the broadcast path tests it under the Interfaces lock before sending.
    /// </summary>
    private UdpClient ServiceUdpClient;

    /// <summary>
    /// Set in Initialize and sent in server info, car messages and DCP info packets.
    /// </summary>
    internal uint ServerId { get; set; }
    internal string TempFolder => AppSettings.Default.TempFolder;

    internal bool IsRunning { get; private set; }

    public bool ServicePortsValid => ServiceUdpClient is not null;

    public ClientSessionList ClientSessions { get; } = new();

    public Service()
    {
        // When a car begins recording, a DCP info packet is pushed to every session watching that
        // car (carId 0 and no single target session).
        Config = new ServiceConfig(this);
        Config.BeginRecording += (s, e) => SendDcpInfo(s as IWdsCar, 0, null);
        // These static events let the service follow each web socket client's car dictionary for
        // as long as the client exists.
        WebSocketClient.WebSocketClientAdded += WebSocketClient_WebSocketClientAdded;
        WebSocketClient.WebSocketClientRemoved += WebSocketClient_WebSocketClientRemoved;
    }

    /// <summary>
    /// Runs once before the first Service is used, registering both interface types with XmlHelper
    /// ahead of any configuration load or save.
    /// </summary>
    static Service()
    {
        XmlHelper.RegisterBaseType(typeof(IWdsCar));
        XmlHelper.RegisterBaseType(typeof(IDataSource));
    }

    #region Task registry

    /// <summary>
    /// Holds the tasks started through RunTask, which Stop waits for; each entry removes itself
    /// when its task finishes.
    /// </summary>
    private readonly List<Task> Tasks = [];
    /// <summary>
    /// Starts as a completed task, so waiting on it is harmless before Initialize has launched the
    /// port loop.
    /// </summary>
    private Task ServicePortsTask = Task.CompletedTask;
    /// <summary>
    /// Starts completed so the first reload and save are not blocked; ReloadConfiguration replaces
    /// it only after it has finished, so at most one reload runs at a time.
    /// </summary>
    private Task ReloadConfigTask = Task.CompletedTask;
    private Timer BroadcastTimer;
    /// <summary>
    /// Non-null only while a delayed save is pending; Stop uses that to write the pending save
    /// immediately.
    /// </summary>
    private Timer SaveConfigurationTimer;

    /// <summary>
    /// 200 ms interval; the handler stops the timer at entry and restarts it at exit, so passes
    /// never overlap.
    /// </summary>
    private System.Timers.Timer StatisticTimer = new(200);

    /// <summary>
    /// Must run before Stop, because Stop cancels both sources created here. Initialize blocks for
    /// at least two seconds before this method returns.
    /// </summary>
    public void Start()
    {
        CancelSource = new CancellationTokenSource();

        // Also stop service ports; avoids unnecessary error messages because socket listeners are still blocking
        StopServicePorts = new CancellationTokenSource();

        // Attached here and detached in Stop, so a Start after a Stop does not attach the handler
        // twice.
        StatisticTimer.Elapsed += StatisticTimer_Elapsed;
        StatisticTimer.Start();

        Initialize();

        AppSettings.Default.PropertyChanged += AppSettings_PropertyChanged;
    }

    /// <summary>
    /// Order matters here: cars are stopped and outstanding RunTask work is drained before the port
    /// sources are cancelled, and the port loop is awaited before IsRunning is cleared; a pending
    /// delayed save is then written at once.
    /// </summary>
    public void Stop()
    {
        AppSettings.Default.PropertyChanged -= AppSettings_PropertyChanged;
        StatisticTimer.Stop();

        // Holding Config blocks a concurrent configuration reload while all cars are stopped; the
        // wait is synchronous inside the lock.
        lock (Config)
        {
            Task.WhenAll(Config.Cars.Select(c => c.Stop())).Wait();
        }

        if (Tasks.Count > 0)
        {
            Task[] tasks;
            // Copied under the lock because finishing tasks remove themselves from the list while
            // Stop is waiting.
            lock (Tasks) tasks = Tasks.ToArray();
            Task.WaitAll(tasks);
        }

        ConfigFileWatcher?.Dispose();
        ConfigFileWatcher = null;

        // Cancelling CancelSource lets ServicePortAsync leave its loop, and cancelling the current
        // StopServicePorts ends the running pass by stopping both listeners.
        CancelSource.Cancel();
        StopServicePorts.Cancel();

        // Also wait for service port task
        ServicePortsTask.Wait();

        IsRunning = false;

        StatisticTimer.Elapsed -= StatisticTimer_Elapsed;

        // A non-null timer means a delayed save is still pending; noDelay writes it now and
        // disposes the timer.
        if (SaveConfigurationTimer != null)
        {
            SaveConfiguration(noDelay: true);
        }
    }

    /// <summary>
    /// Only two property names are handled, and every other change is ignored.
    /// </summary>
    private async void AppSettings_PropertyChanged(object sender, PropertyChangedEventArgs args)
    {
        switch (args.PropertyName)
        {
            // Only started cars whose current protection object differs by reference from what
            // SelectActualProtection now returns are affected; all of them are stopped first, and
            // only then are they all started again.
            case "Protection":
                {
                    // Stop and restart cars whose protection changed
                    IWdsCar[] stopStartCars =
                    [..Config.Cars.Cast<IWdsCar>().Where(car => car.IsStarted &&
                        !ReferenceEquals(car.ActualProtection, car.SelectActualProtection()))];

                    // stops cars with changed encryption keys
                    await stopStartCars.Select(car => car.Stop()).WhenAll().ConfigureAwait(false);

                    // start it again
                    stopStartCars.ForAll(car => car.Start());

                    break;
                }

            // Cancelling the current StopServicePorts stops both listeners; ServicePortAsync then
            // loops and binds again using the new AppSettings.Default.ServerPort.
            case "ServerPort":
                {
                    StopServicePorts.Cancel();
                    Thread.Sleep(200);
                    // new broadcast timer will be created when service ports are stopped and service is still running
                    break;
                }
        }
    }

    // Wait for all tasks to complete before stopping (avoids collection modified exception)
    internal Task<TResult> RunTask<TResult>(Func<TResult> action) => AddTask(Task.Run(action));
    /// <summary>
    /// Both overloads start the delegate on the thread pool and register the task, so Stop waits
    /// for any work started here.
    /// </summary>
    internal Task RunTask(Action action) => AddTask(Task.Run(action));

    /// <summary>
    /// Tasks is modified only under its lock, here and in the continuation that removes finished
    /// tasks, and Stop takes its snapshot under the same lock.
    /// </summary>
    private taskType AddTask<taskType>(taskType task) where taskType : Task
    {
        // The task is added and its removal continuation attached under one lock. If the task has
        // already finished, the continuation may run at once, but it still waits for this lock, so
        // the removal always follows the add.
        lock (Tasks)
        {
            Tasks.Add(task);
            // ContinueWith without options also runs for faulted and cancelled tasks, so every
            // outcome removes the entry.
            _ = task.ContinueWith(t => { lock (Tasks) Tasks.Remove(t); });
            return task;
        }
    }

    #endregion

    /// <summary>
    /// Awaiting the previous reload first makes ReloadConfiguration see a completed task and start
    /// a new load for configFile, rather than hand back the running load of another path.
    /// </summary>
    public async Task LoadConfiguration(string configFile)
    {
        // Wait for previous reload before continuing
        await ReloadConfigTask.ConfigureAwait(false);

        // Start reload
        await ReloadConfiguration(configFile).ConfigureAwait(false);
    }

    /// <summary>
    /// A null path reloads the current Config.FullPath, which is how the file watcher calls it.
    /// Watcher events that arrive while a load is running get that running task back, so a burst of
    /// change events leads to a single reload.
    /// </summary>
    private Task ReloadConfiguration(string configFile = null)
    {
        // Make sure task completed
        if (ReloadConfigTask.IsCompleted)
            ReloadConfigTask = Task.Run(() =>
            {
                // The Config lock is taken here and again inside LoadConfigurationImpl; Monitor
                // locks are re-entrant, so the nested lock on the same thread does not block.
                lock (Config)
                {
                    LoadConfigurationImpl(configFile ?? Config.FullPath);
                }
            });

        // A reload already running is returned instead of starting a new one
        return ReloadConfigTask;
    }

    /// <summary>
    /// A missing file and a failed deserialization both leave serviceConfig null, and Config is
    /// then reset from a fresh default ServiceConfig. Only the parse failure is logged as an error;
    /// a missing file still ends with the success message.
    /// </summary>
    private void LoadConfigurationImpl(string configFile)
    {
        lock (Config)
        {
            // An empty FullPath marks the first load, which is logged as Loading; later loads are
            // logged as Reloading.
            var osOp = string.IsNullOrEmpty(Config?.FullPath) ? "Loading" : "Reloading";
            Logging.Write($"{osOp} configuration file: {configFile}");

            // Stop file system watcher before opening file again
            if (Config?.FullPath == configFile)
            {
                ConfigFileWatcher?.Dispose();
                ConfigFileWatcher = null;
            }

            Exception exception = null;
            ServiceConfig serviceConfig = null;
            if (File.Exists(configFile))
            {
                try
                {
                    // FileShare.Read lets other readers open the file during the read, while
                    // writers are refused.
                    using (var stream = new FileStream(configFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        serviceConfig = XmlHelper.Deserialize<ServiceConfig>(stream);
                    }
                }
                catch (Exception ex)
                {
                    exception = ex;
                }
            }

            if (exception != null)
            {
                Logging.Write($"{osOp} configuration file failed: {configFile}", exception, false);
                Logging.Write("Loading empty configuration !!!");
            }

            // The path is stored even when the file did not exist, so a later SaveConfiguration
            // writes to this path.
            Config.FullPath = configFile;
            // Copying into the existing Config rather than replacing it keeps the same object that
            // other code locks on and holds references to.
            Config.CopyFrom(serviceConfig ?? new ServiceConfig());

            // Create file system watcher
            // monitor file ...\.config
            if (ConfigFileWatcher == null)
            {
                // The directory is watched with the file name as filter, so only events for this
                // one file arrive; each event calls ReloadConfiguration without a path, which
                // reloads Config.FullPath.
                ConfigFileWatcher = new FileSystemWatcher(Path.GetDirectoryName(configFile), Path.GetFileName(configFile));
                ConfigFileWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;

                ConfigFileWatcher.Created += (s, e) => ReloadConfiguration();
                ConfigFileWatcher.Renamed += (s, e) => ReloadConfiguration();
                ConfigFileWatcher.Changed += (s, e) => ReloadConfiguration();

                ConfigFileWatcher.EnableRaisingEvents = true;
            }

            Logging.Write($"{osOp} configuration file succeeded");
        }
    }

    /// <summary>
    /// Works in two phases. A normal call arms or re-arms a one-shot timer, so several changes in a
    /// row produce one write; the timer callback calls back with noDelay, which writes the file and
    /// clears the timer.
    /// </summary>
    public void SaveConfiguration(bool noDelay = false)
    {
        lock (Config)
        {
            // With no path, nothing has been loaded yet and there is nowhere to write.
            if (Config.FullPath == null)
                return;

            // Only save if reload is completed
            if (!ReloadConfigTask.IsCompleted)
                return;

            if (!noDelay)
            {
                // ??= reuses a timer that is already pending, and Change restarts its countdown,
                // so every call pushes the write back to Const.SaveConfigDelay after the latest
                // call; Timeout.Infinite makes the timer fire once.
                SaveConfigurationTimer ??= new Timer(state => SaveConfiguration(true));

                // Wait before storing config (to allow multiple setting in a row)
                _ = SaveConfigurationTimer.Change(Const.SaveConfigDelay, Timeout.Infinite);

                return;
            }

            // Stop file system watcher before storing config
            if (ConfigFileWatcher != null)
                ConfigFileWatcher.EnableRaisingEvents = false;

            try
            {
                XmlHelper.Serialize(Config, Config.FullPath);
                Logging.Write($"Saving configuration succeeded: {Config.FullPath}");
            }
            catch (Exception ex)
            {
                Logging.Write($"Saving configuration failed: {Config.FullPath}", ex);
            }
            finally
            {
                if (ConfigFileWatcher != null)
                    ConfigFileWatcher.EnableRaisingEvents = true;
                // Disposing here also covers the immediate save from Stop, so a later delayed call
                // creates a fresh timer.
                SaveConfigurationTimer?.Dispose();
                SaveConfigurationTimer = null;
            }
        }
    }

    /// <summary>
    /// Runs synchronously from Start and blocks for at least two seconds.
    /// </summary>
    private void Initialize()
    {
        // The interface list is locked while adapters are refreshed and read; port teardown and
        // broadcasts lock the same list.
        lock (AppSettings.Default.Network.Interfaces)
        {
            AppSettings.Default.Network.RefreshNetworkAdapters();

            // Get ServerId from the first active interface address, otherwise a random one
            ServerId = AppSettings.Default.Network.Interfaces.Where(iface => iface.Active && iface.Iface.GetIPProperties().GatewayAddresses.Count > 0)
                                                              .SelectMany(iface => iface.Iface.GetIPProperties().UnicastAddresses)
                                                              .Where(unicastAddr => unicastAddr.Address.AddressFamily == AddressFamily.InterNetwork)
                                                              .Select(unicastAddr => BitConverter.ToUInt32(unicastAddr.Address.GetAddressBytes()))
                                                              .Concat(Enumerable.Repeat((uint)(new Random().Next(0, 0xffffff) << 8 | 0xe0), 1))
                                                              .First();

            var version = GetType().Assembly.GetName().Version;
            // MajorRevision and MinorRevision are the high and low 16 bits of Revision, so this
            // text differs from the packed Major.Minor.Build.Revision value sent in
            // SendServerInfo.
            Logging.Write($"SelveVio v{version.Major}.{version.MajorRevision:D2}.{version.MinorRevision:D3} (ServerId = {ServerId:X8})");
        }

        // IsRunning is set before the cars are started.
        IsRunning = true;

        Config.CarsSafe.ForAll(c => c.Start());

        // Wait some time to let the cars establish their connection
        Task.Delay(2000).Wait();

        // Not awaited here: the loop runs until Stop cancels CancelSource, and Stop waits on this
        // task.
        ServicePortsTask = ServicePortAsync();
    }

    /// <summary>
    /// Each pass creates a fresh StopServicePorts and starts both listeners with its token. If
    /// neither has completed yet, a broadcast timer runs until both end. If either has already
    /// ended, the other is cancelled and the pass waits until the new source is cancelled, by a
    /// ServerPort change or by Stop, before the loop checks CancelSource and tries again.
    /// </summary>
    private async Task ServicePortAsync()
    {
        var cancelToken = CancelSource.Token;
        while (!cancelToken.IsCancellationRequested)
        {
            StopServicePorts = new CancellationTokenSource();

            var runServiceSocketTask = RunServiceSocketAsync(StopServicePorts.Token);
            var acceptClientTask = AcceptClientAsync(StopServicePorts.Token);

            // Wait to complete -> OK
            if (!(acceptClientTask.IsCompleted || runServiceSocketTask.IsCompleted))
            {
                // Broadcast at least every 5 s
                BroadcastTimer = new Timer(o => BroadcastServerInfo(), null, 0, Const.BroadcastInterval);

                await Task.WhenAll([runServiceSocketTask, acceptClientTask]).ConfigureAwait(false);

                // Disposed under the Interfaces lock, so disposal cannot fall in the middle of a
                // BroadcastServerInfo pass, which holds that lock while sending.
                lock (AppSettings.Default.Network.Interfaces)
                    BroadcastTimer?.Dispose();
                BroadcastTimer = null;
            }
            else
            {
                var tcs = new TaskCompletionSource();

                Logging.Write("SelveVio Backend Services cannot be started!", ConsoleColor.Red);

                StopServicePorts.Cancel();
                await Task.WhenAll([runServiceSocketTask, acceptClientTask]).ConfigureAwait(false);

                StopServicePorts = new CancellationTokenSource();
                // Cancelling this new source completes tcs, which releases the await below; the
                // using then removes the registration when the pass ends.
                using var registration = StopServicePorts.Token.Register(() => tcs.SetResult());

                await tcs.Task.ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Binds the UDP socket on ServerPort with broadcast enabled, then hands each received datagram
    /// to ProcessServiceRequest one at a time on this loop. Receive errors are logged and the loop
    /// continues; only cancellation of the token ends it. If the bind fails, the task completes
    /// without awaiting.
    /// </summary>
    private async Task RunServiceSocketAsync(CancellationToken cancelToken)
    {
        try
        {
            ServiceUdpClient = new UdpClient(AppSettings.Default.ServerPort) { EnableBroadcast = true };
            ServiceUdpClient.IgnoreConnectionReset();

            Logging.Write($"TID {Thread.CurrentThread.ManagedThreadId} SelveVio listing on UDP port: {AppSettings.Default.ServerPort}!", ConsoleColor.Green);

            while (true)
            {
                try
                {
                    // ReceiveAsync with a cancelled token throws OperationCanceledException, which
                    // the catch below turns into a break.
                    var message = await ServiceUdpClient.ReceiveAsync(cancelToken).ConfigureAwait(false);
                    ProcessServiceRequest(ServiceUdpClient, message);
                }
                catch (Exception ex)
                {
                    if (cancelToken.IsCancellationRequested)
                        break;

                    Logging.Write(ex, false);
                }
            }

            Logging.Write($"TID {Thread.CurrentThread.ManagedThreadId} SelveVio UDP port stopped", ConsoleColor.Red);
        }
        catch (Exception ex)
        {
            Logging.Write($"Couldn't initialize SelveVio UDP socket on UDP port: {AppSettings.Default.ServerPort}!", ex, false);
        }
        finally
        {
            // The client is cleared under the ClientSessions lock, the same lock SendWDSPacketTo
            // uses for its null check, and under the Interfaces lock, which a broadcast holds.
            lock (AppSettings.Default.Network.Interfaces)
            lock (ClientSessions)
            {
                ServiceUdpClient?.Dispose();
                ServiceUdpClient = null;
            }
        }
    }

    /// <summary>
    /// Each accepted TCP connection is handed to a new UnknownSession; its RunAsync is started and
    /// not awaited, so the loop returns straight to accepting.
    /// </summary>
    private async Task AcceptClientAsync(CancellationToken cancelToken)
    {
        TcpListener tcpListener;
        try
        {
            tcpListener = new TcpListener(IPAddress.Any, AppSettings.Default.ServerPort);
            tcpListener.Start();
            Logging.Write($"SelveVio listing on TCP port: {AppSettings.Default.ServerPort}!", ConsoleColor.Green);
        }
        catch (Exception ex)
        {
            Logging.Write($"Couldn't initialize SelveVio TCP socket on TCP port: {AppSettings.Default.ServerPort}!", ex, false);
            return;
        }

        // The accept call here takes no token; stopping the listener on cancellation makes the
        // pending AcceptTcpClientAsync throw, and the catch then breaks because cancellation was
        // requested.
        using var registration = cancelToken.Register(() => tcpListener.Stop());

        while (true)
        {
            try
            {
                var tcpClient = await tcpListener.AcceptTcpClientAsync().ConfigureAwait(false);
                _ = new UnknownSession(this, tcpClient).RunAsync();
            }
            catch (Exception ex)
            {
                if (cancelToken.IsCancellationRequested)
                    break;

                Logging.Write(ex);
            }
        }
    }

    /// <summary>
    /// Accepts a sender when the network settings report its address as valid, returning the
    /// matching local address in serverIP. If no local address came back but the sender lies in a
    /// granted subnet, the socket's own local address is used, and the result then depends only on
    /// that address being known.
    /// </summary>
    private static bool IsClientEndpointPermitted(UdpClient udpClient, IPEndPoint remoteEndpoint, out IPAddress serverIP)
    {
        var endpointValid = AppSettings.Default.Network.IsClientEndpointValid(remoteEndpoint.Address, out serverIP);

        if (serverIP == null && AppSettings.Default.Network.IsGrantedSubnet(remoteEndpoint.Address))
        {
            // Subnet clients: use the local IP of the existing socket
            serverIP = (udpClient.Client.LocalEndPoint as IPEndPoint)?.Address;
            endpointValid = (serverIP != null);
        }

        return endpointValid;
    }

    /// <summary>
    /// Stopping at entry and restarting at exit means a slow pass delays the next tick instead of
    /// overlapping it. An exception from one car is logged and the loop moves on to the next car.
    /// </summary>
    private void StatisticTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        StatisticTimer.Stop();

        // Update statistics for every stream session
        foreach (var car in Config.CarsSafe.Cast<IWdsCar>())
        {
            if (car.IsStarted)
            {
                try
                {
                    car.UpdateStatistics();
                    car.CurrentStream?.UpdateStatistics();
                }
                catch (Exception ex)
                {
                    Logging.Write($"StatisticTimer elapsed", ex);
                }
            }
        }
        StatisticTimer.Start();
    }

    private void WebSocketClient_WebSocketClientAdded(object sender, EventArgs e)
    {
        (sender as WebSocketClient).CarDictionary.CollectionChanged += WebSocketClient_CarsChanged;
    }

    private void WebSocketClient_WebSocketClientRemoved(object sender, EventArgs e)
    {
        (sender as WebSocketClient).CarDictionary.CollectionChanged -= WebSocketClient_CarsChanged;
    }

    /// <summary>
    /// Only Add and Remove are handled; Replace, Move and Reset are ignored. Added entries create a
    /// car of the matching kind. Removed entries are matched to configured cars by the same web
    /// socket client and a case-insensitive name, then removed after a delay.
    /// </summary>
    private void WebSocketClient_CarsChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                {
                    foreach (var addedCarInfo in e.NewItems.OfType<WebSocketClient.CarInfo>())
                    {
                        switch (addedCarInfo)
                        {
                            case DirectLink.LTE65.LTE65CarInfo:
                                AddFM40Car(addedCarInfo.WebSocketClient, addedCarInfo.Name);
                                break;

                            case DirectLink.TELLEZA.TELLEZACarInfo:
                                AddTELLEZACar(addedCarInfo.WebSocketClient, addedCarInfo.Name);
                                break;

                            default:
                                Logging.Write($"WebSocketClient_CarsChanged: StreamType {addedCarInfo.GetType().Name} not implemented!", ConsoleColor.Yellow);
                                break;
                        }
                    }
                    break;
                }

            case NotifyCollectionChangedAction.Remove:
                {
                    // Entries with no matching car map to null and are dropped before removal.
                    var carsToRemove = e.OldItems.OfType<WebSocketClient.CarInfo>()
                                                 .Select(carInfo => Config.Cars.FirstOrDefault(c => c.DirectLinkDataSource?.WebSocketClient == carInfo.WebSocketClient &&
                                                                                                    (c.Name.CompareNoCase(carInfo.Name) == 0)))
                                                 .Where(car => car != null)
                                                 .ToArray();
                    RemoveCarsAsync(carsToRemove);
                    break;
                }
        }
    }

    /// <summary>
    /// The caller does not wait for this; removal happens on a pool thread about one second after
    /// the change event.
    /// </summary>
    private async void RemoveCarsAsync(ICar[] carsToRemove)
    {
        await Task.Delay(1000).ConfigureAwait(false);

        foreach (var car in carsToRemove)
        {
            Config.RemoveCar(car);
        }
    }

    /// <summary>
    /// The duplicate check is by data-source name only: if any FM40Car already has a web socket
    /// source with this name, nothing is added, whatever its region or token. Otherwise the new car
    /// gets one web socket source carrying the client's region and token, and a delayed save is
    /// scheduled.
    /// </summary>
    private void AddFM40Car(WebSocketClient webSocketClient, string carName)
    {
        if (Config.Cars.OfType<FM40Car>().FirstOrDefault(c => c.XmlDataSources.OfType<DataSourceWebSocket>().Any(dsWebSocket => dsWebSocket.Name == carName)) != null)
            return;

        var newCar = new FM40Car
        {
            Name = carName,
            XmlDataSources =
            [
                new DataSourceWebSocket
                {
                    Region = webSocketClient.Region,
                    Token = webSocketClient.Token,
                    Name = carName
                }
            ]
        };

        Config.AddCar(newCar);
        SaveConfiguration(false);
    }

    private void AddTELLEZACar(WebSocketClient webSocketClient, string carName)
    {
        // An existing TELLEZACar is matched by DirectLinkName alone; the new car uses carName both
        // as its name and as its direct-link name.
        if (Config.Cars.OfType<TELLEZACar>().FirstOrDefault(c => c.DirectLinkName == carName) != null)
            return;

        var newCar = new TELLEZACar
        {
            Name = carName,
            DirectLinkName = carName,
            DirectLinkRegion = webSocketClient.Region,
            DirectLinkToken = webSocketClient.Token,
        };

        Config.AddCar(newCar);
        SaveConfiguration(false);
    }

    /// <summary>
    /// Returns an array copied under the ClientSessions lock, so callers can iterate and send
    /// without holding the lock while sessions are added or removed. A null predicate selects every
    /// session.
    /// </summary>
    private ClientSession[] SelectClientSessions(Func<ClientSession, bool> pred)
    {
        lock (ClientSessions)
        {
            return pred == null
                       ? ClientSessions.ToArray()
                       : ClientSessions.Where(pred)
                                       .ToArray();
        }
    }

    #region Broadcast methods

    /// <summary>
    /// Called from BroadcastTimer. Every session that has a WdsCar first receives a PING car
    /// message over TCP, and then server info goes to two client ports on each local IPv4 broadcast
    /// address.
    /// </summary>
    private void BroadcastServerInfo()
    {
        // Send always server info to active streaming clients
        foreach (var clientSession in SelectClientSessions(cs => cs.WdsCar != null))
        {
            SendCarMsg(clientSession, clientSession.WdsCar, eCarMsg.WDS_CARMSG_PING);
        }

        ClientHost.Cleanup();

        lock (AppSettings.Default.Network.Interfaces)
        {
            // Do this under lock to prevent cancellation of broadcast socket
            if (CancelSource.IsCancellationRequested || ServiceUdpClient == null)
                return;

            foreach (var ipAddr in AppSettings.Default.Network.IPv4Addresses)
            {
                var bcastAddr = ipAddr.GetBroadcastAddress();
                var remoteEP = new IPEndPoint(bcastAddr, Const.ClientPort);

                // ServiceUdpClient is checked above: the UDP socket can close before the TCP
                // listener ends and the timer is disposed; it is disposed under this lock too.
                SendServerInfo(ServiceUdpClient.Client, ipAddr.Address, remoteEP);

                remoteEP = new IPEndPoint(bcastAddr, Const.AlternativeClientPort);

                SendServerInfo(ServiceUdpClient.Client, ipAddr.Address, remoteEP);
            }
        }
    }

    /// <summary>
    /// Builds one server info packet: header fields from settings and ServerId, then one entry per
    /// listed car. VIRTUAL cars are never listed, and when global protection is off, cars with
    /// their own protection enabled are left out as well. Failures while filling the header, or
    /// while writing and sending, are logged with socket details and swallowed.
    /// </summary>
    internal void SendServerInfo(Socket socket, IPAddress serverIP, EndPoint client)
    {
        var carsList = Config.CarsSafe.OfType<IWdsCar>()
                                      .Where(car => (eCarProtocolType)car.Type != eCarProtocolType.VIRTUAL);

        if (!AppSettings.Default.Protection.Enabled)
            carsList = carsList.Where(car => !car.Protection.Enabled);

        var cars = carsList.ToArray();

        tServerInfo serverInfo = default;
        try
        {
            var version = GetType().Assembly.GetName().Version;
            serverInfo.SelveVioVersion = (uint)(version.Major << 24 | version.Minor << 16 | version.Build << 8 | version.Revision);
            if (serverInfo.SelveVioVersion == 0x01000000)
                serverInfo.SelveVioVersion = 0x03020100;

            serverInfo.ServerName = string.IsNullOrWhiteSpace(AppSettings.Default.AliasName)
                                        ? Environment.MachineName
                                        : AppSettings.Default.AliasName;
            serverInfo.ServerId = ServerId;
            serverInfo.bRunning = true;
            serverInfo.ServerIP = serverIP.ToString();
            serverInfo.ServerPort = (ushort)AppSettings.Default.ServerPort;
            serverInfo.MulticastIP = "";
            serverInfo.AlternativeBcastPort = Const.AlternativeClientPort;

            cars.Length.AssignTo(out serverInfo.CarCount);
        }
        catch (Exception ex)
        {
            Logging.Write($"SendServerInfo failed preparing WDSPacket!\n" +
                          $"Socket: {socket.RemoteEndPoint} ({socket.ProtocolType},{socket.Connected}) ServerIP: {serverIP} Client: {client}\n", ex);
            return;
        }

        try
        {
            using var stream = new DataStreamWriter(AppSettings.Default.Protection, false);
            serverInfo.WriteHeader(stream);

            foreach (var car in cars)
            {
                serverInfo.WriteCarInfo(stream, car);
            }

            SendWDSPacket(socket, client, stream.GetBuffer(stream.IsEncrypted ? SignatureStruct.StructSize : 0));
        }
        catch (Exception ex)
        {
            Logging.Write($"SendServerInfo failed sending WDSPacket!\n" +
                          $"Socket: {socket.RemoteEndPoint} ({socket.ProtocolType},{socket.Connected}) ServerIP: {serverIP} Client: {client}\n", ex);
        }
    }

    /// <summary>
    /// Sends to one given session, or else to every session whose WdsCar is car: first the car's
    /// own DCP info, or, when there is no car or it writes none, an info with CarIdValid false;
    /// then any extra streams the car added to dataStreams; and finally a DCP info header with no
    /// body. A null car uses carId and the empty signature, and without a target session it selects
    /// sessions that have no WdsCar.
    /// </summary>
    internal void SendDcpInfo(IWdsCar car, ushort carId, ClientSession toClientSession)
    {
        var clientSessions = toClientSession != null
                                 ? [toClientSession]
                                 : SelectClientSessions(cs => cs.WdsCar == car);

        List<DataStreamWriter> dataStreams = new();
        using (var stream = new DataStreamWriter(car?.ActualProtection ?? AppSettings.Signature.Empty))
        {
            if (car is null || !car.WriteDcpInfo(stream, dataStreams))
            {
                tDcpInfo dcpInfo = new()
                {
                    ServerId = ServerId,
                    CarId = car?.Id ?? carId,
                    CarIdValid = false
                };

                dcpInfo.Write(stream);
            }

            SendWDSPacketToClientSessions(clientSessions, stream);
        }

        // Each extra stream is sent and then disposed here, so this method owns the streams that
        // WriteDcpInfo adds.
        foreach (var stream in dataStreams)
        {
            SendWDSPacketToClientSessions(clientSessions, stream);
            stream.Dispose();
        }

        using var streamInit = new DataStreamWriter(car?.ActualProtection ?? AppSettings.Signature.Empty);
        tDcpInfo dcpInfoInit = new();

        streamInit.WriteHeader(WDS_DCPInfo, dcpInfoInit.Version);
        SendWDSPacketToClientSessions(clientSessions, streamInit);
    }

    /// <summary>
    /// The buffer is taken once and reused for every session. A SocketException for one session is
    /// ignored so the rest still receive the packet, while other exceptions propagate to the
    /// caller.
    /// </summary>
    private void SendWDSPacketToClientSessions(ClientSession[] clientSessions, DataStreamWriter stream)
    {
        var buffer = stream.GetBuffer();

        foreach (var clientSession in clientSessions)
        {
            try
            {
                SendWDSPacket(clientSession, buffer);
            }
            catch (SocketException)
            { }
        }
    }

    /// <summary>
    /// With a given session, only that session receives the packet: over UDP to its UdpEndPoint
    /// when Udp is requested and ResendWithUDP is on, otherwise over its TCP connection. With no
    /// session, every session watching car receives it. False is returned when the UDP socket is
    /// down, even for Tcp, and a SocketException on any session makes the result false while the
    /// loop continues.
    /// </summary>
    internal bool SendWDSPacketTo(ClientSession clientSession, IWdsCar car, DataStreamWriter stream, SocketKind socketKind,
                                  int encryptOffset = 0, [CallerMemberName] string callerName = "")
    {
        var buffer = stream.GetBuffer(encryptOffset);

        if (clientSession != null)
        {
            return socketKind == SocketKind.Udp && AppSettings.Default.Network.ResendWithUDP
                       ? SendWDSPacket(ServiceUdpClient.Client, clientSession.UdpEndPoint, buffer, callerName)
                       : SendWDSPacket(clientSession, buffer);
        }

        var clientSessions = SelectClientSessions(cs => cs.WdsCar == car);

        lock (ClientSessions)
        {
            if (ServiceUdpClient == null || ServiceUdpClient.Client == null)
                return false;
        }

        var success = true;
        // With UDP broadcast on, sessions that share a broadcast endpoint get one datagram: three
        // sessions behind the same BcastEndPoint produce one send, not three. IPEndPoint compares
        // by address and port, so Contains matches equal endpoints.
        List<EndPoint> alreadySentToEndPoints = new();

        foreach (var session in clientSessions)
        {
            try
            {
                switch (socketKind)
                {
                    case SocketKind.Tcp:
                        SendWDSPacket(session, buffer);
                        break;

                    case SocketKind.Udp:
                    {
                        if (AppSettings.Default.Network.UseUDPBroadcast && (session.BcastEndPoint != null))
                        {
                            if (!alreadySentToEndPoints.Contains(session.BcastEndPoint))
                            {
                                alreadySentToEndPoints.Add(session.BcastEndPoint);
                                SendWDSPacket(ServiceUdpClient.Client, session.BcastEndPoint, buffer, callerName);
                            }
                        }
                        else
                            SendWDSPacket(ServiceUdpClient.Client, session.UdpEndPoint, buffer, callerName);

                        break;
                    }
                }
            }
            catch (SocketException)
            {
                success = false;
            }
        }

        return success;
    }

    internal bool SendCarMsg(ClientSession clientSession, IWdsCar car, eCarMsg message)
        => SendCarMsg(clientSession, car, message, Span<byte>.Empty);

    /// <summary>
    /// Always sent over TCP and protected with the global Protection setting, unlike SendLapData,
    /// which uses the car's ActualProtection. Additional data is written as its length followed by
    /// its bytes, and an empty span adds nothing. car must not be null, because its Id is read.
    /// </summary>
    internal bool SendCarMsg(ClientSession clientSession, IWdsCar car, eCarMsg message, Span<byte> additionalData)
    {
        tCarMsg carMsg = default;
        carMsg.ServerId = ServerId;
        carMsg.CarId = car.Id;
        carMsg.Msg = message;

        using var stream = new DataStreamWriter(AppSettings.Default.Protection);
        carMsg.Write(stream);

        if (!additionalData.IsEmpty)
        {
            stream.Write(additionalData.Length);
            stream.Write(additionalData);
        }

        return SendWDSPacketTo(clientSession, car, stream, SocketKind.Tcp);
    }

    /// <summary>
    /// Protected with the car's ActualProtection and sent over TCP, either to the given session or
    /// to every session watching the car.
    /// </summary>
    internal bool SendLapData(ClientSession clientSession, IWdsCar car, tLapData lapData)
    {
        using var stream = new DataStreamWriter(car.ActualProtection);
        lapData.Write(stream);

        return SendWDSPacketTo(clientSession, car, stream, SocketKind.Tcp);
    }

    #endregion

    public class ClientSessionList : ObservableCollection<ClientSession>
    {
        /// <summary>
        /// Matches by the session's TCP socket object and returns null when no session matches;
        /// unlike SelectClientSessions, it takes no lock itself.
        /// </summary>
        internal ClientSession GetClientSession(Socket socket) => this.FirstOrDefault(cs => cs.TcpClient.Client == socket);
    }

}
