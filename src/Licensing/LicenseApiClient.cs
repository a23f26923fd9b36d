/*
 * Sends licence, check-in and support requests as JSON POSTs through one shared HttpClient and
 * turns each answer into a response object. The four licence operations share PostAsync, while
 * CheckInAsync and SupportAsync repeat its pattern with their own acceptance test. Each call
 * serializes the request with LicenseJson, reads the body as text and tries to parse it. It keeps
 * the parsed reply only when the expected fields are present, and otherwise builds a message from
 * the HTTP status code. Timeouts, cancellations and transport failures become an error field in
 * the result, so callers inspect fields instead of catching those exceptions.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ElraTro.Licensing
{
    /// <summary>
    /// Talks to the ElraTro licence server: activation, trial, refresh, deactivation, check-in and
    /// support requests. Every call has a timeout and can be cancelled. A network failure or a reply
    /// that cannot be read comes back as a message in the response instead of an exception, kept
    /// distinct from a refusal the server actually sent.
    /// </summary>
    public sealed class LicenseApiClient : IDisposable
    {
        /// <summary>
        /// Created once per instance and reused by every call, so requests share its base address
        /// and timeout.
        /// </summary>
        private readonly HttpClient _http;

        public LicenseApiClient(string serverUrl, TimeSpan? timeout = null)
        {
            _http = new HttpClient { BaseAddress = new Uri(serverUrl.TrimEnd('/') + "/"), Timeout = timeout ?? TimeSpan.FromSeconds(30) };
        }

        /// <summary>
        /// Activate and trial send an ActivationRequest, refresh and deactivate send a
        /// RefreshRequest, and all four share PostAsync's rule for accepting a reply.
        /// </summary>
        public Task<LicenseResponse> ActivateAsync(ActivationRequest request, CancellationToken ct = default) =>
            PostAsync("api/activate", request, ct);

        public Task<LicenseResponse> StartTrialAsync(ActivationRequest request, CancellationToken ct = default) =>
            PostAsync("api/trial", request, ct);

        public Task<LicenseResponse> RefreshAsync(RefreshRequest request, CancellationToken ct = default) =>
            PostAsync("api/refresh", request, ct);

        public Task<LicenseResponse> DeactivateAsync(RefreshRequest request, CancellationToken ct = default) =>
            PostAsync("api/deactivate", request, ct);

        // Licence check-in. A reply with a status is returned as the server sent it; anything else
        // (no answer, unreadable answer) is reported through NetworkError.
        public async Task<CheckInResponse> CheckInAsync(CheckInRequest request, CancellationToken ct = default)
        {
            try
            {
                using (var content = new StringContent(LicenseJson.Serialize(request), Encoding.UTF8, "application/json"))
                using (var response = await _http.PostAsync("api/checkin", content, ct).ConfigureAwait(false))
                {
                    var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    CheckInResponse parsed = null;
                    // A body that is not valid JSON leaves parsed null, so the reply falls through
                    // to the status-code message.
                    try { parsed = LicenseJson.Deserialize<CheckInResponse>(text); } catch { }

                    // The test ignores the HTTP code, so an error status whose body still names a
                    // status is returned as the server sent it.
                    if (parsed != null && !string.IsNullOrEmpty(parsed.Status))
                        return parsed;

                    // For example, a 502 whose body has no status gives "(502)" in NetworkError.
                    return new CheckInResponse { NetworkError = $"The license server gave an unexpected answer ({(int)response.StatusCode})." };
                }
            }
            catch (TaskCanceledException)
            {
                // An HttpClient timeout and a cancelled token both surface as
                // TaskCanceledException, so both give this message.
                return new CheckInResponse { NetworkError = "The license server did not answer in time." };
            }
            catch (HttpRequestException ex)
            {
                // GetBaseException exposes the innermost cause, such as the socket error.
                // UnreachableHint adds text only when the URL is not the default server.
                return new CheckInResponse { NetworkError = "Could not reach the license server (" + _http.BaseAddress?.Host + "): " + ex.GetBaseException().Message + LicenseEndpoints.UnreachableHint(_http.BaseAddress?.ToString()) };
            }
        }

        public async Task<SupportResponse> SupportAsync(SupportRequest request, CancellationToken ct = default)
        {
            try
            {
                using (var content = new StringContent(LicenseJson.Serialize(request), Encoding.UTF8, "application/json"))
                using (var response = await _http.PostAsync("api/support", content, ct).ConfigureAwait(false))
                {
                    var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    SupportResponse parsed = null;
                    try { parsed = LicenseJson.Deserialize<SupportResponse>(text); } catch { }

                    // A support reply counts when it reports success or carries an error; Ok false
                    // with no Error is treated as unreadable.
                    if (parsed != null && (parsed.Ok || parsed.Error != null))
                        return parsed;

                    // A 404 gets its own message, while every other unaccepted reply gets the
                    // generic text with the code.
                    return response.StatusCode == HttpStatusCode.NotFound
                        ? new SupportResponse { Error = "The support desk is not available on the licence server yet." }
                        : new SupportResponse { Error = $"The licence server gave an unexpected answer ({(int)response.StatusCode})." };
                }
            }
            catch (TaskCanceledException)
            {
                return new SupportResponse { Error = "The licence server did not answer in time. Check the internet connection." };
            }
            catch (HttpRequestException ex)
            {
                // Unlike the licence and check-in calls, no test-server hint is appended here.
                return new SupportResponse { Error = "Could not reach the licence server (" + _http.BaseAddress?.Host + "): " + ex.GetBaseException().Message };
            }
        }

        private async Task<LicenseResponse> PostAsync(string path, object body, CancellationToken ct)
        {
            try
            {
                using (var content = new StringContent(LicenseJson.Serialize(body), Encoding.UTF8, "application/json"))
                using (var response = await _http.PostAsync(path, content, ct).ConfigureAwait(false))
                {
                    var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    LicenseResponse parsed = null;
                    // A parse failure is swallowed on purpose, so the status code decides the
                    // message below.
                    try { parsed = LicenseJson.Deserialize<LicenseResponse>(text); } catch { }

                    // A reply counts only when it carries a licence, an error or an OTP request. Any
                    // other body is replaced by a message chosen from the status code: a success code
                    // gives "unexpected reply", anything else gives "refused" with the number, e.g. 503.
                    if (parsed != null && (parsed.License != null || parsed.Error != null || parsed.OtpRequired))
                        return parsed;

                    return new LicenseResponse
                    {
                        Error = response.IsSuccessStatusCode
                            ? "The license server sent an unexpected reply."
                            : $"The license server refused the request ({(int)response.StatusCode})."
                    };
                }
            }
            catch (TaskCanceledException)
            {
                // This message also covers a cancelled token, not only a timeout.
                return new LicenseResponse { Error = "The license server did not answer in time. Check the internet connection and try again." };
            }
            catch (HttpRequestException ex)
            {
                return new LicenseResponse
                {
                    Error = "Could not reach the license server (" + _http.BaseAddress?.Host + "): " + ex.GetBaseException().Message +
                            ". Check the internet connection, or use offline activation." + LicenseEndpoints.UnreachableHint(_http.BaseAddress?.ToString())
                };
            }
        }

        /// <summary>
        /// A call made after Dispose throws ObjectDisposedException from HttpClient, which none of
        /// the catch blocks handle.
        /// </summary>
        public void Dispose() => _http.Dispose();
    }
}
