namespace AlteRel;

/// <summary>
/// Each instance owns one cookie container, so cookies set by any response are sent on later calls
/// made through the same instance.
/// </summary>
public sealed class CookieAwareWebClient : IDisposable
{
    private readonly System.Net.Http.HttpClientHandler handler;
    private readonly System.Net.Http.HttpClient client;

    /// <summary>
    /// The timeout is in milliseconds. Null falls back to 10 * 60 * 1000 = 600000 ms, which is ten
    /// minutes, for every request on this client.
    /// </summary>
    public CookieAwareWebClient(int? specifiedtimeout = null) {
        // The handler holds the cookie container, and the client reads and writes cookies through
        // it on every call.
        this.handler = new System.Net.Http.HttpClientHandler {
            CookieContainer = new System.Net.CookieContainer()
        };
        this.client = new System.Net.Http.HttpClient(this.handler) {
            Timeout = TimeSpan.FromMilliseconds(specifiedtimeout ?? (10 * 60 * 1000))
        };
    }

    /// <summary>
    /// Get the container in which all session cookies are retained
    /// </summary>
    public System.Net.CookieContainer CookieContainer => this.handler.CookieContainer;

    /// <summary>
    /// Get the headers associated with this request
    /// </summary>
    public System.Net.WebHeaderCollection Headers { get; } = new System.Net.WebHeaderCollection();

    #region Compatibility methods

    /// <summary>
    /// Download the string located at the URI specified by "address" param
    /// Note: This method pauses the calling thread until the operation is complete
    /// </summary>
    /// <param name="address">Target URI</param>
    public string DownloadString(string address)
        => this.DownloadStringAsync(address).GetAwaiter().GetResult();

    /// <summary>
    /// Download the string located at the URI specified by the "address" param
    /// Note: This method pauses the calling thread until the operation is complete
    /// </summary>
    /// <param name="address">Target URI</param>
    public string DownloadString(System.Uri address)
        => this.DownloadStringAsync(address).GetAwaiter().GetResult();

    /// <summary>
    /// Asynchronously download the string at the location specified by the "address" param.
    /// </summary>
    /// <param name="address">Target URI</param>
    public Task<string> DownloadStringAsync(string address)
        => this.DownloadStringAsync(new Uri(address));

    /// <summary>
    /// Asynchronously download the string at the location specified by the "address" param.
    /// </summary>
    /// <param name="address">Target URI</param>
    public Task<string> DownloadStringTaskAsync(string address)
        => this.DownloadStringAsync(address);

    /// <summary>
    /// Asynchronously download the string at the location specified by the URI param.
    /// </summary>
    /// <param name="address">Target URI</param>
    public Task<string> DownloadStringTaskAsync(System.Uri address)
        => this.DownloadStringAsync(address);

    /// <summary>
    /// Asynchronously download the string at the location specified by the URI param.
    /// </summary>
    /// <param name="address">Target URI</param>
    public async Task<string> DownloadStringAsync(System.Uri address)
    {
        using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, address);
        this.ApplyRequestHeaders(request);
        using var response = await this.client.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Download the data stored at the location specified by the "address" param.
    /// Note: This method pauses the calling thread until the operation is complete.
    /// </summary>
    /// <param name="address">Target URI</param>
    public byte[] DownloadData(string address)
        => this.DownloadDataAsync(address).GetAwaiter().GetResult();

    /// <summary>
    /// Download the data stored at the location specified by the "address" param.
    /// Note: This method pauses the calling thread until the operation is complete.
    /// </summary>
    /// <param name="address">Target URI</param>
    public byte[] DownloadData(System.Uri address)
        => this.DownloadDataAsync(address).GetAwaiter().GetResult();

    /// <summary>
    /// Download the data stored at the location specified by the "address" param.
    /// </summary>
    /// <param name="address">Target URI</param>
    public Task<byte[]> DownloadDataAsync(string address)
        => this.DownloadDataAsync(new Uri(address));

    /// <summary>
    /// Download the data stored at the location specified by the "address" param.
    /// </summary>
    /// <param name="address">Target URI</param>
    public Task<byte[]> DownloadDataTaskAsync(string address)
        => this.DownloadDataAsync(address);

    /// <summary>
    /// Download the data stored at the location specified by the URI param.
    /// </summary>
    /// <param name="address">Target URI</param>
    public Task<byte[]> DownloadDataTaskAsync(System.Uri address)
        => this.DownloadDataAsync(address);

    /// <summary>
    /// Download the data stored at the location specified by the URI param.
    /// </summary>
    /// <param name="address">Target URI</param>
    public async Task<byte[]> DownloadDataAsync(System.Uri address)
    {
        using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, address);
        this.ApplyRequestHeaders(request);
        using var response = await this.client.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync();
    }

    /// <summary>
    /// Post the data in the "data" param to the URI specified by the "address" 
    /// Note: This method pauses the calling thread until the operation is complete
    /// </summary>
    /// <param name="address">Target URI</param>
    /// <param name="data">String data to post</param>
    public string UploadString(string address, string data)
        => this.UploadStringAsync(address, data).GetAwaiter().GetResult();

    /// <summary>
    /// Post the data in the "data" param to the URI specified by the "address" 
    /// Note: This method pauses the calling thread until the operation is complete
    /// </summary>
    /// <param name="address">Target URI</param>
    /// <param name="data">String data to post</param>
    public string UploadString(System.Uri address, string data)
        => this.UploadStringAsync(address, data).GetAwaiter().GetResult();

    /// <summary>
    /// Asynchronously post the data in the "data" param to the URI specified by the "address" param.
    /// </summary>
    /// <param name="address">Target URI</param>
    /// <param name="data">String data to post</param>
    public Task<string> UploadStringAsync(string address, string data)
        => this.UploadStringAsync(new Uri(address), data);

    /// <summary>
    /// Asynchronously post the data in the "data" param to the URI specified by the "address" param.
    /// </summary>
    /// <param name="address">Target URI</param>
    /// <param name="data">String data to post</param>
    public Task<string> UploadStringTaskAsync(string address, string data)
        => this.UploadStringAsync(address, data);

    /// <summary>
    /// Asynchronously post the data in the "data" param to the URI specified by the "address" param.
    /// </summary>
    /// <param name="address">Target URI</param>
    /// <param name="data">String data to post</param>
    public Task<string> UploadStringTaskAsync(System.Uri address, string data)
        => this.UploadStringAsync(address, data);

    /// <summary>
    /// Asynchronously post the data in the "data" param to the URI specified by the "address" param.
    /// </summary>
    /// <param name="address">Target URI</param>
    /// <param name="data">String data to post</param>
    public async Task<string> UploadStringAsync(System.Uri address, string data)
    {
        // The body is encoded as UTF-8, so a string such as "é" goes out as two bytes.
        using var content = new System.Net.Http.StringContent(data, System.Text.Encoding.UTF8);
        // Content-Type is set on the content rather than the request, because HttpClient keeps it
        // among the content headers.
        this.ApplyContentHeaders(content);

        using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, address) {
            Content = content
        };
        // Every other entry in Headers is copied onto the request without validation, so values go
        // out exactly as stored.
        this.ApplyRequestHeaders(request);

        // The using declarations dispose response, request and content in reverse order when the
        // method returns or throws.
        using var response = await this.client.SendAsync(request);
        // A non-2xx status throws HttpRequestException here, so callers never receive an error
        // page as the result.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Send the data in the "data" param to the URI specified by the "address" param.
    /// Note: This method pauses the calling thread until the operation is complete
    /// </summary>
    /// <param name="address">Target URI</param>
    /// <param name="method">The HTTP Method to apply</param>
    /// <param name="data">The data to upload</param>
    public byte[] UploadData(string address, string method, byte[] data)
        => this.UploadDataAsync(address, method, data).GetAwaiter().GetResult();

    /// <summary>
    /// Send the data in the "data" param to the URI specified by the "address" param.
    /// Note: This method pauses the calling thread until the operation is complete
    /// </summary>
    /// <param name="address">Target URI</param>
    /// <param name="method">The HTTP Method to apply</param>
    /// <param name="data">The data to upload</param>
    public byte[] UploadData(System.Uri address, string method, byte[] data)
        => this.UploadDataAsync(address, method, data).GetAwaiter().GetResult();

    /// <summary>
    /// Asynchronously send the data in the "data" param to the URI specified by the "address" param.
    /// </summary>
    /// <param name="address">Target URI</param>
    /// <param name="method">The HTTP Method to apply</param>
    /// <param name="data">The data to upload</param>
    public Task<byte[]> UploadDataAsync(string address, string method, byte[] data)
        => this.UploadDataAsync(new Uri(address), method, data);

    /// <summary>
    /// Asynchronously send the data in the "data" param to the URI specified by the "address" param.
    /// </summary>
    /// <param name="address">Target URI</param>
    /// <param name="method">The HTTP Method to apply</param>
    /// <param name="data">The data to upload</param>
    public async Task<byte[]> UploadDataAsync(System.Uri address, string method, byte[] data)
    {
        // The byte array is sent as-is, and the content type is taken only from Headers.
        using var content = new System.Net.Http.ByteArrayContent(data);
        this.ApplyContentHeaders(content);

        // The method string is used verbatim, so "PUT" or "PATCH" work the same as "POST". An
        // empty string throws ArgumentException.
        using var request = new System.Net.Http.HttpRequestMessage(new System.Net.Http.HttpMethod(method), address) {
            Content = content
        };
        this.ApplyRequestHeaders(request);

        using var response = await this.client.SendAsync(request);
        // A non-2xx status throws before the body is read.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync();
    }

    #endregion

    /// <summary>
    /// Content-Type is skipped here, matched case-insensitively, because ApplyContentHeaders places
    /// it on the body instead.
    /// </summary>
    private void ApplyRequestHeaders(System.Net.Http.HttpRequestMessage request) {
        foreach (var key in this.Headers.AllKeys)
            if (!string.Equals(key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                request.Headers.TryAddWithoutValidation(key, this.Headers[key]);
    }

    /// <summary>
    /// A missing or whitespace-only Content-Type adds nothing, leaving whatever the content object
    /// set itself; any other replaces it.
    /// </summary>
    private void ApplyContentHeaders(System.Net.Http.HttpContent content) {
        var contentType = this.Headers["Content-Type"];
        if (!string.IsNullOrWhiteSpace(contentType)) {
            content.Headers.Remove("Content-Type");
            content.Headers.TryAddWithoutValidation("Content-Type", contentType);
        }
    }

    /// <summary>
    /// The client is disposed before the handler it was built on.
    /// </summary>
    public void Dispose() {
        this.client.Dispose();
        this.handler.Dispose();
    }
}
