// Stands in for Unity's UnityEngine.Networking.UnityWebRequest, run on HttpClient: SendWebRequest starts the
// request and returns an operation that is done once the whole response (or the failure) is in.
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking;

public class UnityWebRequest : IDisposable
{
    public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

    private readonly string _url;
    /// <summary>Seconds; 0 waits without limit.</summary>
    public int timeout;
    /// <summary>0 refuses redirects: the 3xx answer itself is the result.</summary>
    public int redirectLimit = 32;
    public Result result { get; private set; } = Result.InProgress;
    public DownloadHandler downloadHandler { get; } = new DownloadHandler();

    private UnityWebRequest(string url) { _url = url; }
    public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri);

    public UnityWebRequestAsyncOperation SendWebRequest()
    {
        var operation = new UnityWebRequestAsyncOperation();
        Task.Run(async () =>
        {
            try
            {
                using var handler = new HttpClientHandler { AllowAutoRedirect = redirectLimit > 0, MaxAutomaticRedirections = Math.Max(1, redirectLimit) };
                using var client = new HttpClient(handler) { Timeout = timeout > 0 ? TimeSpan.FromSeconds(timeout) : System.Threading.Timeout.InfiniteTimeSpan };
                using var response = await client.GetAsync(_url);
                downloadHandler.data = await response.Content.ReadAsByteArrayAsync();
                result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
            }
            catch (Exception)
            {
                result = Result.ConnectionError;
            }
            operation.isDone = true;
        });
        return operation;
    }

    public void Dispose() { }
}

public class DownloadHandler
{
    public byte[] data { get; internal set; }
    public string text => data == null ? null : Encoding.UTF8.GetString(data);
}

public class UnityWebRequestAsyncOperation : AsyncOperation
{
}
