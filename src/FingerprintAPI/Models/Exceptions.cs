/*
 * Request plumbing shared by the controllers. RequestContext carries a numeric request id and a
 * flag for raised logging, and RequestIdGenerator hands out those ids from one process-wide
 * counter. RequestException carries a RequestResult, a description and an HTTP status, which the
 * controller base turns into an error response.
 */
using System;
using Microsoft.AspNetCore.Http;

namespace BrataBex.FingerprintAPI.Models
{
    public struct RequestContext
    {
        public static RequestContext Generate(bool elevateLog = false)
        {
            return new RequestContext { RequestId = RequestIdGenerator.GetNext(), ElevateLog = elevateLog };
        }

        public RequestContext(uint requestId, bool elevateLog = false)
        {
            RequestId = requestId;
            ElevateLog = elevateLog;
        }

        public uint RequestId { get; set; }
        public bool ElevateLog { get; set; }

        public static RequestContext operator |(RequestContext first, RequestContext second)
        {
            // Merges two contexts: the first id wins unless it is zero, and the log flag is set if
            // either one is set, so (0,false) | (7,true) gives (7,true).
            return new RequestContext(first.RequestId == 0 ? second.RequestId : first.RequestId, first.ElevateLog || second.ElevateLog);
        }
    }

    public class RequestIdGenerator
    {
        public static RequestIdGenerator Instance { get; } = new RequestIdGenerator();
        /// <summary>
        /// Starts at a random non-negative int and increments under the lock, so concurrent callers
        /// get distinct values until the uint wraps.
        /// </summary>
        private uint m_nextRequestId = (uint)new Random().Next();
        private object m_lock = new object();
        public uint Generate()
        {
            lock (m_lock)
                return m_nextRequestId++;
        }

        public static uint GetNext()
        {
            return Instance.Generate();
        }
    }

    public class RequestException : Exception
    {
        public RequestResult Result { get; }
        public string Description { get; }
        public int HttpStatusCode { get; }

        public RequestException(RequestResult result, string errDesc=null, int httpStatusCode=StatusCodes.Status400BadRequest)
            : base($"The request failed with {result} {errDesc}")
        {
            if (result == RequestResult.SUCCESS)
                throw new InvalidOperationException("Cannot create RequestException with success error code");

            Result = result;
            Description = errDesc ?? result.ToString();
            HttpStatusCode = httpStatusCode;
        }
    }
}
