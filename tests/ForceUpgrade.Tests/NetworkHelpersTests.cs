/*
 * Checks NetworkHelpers' header lookup and its sorting of HTTP failures into lost connectivity or
 * possible proxy problems.
 */
using Intel.DSA.CrossCommonCore.Helpers;
using Intel.DSA.CrossCommonCore.Models;
using System;
using System.Net;
using System.Net.Http;
using Xunit;

namespace ForceUpgrade.Tests
{
    public class NetworkHelpersTests
    {
        [Fact]
        public void AMissingHeaderIsNamedOrGivesNull()
        {
            var headers = new HttpResponseMessage().Headers;
            headers.Add("X-Request-Id", "42");

            Assert.Equal("42", NetworkHelpers.GetCustomResponseHeader(headers, "X-Request-Id"));
            // The throwing lookup names the missing header in its message, while the NoExceptions
            // variant returns null for the same header.
            var missing = Assert.Throws<MissingHeaderException>(() => NetworkHelpers.GetCustomResponseHeader(headers, "X-Missing"));
            Assert.Contains("X-Missing", missing.Message);
            Assert.Null(NetworkHelpers.GetCustomResponseHeaderNoExceptions(headers, "X-Missing"));
        }

        [Fact]
        public void OnlyConnectionFailuresMeanNoInternet()
        {
            Assert.True(NetworkHelpers.IsNoInternetException(new HttpRequestException("", new WebException("", WebExceptionStatus.NameResolutionFailure))));
            Assert.False(NetworkHelpers.IsNoInternetException(new HttpRequestException("", new WebException("", WebExceptionStatus.ProtocolError))));
            // A WebException counts only when wrapped in an HttpRequestException, and then only
            // for a connection-level status such as a failed name lookup.
            Assert.False(NetworkHelpers.IsNoInternetException(new WebException("", WebExceptionStatus.ConnectFailure)));
        }

        [Fact]
        public void ServerErrorsAndUnknownStatusesMayBeProxyErrors()
        {
            var serverError = new HttpRequestException();
            // AddStatusCode attaches a status to the exception: 502 counts as a possible proxy
            // error, 407 does not, and no status at all counts as possible.
            NetworkHelpers.AddStatusCode(serverError, 502);
            var proxyAuthentication = new HttpRequestException();
            NetworkHelpers.AddStatusCode(proxyAuthentication, 407);

            Assert.True(NetworkHelpers.IsPossibleProxyError(serverError));
            Assert.False(NetworkHelpers.IsPossibleProxyError(proxyAuthentication));
            Assert.True(NetworkHelpers.IsPossibleProxyError(new HttpRequestException()));
        }
    }
}
