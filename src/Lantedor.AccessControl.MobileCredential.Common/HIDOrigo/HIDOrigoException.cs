using System;
using System.Net;

namespace Lantedor.AccessControl.MobileCredential.Common.HIDOrigo
{
    public class HIDOrigoException : Exception
    {
        public HttpStatusCode StatusCode { get; }
        public string Detail { get; }

        public HIDOrigoException(HttpStatusCode statusCode, string detail)
            : base($"HID Origo answered {(int)statusCode} {statusCode}: {detail}")
        {
            StatusCode = statusCode;
            Detail = detail;
        }
    }
}
