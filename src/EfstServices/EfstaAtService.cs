/*
 * Talks to the EFR service over plain HTTP, rebuilding every URL from the host and port in
 * ConfigService.Config at call time, so an address change applies to the next request. Most
 * operations go through Call, which serializes a request object to JSON, builds the request with
 * PostRequest, reads the body with GetResponse and deserializes it into the expected response
 * type. Render and GetSAFTReport use PostRequest directly and return raw text or bytes.
 * RegisterAudit and Configure first offer their item to the cache service and, if sending fails,
 * hand it to the cache instead of throwing. CheckError turns a non-OK server result into a
 * DeviceException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.EfstaAt.Helpers;
using Brarovo.Front.Api.EfstaAt.Resources;
using System.Runtime.CompilerServices;
using Brarovo.Front.Api.Exceptions;

namespace Brarovo.Front.Api.EfstaAt.EfstServices
{
    /// <summary>
    /// Holds no state of its own; every request reads the address from ConfigService.Config when it
    /// is built.
    /// </summary>
    static class EfstaAtService
    {
        /// <summary>
        /// Gets full URL from current host, port and path.
        /// </summary>
        static Uri GetFullUrl(string pathValue) =>
            new UriBuilder(Uri.UriSchemeHttp, ConfigService.Config.Host, ConfigService.Config.Port, pathValue)
                .Uri;

        /// <summary>
        /// Gets full URL from current host, port, path and extra value.
        /// </summary>
        static Uri GetFullUrl(string pathValue, string extraValue) =>
            new UriBuilder(Uri.UriSchemeHttp, ConfigService.Config.Host, ConfigService.Config.Port, pathValue, extraValue)
                .Uri;

        /// <summary>
        /// Connects to EFR service and registers a transaction.
        /// </summary>
        internal static EfstaAtProtocol.RootTransactionCompletion Register(EfstaAtProtocol.Transaction tra) =>
            Register<EfstaAtProtocol.RootTransactionCompletion>(new {Transaction = tra});

        internal static string Render()
        {
            // Issues a GET with no body; PostRequest writes a body only for POST, so the empty
            // string is never sent.
            var url = GetFullUrl("/render/text");
            var request = PostRequest(url, string.Empty, "GET");
            // An HTTP error status that still carries a body is not thrown here: GetResponse
            // returns that body as if it were the result.
            return GetResponse(request);
        }

        internal static byte[] GetSAFTReport(DateTime dateFrom, DateTime dateTill, string rn = null)
        {
            // Both dates are formatted as yyyy-MM-dd, so their time of day is dropped; rn is
            // appended as &rn= followed by its value as given, and only when it is neither null
            // nor empty.
            var urlBuilder = new UriBuilder(Uri.UriSchemeHttp, ConfigService.Config.Host, ConfigService.Config.Port, "/control/export",
                $"?from={dateFrom:yyyy-MM-dd}&till={dateTill:yyyy-MM-dd}{(!string.IsNullOrEmpty(rn) ? "&rn=" + rn : string.Empty)}");
            
            var request = PostRequest(urlBuilder.Uri, string.Empty, "GET");
            // Unlike GetResponse, this path catches no WebException, so an error status reaches
            // the caller as an exception with no logging here.
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var stream = response.GetResponseStream())
            {
                using (var ms = new MemoryStream())
                {
                    // The body is kept as raw bytes with no text decoding; it is buffered into a
                    // MemoryStream and copied out before the response streams are disposed.
                    stream.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Registers an audit-type event.
        /// </summary>
        /// <param name="auditEvent"></param>
        /// <param name="user">User data (used by such events like PluginStarted, UserLogon, ...)</param>
        /// <param name="descriptionParams">Dynamic params which will be inserted into Dsc.</param>
        internal static void RegisterAudit(EfstaAtProtocol.AuditEvent auditEvent, IUser user = null, params object[] descriptionParams)
        {
            // The factory combines the event template, the optional user and the description
            // parameters into the Audit that is sent.
            EfstaAtProtocol.Audit audit = EfstaAtProtocol.Factory.CreateAudit(auditEvent, user, descriptionParams);
            // When CacheIfNotEmpty returns true, the audit has been left to the cache service and
            // the method returns without contacting the service.
            if (EfstaAtPlugin.CacheService.CacheIfNotEmpty(audit))
                return;

            // Any failure here, whether transport, deserialization or a non-OK result, is caught
            // rather than propagated, and the audit goes to CacheAndDelayIfEmpty.
            try
            {
                EfstaAtProtocol.RootAuditCompletion result = Register<EfstaAtProtocol.RootAuditCompletion>(new {Audit = audit});
                // A non-OK code makes CheckError throw, which also lands in the catch below and
                // caches the audit.
                CheckError(result.AuditC.Result);
            }
            catch (Exception ex)
            {
                Log.Error("Couldn't send audit. " + ex.GetType().FullName + ": " + ex.Message); // Logging short version without stack trace
                EfstaAtPlugin.CacheService.CacheAndDelayIfEmpty(audit);
            }
        }

        /// <summary>
        /// Send a cached audit.
        /// </summary>
        internal static EfstaAtProtocol.RootAuditCompletion ResendAudit(EfstaAtProtocol.Audit audit)
        {
            // Unlike RegisterAudit, this skips the cache check, catches nothing and does not call
            // CheckError; the caller gets the raw completion or the exception.
            return Register<EfstaAtProtocol.RootAuditCompletion>(new { Audit = audit });
        }

        /// <summary>
        /// Connects to EFR service and registers a transaction or an audit.
        /// </summary>
        static TResponse Register<TResponse>(object requestDto) =>
            Call<TResponse>(requestDto, GetFullUrl("register"));

        /// <summary>
        /// Connects to EFR service and registers a void transaction.
        /// </summary>
        internal static EfstaAtProtocol.RootTransactionCompletion RegisterVoid(EfstaAtProtocol.TransactionCompletion tra) =>
            Call<EfstaAtProtocol.RootTransactionCompletion>(new EfstaAtProtocol.VoidingTransaction(tra),
                GetFullUrl("register/void"));

        /// <summary>
        /// Configures EFR service with the device.
        /// </summary>
        internal static void Configure()
        {
            // Same send-or-cache pattern as RegisterAudit, applied to the device configuration.
            EfstaAtProtocol.Configuration cfg = EfstaAtProtocol.Factory.CreateConfiguration();
            if (EfstaAtPlugin.CacheService.CacheIfNotEmpty(cfg))
                return;

            // GetEfrCfgUrl makes its own GET before the real call, so a failure of that probe is
            // also caught below and leads to caching cfg.
            try
            {
                EfstaAtProtocol.ConfigurationCompletion result = Call<EfstaAtProtocol.ConfigurationCompletion>(
                    new
                    {
                        Configuration = cfg
                    },
                    GetEfrCfgUrl(cfg));
                CheckError(result.Result);
            }
            catch (Exception ex)
            {
                Log.Error("Couldn't send cfg. " + ex.GetType().FullName + ": " + ex.Message); // Logging short version without stack trace
                EfstaAtPlugin.CacheService.CacheAndDelayIfEmpty(cfg);
            }
        }

        /// <summary>
        /// Reconfigures EFR service with the device.
        /// </summary>
        internal static EfstaAtProtocol.ConfigurationCompletion Reconfigure(EfstaAtProtocol.Configuration cfg) =>
            Call<EfstaAtProtocol.ConfigurationCompletion>(new
                {
                    Configuration = cfg
                },
                GetEfrCfgUrl(cfg, logFullInfo: false));

        /// <summary>
        /// Picks the RN query value by first asking the service, with a 2 second timeout, whether
        /// RN_TT is set; if not, RN=def is used, otherwise RN is built from the store location and
        /// terminal, e.g. location FR042 and terminal 1 give ?RN=FR042_1, while an empty location
        /// gives ?RN=1. logFullInfo is passed through so Reconfigure keeps this probe's logging
        /// short.
        /// </summary>
        static Uri GetEfrCfgUrl(EfstaAtProtocol.Configuration cfg, bool logFullInfo = true)
        {
            if (!Call<EfstaAtProtocol.ConfigurationCompletion>(null, GetFullUrl("cfg", "?RN=def"), "GET",
                    logFullInfo: logFullInfo, timeout: 2 * 1000).RN_TT)
                return GetFullUrl("cfg", "?RN=def");
            return GetFullUrl("cfg",
                $"?RN={(string.IsNullOrEmpty(cfg.Store.TransactionLocation) ? string.Empty : cfg.Store.TransactionLocation + "_")}{cfg.Terminal.TransactionTerminal}");
        }

        /// <summary>
        /// Gets state of EFR service to determine if the service is configured or it is not.
        /// </summary>
        internal static EfstaAtProtocol.EfrState GetEfrState(bool logFullInfo = true) =>
            Call<EfstaAtProtocol.EfrState>(null, GetFullUrl("state"), "GET", logFullInfo: logFullInfo, timeout: 2 * 1000);

        /// <summary>
        /// Checks if a result is correct, logs warning or throws an exception.
        /// </summary>
        internal static void CheckError(EfstaAtProtocol.Result result)
        {
            // Если были ошибки, то бросаем exception
            if (result.ResultCode != EfstaAtProtocol.ResultCode.OK)
            {
                // A null DebugMessage is replaced by an empty list so string.Join prints nothing
                // instead of failing; each debug line is indented by four spaces.
                Log.Error("Error occured." + Environment.NewLine +
                          $"  ResultCode: {result.ResultCode}{Environment.NewLine}" +
                          $"  ErrorCode: {result.ErrorCodeStr}{Environment.NewLine}" +
                          $"  UserMessage: {result.UserMessage}{Environment.NewLine}" +
                          $"  DebugMessage:{Environment.NewLine}    {string.Join(Environment.NewLine +"    ", result.DebugMessage ?? new List<string>())}");
                // The exception carries the server's UserMessage when present, otherwise a generic
                // resource text.
                throw new DeviceException(result.UserMessage ?? EfstaAtResources.EfrDataExchangeError);
            }
            // Если была "диагностика", то логируем с warn-уровнем
            if (result.ErrorCodeStr != null || result.UserMessage != null || result.DebugMessage != null)
            {
                // An OK result with any diagnostic field set is still accepted and does not throw.
                Log.Warn("Warning occured." + Environment.NewLine +
                          $"  ResultCode: {result.ResultCode}{Environment.NewLine}" +
                          $"  ErrorCode: {result.ErrorCodeStr}{Environment.NewLine}" +
                          $"  UserMessage: {result.UserMessage}{Environment.NewLine}" +
                          $"  DebugMessage:{Environment.NewLine}    {string.Join(Environment.NewLine + "    ", result.DebugMessage ?? new List<string>())}");
            }
        }

        /// <summary>
        /// Connects to EFR service.
        /// </summary>
        static TResponse Call<TResponse>(object requestDto, Uri url, string httpMethod = "POST",
            [CallerMemberName] string callerName = null, int? timeout = null, bool logFullInfo = true)
        {
            // CallerMemberName supplies the calling member's name, e.g. Reconfigure or
            // GetEfrState, so each log line shows which operation ran; when GetEfrCfgUrl probes
            // the service the line shows GetEfrCfgUrl.
            Log.Info($"{nameof(EfstaAtService)}.{callerName} {httpMethod} {url}");
            // For GET calls requestDto is null; the serialized text is then ignored by
            // PostRequest, which only writes a body for POST.
            string requestDtoAsString = JsonHelper.SerializeToJson(requestDto, logFullInfo);
            var request = PostRequest(url, requestDtoAsString, httpMethod, timeout, logFullInfo);
            var responseAsString = GetResponse(request, logFullInfo);
            // logFullInfo is passed to every step so that frequent callers such as state polling
            // can keep their logs to one line.
            return JsonHelper.DeserializeFromJson<TResponse>(responseAsString, logFullInfo);
        }

        /// <summary>
        /// Prepares POST request.
        /// </summary>
        static HttpWebRequest PostRequest(Uri url, string data, string httpMethod, int? timeoutInMilliseconds = null, bool logFullInfo = true)
        {
            HttpWebRequest request;
            try
            {
                request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = httpMethod;
                // Without a value, HttpWebRequest's default timeout of 100 seconds applies; only
                // GetEfrState and the cfg probe in GetEfrCfgUrl pass 2000 ms.
                if (timeoutInMilliseconds.HasValue)
                    request.Timeout = timeoutInMilliseconds.Value;
                // The comparison is exact and case-sensitive: only the string POST gets a content
                // type and a body.
                if (httpMethod == "POST")
                {
                    request.ContentType = "application/json; encoding='utf-8'";
                    var finalData = Encoding.UTF8.GetBytes(data);
                    // ContentLength is the UTF-8 byte count, not the character count, so text with
                    // non-ASCII characters is sized correctly.
                    request.ContentLength = finalData.Length;
                    // Opening the request stream already connects, so network errors for POST can
                    // surface here rather than in GetResponse.
                    using (var stream = request.GetRequestStream())
                        stream.Write(finalData, 0, finalData.Length);
                }
            }
            catch (Exception ex)
            {
                // Logs either the full exception or a one-line summary depending on logFullInfo,
                // then rethrows the original exception unchanged.
                const string logPrefix = nameof(EfstaAtService) + "." + nameof(PostRequest) + ".";
                if (logFullInfo)
                    Log.Error(logPrefix, ex);
                else
                    Log.Error(logPrefix + " " + ex.GetType().FullName + ": " + ex.Message); // Logging short version without stack trace
                throw;
            }

            return request;
        }

        /// <summary>
        /// Gets response properly with processing of possible exceptions.
        /// </summary>
        static string GetResponse(HttpWebRequest request, bool logFullInfo = true)
        {
            // When the server answers with an error status and a response body, that body is
            // returned instead of throwing, so callers can deserialize the server's Result and
            // CheckError can report it.
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                    return GetResponse(response);
            }
            catch (WebException webEx) when (webEx.Response != null)
            {
                // The log shows the numeric and the named status, e.g. (500) InternalServerError.
                var resp = (HttpWebResponse)webEx.Response;
                var message = $"{nameof(EfstaAtService)}.{nameof(GetResponse)}. {nameof(WebExceptionStatus)}: {webEx.Status}, " +
                              $"{nameof(HttpStatusCode)}: ({(int)resp.StatusCode}) {resp.StatusCode}.";
                if (logFullInfo)
                    Log.Error(message, webEx);
                else
                    Log.Error(message + " " + webEx.GetType().FullName + ": " + webEx.Message); // Logging short version without stack trace
                try
                {
                    return GetResponse(resp); // sometime error is transmitted in response body (statusCode 412, 500)
                }
                catch (Exception ex)
                {
                    if (logFullInfo)
                        Log.Error($"{nameof(EfstaAtService)}.{nameof(GetResponse)}.", ex);
                    else
                        Log.Error($"{nameof(EfstaAtService)}.{nameof(GetResponse)}. " + ex.GetType().FullName + ": " + ex.Message); // Logging short version without stack trace

                    // If the error body cannot be read, the read failure is rethrown, not the
                    // original WebException.
                    throw;
                }
            }
            catch (WebException webEx)
            {
                // A WebException without a response, such as a timeout or a refused connection, is
                // only logged and rethrown.
                var message =
                    $"{nameof(EfstaAtService)}.{nameof(GetResponse)}. {nameof(WebExceptionStatus)}: {webEx.Status}.";
                if (logFullInfo)
                    Log.Error(message, webEx);
                else
                    Log.Error(message + " " + webEx.GetType().FullName + ": " + webEx.Message); // Logging short version without stack trace
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure while reading is logged the same way and rethrown.
                if (logFullInfo)
                    Log.Error($"{nameof(EfstaAtService)}.{nameof(GetResponse)}.", ex);
                else
                    Log.Error($"{nameof(EfstaAtService)}.{nameof(GetResponse)}. " + ex.GetType().FullName + ": " + ex.Message); // Logging short version without stack trace
                throw;
            }
        }

        /// <summary>
        /// Gets response from a successful HTTP request.
        /// </summary>
        static string GetResponse(HttpWebResponse response)
        {
            // StreamReader decodes as UTF-8 by default and honours a byte-order mark if present.
            using (var stream = response.GetResponseStream())
            using (var streamReader = new StreamReader(stream))
                return streamReader.ReadToEnd();
        }
    }
}
