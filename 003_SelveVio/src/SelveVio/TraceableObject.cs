/*
 * Base class for configuration objects identified by a numeric ObjectId, which is registered in
 * the TraceableObjects map of the owning ServiceConfig. SetOwner moves an object between owners:
 * it unregisters the object from the old owner and registers it with the new one under an id that
 * owner supplies. Subclass setters call SetPropertyValue or OnPropertyChanged, which raise one
 * static PropertyChanged event shared by all instances.
 */
using System.Runtime.CompilerServices;

namespace SelveVio
{
    using System.Xml.Serialization;
    using System.ComponentModel;
    using System.Diagnostics;

    public abstract class TraceableObject
    {
        [XmlIgnore] protected ServiceConfig ServiceConfig;
        /// <summary>
        /// Reading accepts the legacy "ObjectId" XML attribute and copies it into ObjectId. Because
        /// the getter returns 0, which equals the DefaultValue, XmlSerializer never writes this
        /// attribute back.
        /// </summary>
        [XmlAttribute("ObjectId")][DefaultValue((uint)0)][DebuggerHidden] public uint DeprecatedObjectId { get { return 0; } set { ObjectId = value; } }
        [XmlAttribute("Id")][DefaultValue((uint)0)] public uint ObjectId { get; set; }
        internal static event PropertyChangedDelegate PropertyChanged;

        public bool IsEqual(object obj)
        {
            // Compares ids only. A null argument, or one that is not a TraceableObject, makes the
            // as-cast null and throws NullReferenceException.
            return this.ObjectId == (obj as TraceableObject).ObjectId;
        }

        protected void CopyFrom(TraceableObject srcObj)
        {
            // The source id is adopted only while this object has no id of its own (0).
            if (this.ObjectId == 0)
            {
                this.ObjectId = srcObj.ObjectId;
            }
        }

        internal virtual void SetOwner(ServiceConfig serviceConfig)
        {
            // The object is removed from the old owner only if it could have been registered
            // there, that is, with a nonzero id.
            if (this.ObjectId != 0 && this.ServiceConfig != null)
            {
                lock (this.ServiceConfig.TraceableObjects)
                {
                    this.ServiceConfig.TraceableObjects.Remove(this.ObjectId);
                }
            }
            this.ServiceConfig = serviceConfig;
            if (this.ServiceConfig != null)
            {
                lock (this.ServiceConfig.TraceableObjects)
                {
                    // Under the new owner's lock, the owner's GetObjectId decides which id to use
                    // given the current one, and the object is then registered under that id.
                    this.ObjectId = this.ServiceConfig.GetObjectId(this.ObjectId);
                    this.ServiceConfig.TraceableObjects.Add(this.ObjectId, this);
                }
            }
        }

        protected bool SetPropertyValue<T>(ref T member, T newValue, 
            [CallerMemberName] string propertyName = "")
        {
            // Object.Equals handles nulls. An unchanged value raises no event and returns false.
            if (System.Object.Equals(member, newValue)) return false;
            member = newValue;
            PropertyChanged?.Invoke(this, propertyName, member);
            return true;
        }

        protected void OnPropertyChanged(object newValue, 
            [CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, propertyName, newValue);
        }
    }
}
