using System;
using System.IO;
using System.Net;
using Newtonsoft.Json;
namespace jallano.FlexHttpModels
{
    /// <summary>
    /// A generic class for an HTTP API service that accepts POST and PUT requests
    /// 
    /// Inherits from GettableModel, since API services that accept POST/PUT methods
    /// also accept GET requests.
    /// </summary>
    public abstract class PostableModel : GettableModel
    {
        /// <summary>
        /// Sends the public properties of the concrete model as JSON. Null properties are left out
        /// of the body.
        /// </summary>
        public HttpWebResponse Post(string IPAddress)
        {
            return Send(IPAddress, "POST");
        }

        public HttpWebResponse Put(string IPAddress)
        {
            return Send(IPAddress, "PUT");
        }
        
        private HttpWebResponse Send(string IPAddress, string method)
        {
            Uri path = new Uri("http://" + IPAddress + PATH);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(path);
            request.Accept = "application/json";
            request.ContentType = "application/json";
            request.Method = method;

            string post = JsonConvert.SerializeObject(this, Formatting.None, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });

            // The writer must be closed before GetResponse so that the whole body is flushed into
            // the request.
            using (var stream = request.GetRequestStream())
            {
                using (var writer = new StreamWriter(stream))
                {
                    writer.Write(post);
                }
            }

            // The caller owns the returned response and must dispose it. A non-success status
            // throws WebException instead of returning.
            return (HttpWebResponse)request.GetResponse();
        }
    }
}
