/*
 * Keeps a service's car list and hands out object ids and car ids. XmlCars is the serialized view
 * of the list, leaving out sub-stream cars. CopyFrom reconciles the live list with a loaded
 * config: it first removes cars whose type no longer matches, then passes every source car through
 * AddCar. AddCar updates a matching car in place or creates, wires and starts a new one. CarsSafe,
 * AddCar, RemoveCar and CopyFrom lock on the instance, and Changed is raised after CopyFrom and
 * after a successful public RemoveCar.
 */
#nullable enable
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace SelveVio
{
    [XmlType]
    public class ServiceConfig
    {
        private ushort NextCarId = 1;
        private uint NextObjectId = 1;
        [XmlIgnore]
        public CarList Cars { get; } = new();
        internal readonly Dictionary<uint, TraceableObject> TraceableObjects = new();

        private Service? Service;
        internal event EventHandler? Changed;
        internal event EventHandler? BeginRecording;

        [XmlIgnore]
        public string? FullPath { get; internal set; }

        /// <summary>
        /// A nonzero id is kept and pushes the counter past it, while zero draws a fresh id. For
        /// example, with NextObjectId at 1, loading 5 returns 5 and sets the counter to 6, and a
        /// following 0 returns 6.
        /// </summary>
        internal uint GetObjectId(uint objectId)
        {
            if (objectId != 0)
            {
                // Count-up if NextObjectId is smaller than loaded objectId
                if (NextObjectId <= objectId) NextObjectId = objectId + 1;
                return objectId;
            }
            else
                return NextObjectId++;
        }

        public ServiceConfig()
        {
            // Used by XML serializer only
        }

        internal ServiceConfig(Service service)
        {
            this.Service = service;
        }

        #region Serializer

        /// <summary>
        /// The getter and setter both drop ISubStream cars, and the setter also drops entries that
        /// are not IWdsCar. A null value leaves the list empty.
        /// </summary>
        [XmlElement("Car", typeof(IWdsCar))]
        public object[] XmlCars
        {
            get
            {
                return Cars.Where(car => (car is ISubStream) == false).ToArray();
            }
            set
            {
                Cars.Clear();
                if (value != null)
                {
                    Cars.AddRange(value.OfType<IWdsCar>().Where(car => (car is ISubStream) == false));
                }
            }
        }

        [XmlIgnore]
        public ICar[] CarsSafe
        {
            get
            {
                lock (this)
                {
                    return Cars.ToArray();
                }
            }
        }
        #endregion

        internal void CopyFrom(ServiceConfig src)
        {
            lock (this)
            {
                // A destination car with no equal source car counts as matched and stays. The
                // idx-- step is needed because a removal shifts the later cars down one slot, and
                // without it the next car would be skipped.
                for (var idx= 0; idx < Cars.Count; idx++)
                {
                    var dstCar = Cars[idx] as IWdsCar;
                    var srcCar = src.Cars.FirstOrDefault(c => (dstCar as TraceableObject)!.IsEqual(c));
                    var isMatched = (srcCar == null) || (dstCar!.GetType() == srcCar.GetType());
                    if (isMatched == false)
                    {
                        RemoveCar(dstCar);
                        idx--;
                    }
                }

                foreach (var srcCar in src.Cars.Cast<IWdsCar>())
                {
                    AddCar(srcCar);
                }
            }

            Changed?.Invoke(this, EventArgs.Empty);
        }

        public T? AddCar<T>(T? car) where T : class, ICar
        {
            // Under the same lock as CarsSafe and RemoveCar, so the list never changes under them.
            lock (this)
            {
                return AddCar(car as IWdsCar) as T;
            }
        }

        private IWdsCar? AddCar(IWdsCar? srcCar)
        {
            // A car that IsEqual to the source and has the same type is updated in place. If
            // CopyFrom stopped a car that was running, the car is restarted while the service
            // runs.
            var dstCar = Cars.FirstOrDefault(c => (c as TraceableObject).IsEqual(srcCar)) as IWdsCar;
            if ((dstCar != null) && (dstCar.GetType() == srcCar!.GetType()))
            {
                // Copy reserved car
                var isRunning = dstCar.IsStarted;
                dstCar.CopyFrom(srcCar);
                if (isRunning && (dstCar.IsStarted == false) && Service!.IsRunning) dstCar.Start();
            }
            else
            {
                // Remove inserted car, if exist
                RemoveCar(dstCar);

                // Add car object
                dstCar = Activator.CreateInstance(srcCar!.GetType(), true) as IWdsCar;
                // The old equal car of a different type has just been removed. The new instance
                // comes from a constructor that may be non-public.
                dstCar!.CopyFrom(srcCar);
                dstCar.Service = Service;
                (dstCar as TraceableObject)!.SetOwner(Service!.Config);
                // Ids already in use are skipped. For example, with cars 1 and 2 present and
                // NextCarId at 1, the car gets 3 and the counter moves to 4.
                if (dstCar.Id == 0)
                {
                    // Assign carId automatically if carId not assigned
                    while (Cars.GetCar(NextCarId) != null) NextCarId++;
                    dstCar.Id = NextCarId++;
                }
                dstCar.BeginRecording += WdsCar_BeginRecording;

                Cars.Add(dstCar);

                if (Service!.IsRunning) dstCar.Start();
            }

            return dstCar;
        }

        public void RemoveCar(ICar car)
        {
            if (RemoveCar(car as IWdsCar)) Changed?.Invoke(this, EventArgs.Empty);
        }

        private bool RemoveCar(IWdsCar? car)
        {
            if (car == null) return false;
            lock (this)
            {
                // The stop is waited on before the handler is unhooked and the car is disposed.
                // Remove returns false when the car was not in the list, and then public RemoveCar
                // raises no Changed.
                car.Stop().Wait();
                car.BeginRecording -= WdsCar_BeginRecording;
                car.Dispose();
                (car as TraceableObject)!.SetOwner(null);
                return Cars.Remove(car);
            }
        }

        private void WdsCar_BeginRecording(object? sender, EventArgs args)
        {
            BeginRecording?.Invoke(sender, args);
        }

        public class CarList : ObservableCollection<ICar>
        {
            /// <summary>
            /// Returns null when no car has the id or when the match is not an IWdsCar.
            /// </summary>
            internal IWdsCar? GetCar(ushort carId) => this.FirstOrDefault(c => (c.Id == carId)) as IWdsCar;
            public bool GetCar<T>(ushort carId, out T? car) where T : class, ICar
            {
                car = this.FirstOrDefault(c => (c.Id == carId)) as T;
                return (car != null);
            }

            /// <summary>
            /// The name must match exactly, and when names repeat the first car in list order wins.
            /// </summary>
            public bool GetCar<T>(string carName, out T? car) where T : class, ICar
            {
                car = this.FirstOrDefault(c => (c.Name == carName)) as T;
                return (car != null);
            }
        }
    }
}
