using System;

namespace Plugin.Sdk.Interfaces
{
    /// <summary>
    /// A handler of iikoFront's events; disposing it ends its subscriptions.
    /// </summary>
    public interface IEventsHandler : IDisposable
    {
    }
}
