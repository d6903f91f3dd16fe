/*
 * Remote-site source that keeps all connection behavior of GeoSourceWithConnection and adds only a
 * RemoteDF reference that callers set and read; nothing here uses it.
 */
using System;
using System.Runtime.Serialization;



using SolmeRix.Devices;
using SolmeRix.Communications;

namespace SolmeRix.Collectors
{
    [Serializable()]
    public class GeoSourceRemoteSite : GeoSourceWithConnection
    {
        public GeoSourceRemoteSite(GeoSourceData sd)
            : base(sd)
        { }

        protected GeoSourceRemoteSite(SerializationInfo info, StreamingContext ctx)
            : base(info, ctx)
        { }

        
        private RemoteDF remoteDF;

        public RemoteDF RemoteDF
        {
            get { return remoteDF; }
            set { remoteDF = value; }
        }
    }
}
