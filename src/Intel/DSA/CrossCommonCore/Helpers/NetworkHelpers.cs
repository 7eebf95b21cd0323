/*
 * Reads one named header from an HTTP response and classifies HttpRequestException failures.
 * GetCustomResponseHeader throws MissingHeaderException when the header is absent, and
 * GetCustomResponseHeaderNoExceptions wraps it to return null instead. AddStatusCode stores an int
 * status code in the exception's Data under "StatusCode", which IsPossibleProxyError later reads,
 * so the code must be recorded first for that check to use it.
 */
using Intel.DSA.CrossCommonCore.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Intel.DSA.CrossCommonCore.Helpers
{
    public static class NetworkHelpers
    {
        // Helps with empty responses or missing header situations
        public static string GetCustomResponseHeader(HttpResponseHeaders headers, string headerName)
        {
            List<string> headerValue;
            try
            {
                // HttpHeaders.GetValues throws InvalidOperationException for a missing header,
                // which is rewrapped so callers catch a single exception type.
                headerValue = headers.GetValues(headerName).ToList<string>();
            }
            catch (InvalidOperationException ex)
            {
                throw new MissingHeaderException(headerName, ex);
            }
            catch
            {
                throw;
            }

            if (headerValue.Count == 0)
            {
                throw new MissingHeaderException(headerName);
            }
            // When the header repeats, only its first value is returned.
            return headerValue.First<string>();
        }

        public static string GetCustomResponseHeaderNoExceptions(HttpResponseHeaders headers, string headerName)
        {
            try
            {
                return NetworkHelpers.GetCustomResponseHeader(headers, headerName);
            }
            catch
            {
                // Any failure, including a null headers argument, yields null.
                return null;
            }
        }

        // Tells whether an exception was caused by network unavailability
        public static bool IsNoInternetException(Exception ex)
        {
                if (ex is HttpRequestException && ex.InnerException is WebException webException)
                {
                    // Only these connection-level statuses count as no network; an HTTP error
                    // status alone returns false.
                    if (webException.Status == WebExceptionStatus.ConnectFailure ||
                    webException.Status == WebExceptionStatus.NameResolutionFailure ||
                    webException.Status == WebExceptionStatus.Timeout ||
                    webException.Status == WebExceptionStatus.SendFailure ||
                    webException.Status == WebExceptionStatus.ConnectionClosed ||
                    webException.Status == WebExceptionStatus.ReceiveFailure)
                    {
                        return true;
                    }
                }
            
            return false;
        }

        public static bool IsPossibleProxyError(HttpRequestException ex)
        {
            if (ex.Data.Contains("StatusCode"))
            {
                // The cast relies on an int boxed by AddStatusCode; 502 gives true, 404 gives
                // false.
                var statusCode = (int)ex.Data["StatusCode"];
                return statusCode >= 500 && statusCode < 600;
            }
            else
            {
                // With no recorded status code, the failure is treated as a possible proxy error.
                return true;
            }
        }

        public static void AddStatusCode(HttpRequestException ex, int statusCode)
        {
            // The indexer overwrites any code recorded earlier.
            ex.Data[ "StatusCode" ] = statusCode;
        }
    }
}
