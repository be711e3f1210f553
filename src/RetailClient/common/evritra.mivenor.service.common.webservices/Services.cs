using evritra.mivenor.service.common.utilities;
using System;
using System.Net;

namespace evritra.mivenor.service.common.webservices.Services
{
    public class Services
    {
        // ask the resource service for a fresh download address of the file
        public string UpdateResourceDownloadUrl(string originalFileName)
        {
            using (WebClient client = new WebClient())
            {
                // The name is escaped as a query value. The reply body, trimmed, is the new
                // address; network errors surface as WebException.
                return client.DownloadString(Configurations.ResourceServiceUrl + "?fileName=" + Uri.EscapeDataString(originalFileName)).Trim();
            }
        }
    }
}
