using System;
using System.IO;
using System.Net;
using Newtonsoft.Json;

namespace jallano.FlexHttpModels
{
    /// <summary>
    /// A generic class for an HTTP API Service that accepts GET Requests
    /// </summary>
    public abstract class GettableModel
    {
        /// <summary>
        /// sets the path you're releative to
        /// </summary>
        protected abstract string PATH
        {
            get;
        }

        /// <summary>
        /// Pulls the HTTP resource and parses it according to JSON as type T
        /// </summary>
        /// <typeparam name="T">The type that will be responded to</typeparam>
        /// <param name="IPAddress">the IP address of the Flex unit</param>
        /// <returns></returns>
        public T Get<T>(string IPAddress)
        {
            // IPAddress goes straight into the URI, so it may include a port. PATH must start with
            // a slash.
            Uri path = new Uri("http://" + IPAddress + PATH);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(path);
            request.Accept = "application/json";
            request.ContentType = "application/json";
            request.Method = "GET";

            // A non-success HTTP status throws WebException from GetResponse. The body is parsed
            // as JSON into T, which does not have to be this class.
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
            }
        }
    }
}
