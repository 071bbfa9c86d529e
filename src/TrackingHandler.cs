namespace Intel.DAL.MasterFrame.Utils
{
    using System;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Services;

    /// <summary>
    /// Reports to RemoteObjectsMonitor each MarshalByRefObject that remoting marshals, and each one
    /// disconnected.
    /// </summary>
    public class TrackingHandler : ITrackingHandler
    {
        static readonly TrackingHandler _handler = new TrackingHandler();

        /// <summary>Always the same handler, so registering it twice raises RemotingException.</summary>
        public static ITrackingHandler CreateTrackingHandler()
        {
            return _handler;
        }

        public void MarshaledObject(object obj, ObjRef or)
        {
            MarshalByRefObject marshaled = obj as MarshalByRefObject;
            if (marshaled != null)
            {
                RemoteObjectsMonitor.Add(marshaled);
            }
        }

        public void UnmarshaledObject(object obj, ObjRef or)
        {
        }

        public void DisconnectedObject(object obj)
        {
            RemoteObjectsMonitor.Remove(obj);
        }
    }
}
