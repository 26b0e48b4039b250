using System;
using System.ComponentModel;
using System.Threading;

namespace RaceAbsLogic.Interfaces
{
    /// <summary>
    /// The result of a request to the unit: the memory objects it filled, or the error that
    /// stopped it.
    /// </summary>
    /// <typeparam name="T">The type of the result objects.</typeparam>
    public class AbsCompletedEventArgs<T> : AsyncCompletedEventArgs
    {
        public AbsCompletedEventArgs(T[] memoryData, Exception error, bool cancelled, object userState,
            string genericRequest = null, CancellationToken cancelToken = default(CancellationToken))
            : base(error, cancelled, userState)
        {
            MemoryData = memoryData;
            GenericRequest = genericRequest;
            GetCancelToken = cancelToken;
        }

        /// <summary>The objects of the request, filled with the unit's answer.</summary>
        public T[] MemoryData { get; }

        /// <summary>The completion name the caller gave a generic request; null for other requests.</summary>
        public string GenericRequest { get; }

        /// <summary>The token the request ran under.</summary>
        public CancellationToken GetCancelToken { get; }
    }
}
