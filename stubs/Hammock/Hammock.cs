// Stand-in for the Hammock REST client, which no registry here serves: only the members SesApi
// calls, sending real HTTP requests over the framework's HttpClient and reading JSON replies
// with DataContractJsonSerializer.

using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Text;

using Hammock.Serialization;
using Hammock.Web;

namespace Hammock.Web {
    public enum WebMethod { Get, Post }
}

namespace Hammock.Serialization {
    public class HammockDataContractJsonSerializer {
        public T Deserialize<T>(string content) {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(content))) {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }
    }
}

namespace Hammock {
    public class RestRequest {
        public WebMethod Method { get; set; }
        public string Path { get; set; }
        internal List<KeyValuePair<string, string>> Parameters { get; } = new List<KeyValuePair<string, string>>();

        public void AddParameter(string name, string value) {
            Parameters.Add(new KeyValuePair<string, string>(name, value));
        }
    }

    public class RestResponseBase {
        public Exception InnerException { get; set; }
    }

    public class RestResponse : RestResponseBase { }

    public class RestResponse<T> : RestResponse {
        public T ContentEntity { get; set; }
    }

    public class RestClient {
        private static readonly HttpClient Http = new HttpClient();
        private readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();

        public string Authority { get; set; }
        public HammockDataContractJsonSerializer Serializer { get; set; }
        public HammockDataContractJsonSerializer Deserializer { get; set; }

        public void AddHeader(string name, string value) {
            _headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public RestResponse Request(RestRequest request) {
            var response = new RestResponse();
            Send(request, response);
            return response;
        }

        /// <summary>
        /// The reply's JSON body is read into ContentEntity even when its status is an error.
        /// </summary>
        public RestResponse<T> Request<T>(RestRequest request) {
            var response = new RestResponse<T>();
            var body = Send(request, response);
            try {
                if (body != null)
                    response.ContentEntity = Deserializer.Deserialize<T>(body);
            } catch (Exception e) {
                response.InnerException = response.InnerException ?? e;
            }
            return response;
        }

        /// <summary>
        /// Parameters go in the query string for GET and as a form body for POST. Returns the
        /// reply's body, or null when no reply came; a failure is set as InnerException.
        /// </summary>
        private string Send(RestRequest request, RestResponseBase response) {
            try {
                var form = new FormUrlEncodedContent(request.Parameters);
                var message = request.Method == WebMethod.Post
                    ? new HttpRequestMessage(HttpMethod.Post, Authority + request.Path) { Content = form }
                    : new HttpRequestMessage(HttpMethod.Get, Authority + request.Path + "?" + form.ReadAsStringAsync().Result);
                foreach (var header in _headers)
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                using (var reply = Http.Send(message)) {
                    var body = reply.Content.ReadAsStringAsync().Result;
                    if (!reply.IsSuccessStatusCode)
                        response.InnerException = new HttpRequestException(
                            string.Format("{0} {1}: {2}", (int)reply.StatusCode, reply.ReasonPhrase, body), null, reply.StatusCode);
                    return body;
                }
            } catch (Exception e) {
                response.InnerException = e;
                return null;
            }
        }
    }
}
