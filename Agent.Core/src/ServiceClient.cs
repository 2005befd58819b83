using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace Agent.Core;

/// <summary>
/// The calls to the company's server, under <c>api/agent/</c>. A status that is not a success
/// throws <see cref="HttpRequestException"/> carrying that status.
/// </summary>
public sealed class ServiceClient(HttpClient http)
{
    /// <summary>A client for the device's own calls, signed in with its token.</summary>
    public static ServiceClient ForDevice(HttpClient http, string token)
    {
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return new ServiceClient(http);
    }

    public Task<EnrollResponse> EnrollAsync(EnrollRequest request) =>
        PostAsync<EnrollResponse>("api/agent/enroll", request);

    /// <summary>
    /// The policy; the server may leave out the settings and the projects when the versions sent
    /// are still current.
    /// </summary>
    public Task<PolicyResponse> PolicyAsync(int policyVersion, int projectsVersion) =>
        ReadAsync<PolicyResponse>(http.GetAsync($"api/agent/policy?version={policyVersion}&projectsVersion={projectsVersion}"));

    /// <summary>Sends a day's approved entries; the whole day replaces what the server had.</summary>
    public async Task UploadDayAsync(DateOnly day, DayUpload upload)
    {
        using var response = await http.PutAsJsonAsync($"api/agent/days/{day:O}", upload);
        response.EnsureSuccessStatusCode();
    }

    public Task<SupportResponse> RequestSupportAsync(SupportRequest request) =>
        PostAsync<SupportResponse>("api/agent/support", request);

    public async Task ReportScreenShareAsync()
    {
        using var response = await http.PostAsync("api/agent/screenshare", null);
        response.EnsureSuccessStatusCode();
    }

    public Task<ExtraWorkProposalResult> ProposeExtraWorkAsync(ExtraWorkProposal proposal) =>
        PostAsync<ExtraWorkProposalResult>("api/agent/extra-work", proposal);

    private Task<T> PostAsync<T>(string path, object body) => ReadAsync<T>(http.PostAsJsonAsync(path, body));

    private static async Task<T> ReadAsync<T>(Task<HttpResponseMessage> call)
    {
        using var response = await call;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>()
            ?? throw new HttpRequestException("Empty answer", null, response.StatusCode);
    }
}
