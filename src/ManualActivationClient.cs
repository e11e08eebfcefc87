using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;

namespace Rise
{
    /// <summary>
    /// Exchanges an activation code for a licence code at the activation service. The environment
    /// variable RISE_ACTIVATION_URL replaces the service's address.
    /// </summary>
    internal static class ManualActivationClient
    {
        private const string ServiceUrl = "https://activation.reminder.example/v1/redeem";
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        [DataContract]
        private sealed class Request
        {
            [DataMember(Name = "code")] public string Code;
            [DataMember(Name = "device")] public string DeviceId;
        }

        [DataContract]
        internal sealed class Result
        {
            [DataMember(Name = "license")] public string LicenseCode;
            [DataMember(Name = "error")] public string Error;
        }

        /// <summary>
        /// The service's own error word comes back in Error; "network" means it could not be
        /// reached, timed out or answered with something that is not its JSON.
        /// </summary>
        public static async Task<Result> Redeem(string code, string deviceId)
        {
            string url = Environment.GetEnvironmentVariable("RISE_ACTIVATION_URL");
            try
            {
                var body = new MemoryStream();
                new DataContractJsonSerializer(typeof(Request)).WriteObject(body, new Request { Code = code, DeviceId = deviceId });
                var content = new ByteArrayContent(body.ToArray());
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                using (HttpResponseMessage response = await Http.PostAsync(string.IsNullOrEmpty(url) ? ServiceUrl : url, content))
                using (Stream reply = await response.Content.ReadAsStreamAsync())
                {
                    var result = (Result)new DataContractJsonSerializer(typeof(Result)).ReadObject(reply);
                    if (result.Error == null && string.IsNullOrEmpty(result.LicenseCode)) result.Error = "network";
                    return result;
                }
            }
            catch (Exception error) when (error is HttpRequestException || error is OperationCanceledException || error is SerializationException)
            {
                return new Result { Error = "network" };
            }
        }
    }
}
