/*
 * Base for controllers that sends each action through a common error path. Process and the
 * CatchAndReturnErrors overloads call InternalProcess, which runs WithLogging with a context from
 * GetRequestContext and turns exceptions into a status code and a ResultJSON body. A
 * RequestException keeps its own status and result, while any other exception becomes a 500 with a
 * fixed message. Helpers read the caller's token from the X-Authorization header or from the Token
 * query parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using BrataBex.FingerprintAPI.Models;

namespace BrataBex.FingerprintAPI
{
    /// <summary>
    /// Error body sent to clients, built from a RequestException or, for unexpected failures, from
    /// ERROR_UNKNOWN.
    /// </summary>
    public struct ResultJSON
    {
        public RequestResult Result;
        public string Description;

        public static ResultJSON FromException(RequestException rex)
        {
            return new ResultJSON { Result = rex.Result, Description = rex.Description };
        }
    }

    public class WebApiControllerBase : Controller
    {
        protected readonly ILogger m_logger;

        public WebApiControllerBase()
        {
            m_logger = Log.Logger;
        }

        protected string GetTokenHeader()
        {
            // A missing header yields an empty string. "Bearer abc" yields "abc", and a header
            // without the prefix is returned unchanged.
            string authzHeader = HttpContext.Request.Headers["X-Authorization"].ToString();
            if (authzHeader.IndexOf("Bearer") == 0)
                return authzHeader.Substring("Bearer ".Length);
            return authzHeader;
        }

        protected string GetTokenQueryParam()
        {
            // Returns the first Token value, or null when the parameter is absent.
            var queryParam = HttpContext.Request.Query["Token"];
            if(queryParam.Count == 0)
                return null;
            return queryParam[0];
        }

        protected RequestContext GetRequestContext(RequestContext? originalContext=null)
        {
            // The id comes from the passed context, then from a request_id query value, then from
            // the generator, and a parsed zero counts as absent. elevate_log can only raise the
            // flag, so ?request_id=42&elevate_log=true gives id 42 with raised logging.
            var context = originalContext ?? default(RequestContext);

            // If our context didn't have request ID yet, try to fetch from query param
            if (context.RequestId == 0)
            {
                if (uint.TryParse(HttpContext.Request.Query["request_id"].ToString(), out uint parsedRequestId))
                    context.RequestId = parsedRequestId;
            }

            // Still didn't receive a request id? Generate one!
            if (context.RequestId == 0) 
                context.RequestId = RequestIdGenerator.Instance.Generate();

            // Check for elevate log
            if (bool.TryParse(HttpContext.Request.Query["elevate_log"].ToString(), out bool parsedElevateLog))
                context.ElevateLog |= parsedElevateLog;

            return context;
        }

        private IEnumerable<(string, object)> GetHttpLoggingParams()
        {
            var ctx = HttpContext;
            yield return ("http.remote.ip", ctx.Connection.RemoteIpAddress);
            yield return ("http.remote.port", ctx.Connection.RemotePort);
            yield return ("http.local.port", ctx.Connection.LocalPort);
            yield return ("http.request.verb", ctx.Request.Method);
            yield return ("http.request.host", ctx.Request.Host);
        }

        // Wraps an action with logging
        protected async Task<T> WithLogging<T>(Func<RequestContext, Task<T>> action, RequestContext? ctx=null, int maxExpectedDurationMs=5000)
        {
            // Without a supplied context, one is built from the query string.
            if (!ctx.HasValue)
                ctx = GetRequestContext();

            string operationName = $"{HttpContext.Request.Method} {HttpContext.Request.Path}";

            try
            {
                // Success is logged at debug level. Both catch blocks log and rethrow, so the
                // caller still sees the original exception.
                T result = await action(ctx.Value);
                m_logger.Debug("Processed " + operationName);
                return result;
            }
            catch (RequestException rex)
            {
                m_logger.Error($"{operationName} failed with {rex.Result}, {rex.Description}");
                throw;
            }
            catch (Exception ex)
            {
                m_logger.Error(ex, $"{operationName} failed with {ex.Message}");
                throw;
            }
        }

        private async Task<(int HttpStatusCode, object ResponseBody)> InternalProcess<T>(Func<RequestContext, Task<T>> action,
            RequestContext? requestContext=null, int maxExpectedDurationMs=5000)
        {
            try
            {
                var result = await WithLogging(action, requestContext, maxExpectedDurationMs);
                return (StatusCodes.Status200OK, result);
            }
            catch (RequestException rex)
            {
                // Uses the RequestException's own status, 400 unless set otherwise, together with
                // its result and description.
                return (rex.HttpStatusCode, ResultJSON.FromException(rex));
            }
            catch (Exception)
            {
                // Other exceptions are hidden behind a fixed message, and their details reach only
                // the log written by WithLogging.
                return (StatusCodes.Status500InternalServerError, new ResultJSON { Result = RequestResult.ERROR_UNKNOWN, Description = "Internal server error" });
            }
        }
        // Wraps an action with logging
        protected async Task<ActionResult<T>> Process<T>(Func<RequestContext, Task<T>> action, RequestContext? requestContext=null, 
            int maxExpectedDurationMs=5000)
        {
            var result = await InternalProcess(action, requestContext, maxExpectedDurationMs);
            // Status 200 here only means no exception was thrown, so the value is returned as the
            // action's result.
            if (result.HttpStatusCode == StatusCodes.Status200OK)
                return (T)result.ResponseBody;
            else
                return StatusCode(result.HttpStatusCode, result.ResponseBody);
        }

        protected async Task<ActionResult> CatchAndReturnErrors(Func<RequestContext, Task<ActionResult>> action, RequestContext? requestContext=null, 
            int maxExpectedDurationMs=5000)
        {
            var result = await InternalProcess(action, requestContext, maxExpectedDurationMs);
            // The action's own ActionResult is returned unchanged, whatever status it carries.
            if (result.HttpStatusCode == StatusCodes.Status200OK)
            {
                return (ActionResult)result.ResponseBody;
            }

            return StatusCode(result.HttpStatusCode, result.ResponseBody);
        }

        protected async Task<ActionResult> CatchAndReturnErrors(Func<RequestContext, Task> action, RequestContext? requestContext=null,
            int maxExpectedDurationMs = 5000)
        {
            // Adapts a Task-only action to the value-returning InternalProcess by returning null,
            // then answers with an empty 200 on success.
            var result = await InternalProcess<object>(async ctx => { await action(ctx); return null; }, requestContext, maxExpectedDurationMs);
            if (result.HttpStatusCode == StatusCodes.Status200OK)
                return new OkResult();

            return StatusCode(result.HttpStatusCode, result.ResponseBody);
        }
    }
}
