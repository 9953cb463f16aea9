/*
 * A WebClient whose requests do not time out: each request it creates gets a Timeout of -1, and
 * HTTP requests also get a ReadWriteTimeout of -1, which System.Net treats as infinite.
 */
using System;
using System.Net;

namespace NorvaVel.Reports.Core.Models.Connections
{
    public sealed class TimeoutWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest webRequest = base.GetWebRequest(address);
            // A null request from the base class is returned unchanged.
            if (webRequest == null)
            {
                return webRequest;
            }
            webRequest.Timeout = -1;
            HttpWebRequest httpWebRequest = webRequest as HttpWebRequest;
            if (httpWebRequest != null)
            {
                httpWebRequest.ReadWriteTimeout = -1;
            }
            return webRequest;
        }
    }
}
