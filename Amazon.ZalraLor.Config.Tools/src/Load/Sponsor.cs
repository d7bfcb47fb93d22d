using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Security.Permissions;

namespace Amazon.ZalraLor.Config.Tools.Load
{
    [Serializable]
    [SecurityPermission(SecurityAction.Demand, Infrastructure = true)]
    public sealed class Sponsor : ISponsor, IDisposable
    {
        private readonly IList<MarshalByRefObject> instances;

        public Sponsor(params MarshalByRefObject[] instances)
        {
            // register the sponsor for all the objects
            this.instances = instances;
            foreach (var o in this.instances)
            {
                var service = RemotingServices.GetLifetimeService(o);
                var lease = service as ILease;
                if (lease != null)
                    lease.Register(this, TimeSpan.FromSeconds(10));
            }
        }

        ~Sponsor()
        {
            Dispose();
        }

        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            // unregister the sponsor from each lease
            if (!IsDisposed)
            {
                foreach (var o in instances)
                {
                    var service = RemotingServices.GetLifetimeService(o);
                    var lease = service as ILease;
                    if (lease != null)
                        lease.Unregister(this);
                }
            }
            // Set even on repeat calls, so leases are unregistered only once, whether from Dispose
            // or the finalizer.
            IsDisposed = true;
        }

        /// <summary>
        /// this method is called when
        /// the object to which we are sponsoring has indicated that its
        /// lease time has expired
        /// </summary>
        public TimeSpan Renewal(ILease lease)
        {
            // Zero once disposed, so the lease is not extended; otherwise it is renewed by
            // RenewOnCallTime.
            return IsDisposed ? TimeSpan.Zero : LifetimeServices.RenewOnCallTime;
        }
    }
}
