/*
 * Calls a remote HTTP service to look up cards and to record or reverse payments, turning its JSON
 * replies into DTOs. The constructor builds a static HttpClient that all four static calls share,
 * so an ApiClient must be constructed before any call, and disposing any instance disposes that
 * shared client. Each call goes through Request, which posts to a URL relative to the configured
 * base address and throws on a non-success status. Each caller then decides whether a failure is
 * rethrown or turned into null.
 */
using Get.Front.CaltaLin.DTOs;
using Get.Front.CaltaLin.Extensions;
using Get.Front.CaltaLin.Properties;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Get.Front.CaltaLin.Api
{
    internal class ApiClient : IDisposable
    {
        private const string _source = nameof(ApiClient);
        /// <summary>
        /// Static, yet replaced by every new ApiClient, so the most recently constructed instance's
        /// client serves all requests.
        /// </summary>
        private static HttpClient _httpClient;

        internal ApiClient()
        {
            // The callback accepts a certificate only when the policy errors are None.
            var httpHandler = new HttpClientHandler()
            {
                ServerCertificateCustomValidationCallback = (sender, cert, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None
            };

            _httpClient = new HttpClient(httpHandler)
            {
                BaseAddress = new Uri(Settings.Default.BaseUrl),
                Timeout = TimeSpan.FromSeconds(30)
            };
        }

        private static async Task<string> Request(string url)
        {
            try
            {
                // These are process-wide settings and are applied again on every request.
                System.Net.ServicePointManager.Expect100Continue = true;
                System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls12;

                if (Settings.Default.FullLog)
                    Resto.Front.Api.PluginContext.Log.Info($"Request url - [GET][{url}]");

                // This sends a POST with no body. A 30-second timeout surfaces as
                // TaskCanceledException, which the catch filter below does not match, so it passes
                // straight to the caller.
                var response = await _httpClient.PostAsync(url, null).ConfigureAwait(false);
                var responseString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (Settings.Default.FullLog)
                    Resto.Front.Api.PluginContext.Log.Info($"Response [{response.StatusCode}]: {Newtonsoft.Json.JsonConvert.SerializeObject(responseString)}");

                // This exception is thrown inside the try, so the catch below also shows the user
                // message for HTTP error statuses before rethrowing.
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"Error request [GET][{url}]:\n" +
                        $"StatusCode: {response.StatusCode};\n" +
                        $"Reason: {response.ReasonPhrase};\n" +
                        $"Content: {responseString}.");

                return responseString;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is System.Net.WebException)
            {
                // The message is shown through the front operations API, then the same exception
                // continues to the caller.
                Resto.Front.Api.PluginContext.Operations.AddErrorMessage("Проверьте подключение к интернету. Не удалось отправить запрос.", "Canteen Plugin");
                throw;
            }
        }

        /// <summary>
        /// Network failures propagate to the caller. An empty body, bad JSON or a timeout is logged
        /// and yields null.
        /// </summary>
        internal static async Task<CompensationInfo> GetCard(uint fcard, uint ncard)
        {
            try
            {
                var response = await Request($"getTalon24?fcard={fcard}&ncard={ncard}&Vid={Settings.Default.Vid}").ConfigureAwait(false) ?? string.Empty;

                if (string.IsNullOrEmpty(response))
                    throw new Exception($"Card {ncard} not found or other troubles of Ethernets.");

                return Newtonsoft.Json.JsonConvert.DeserializeObject<CompensationInfo>(response);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is System.Net.WebException)
            {
                Resto.Front.Api.PluginContext.Log.Error(ex, _source);
                throw;
            }
            catch (Exception ex)
            {
                Resto.Front.Api.PluginContext.Log.Error(ex, _source);
                return null;
            }
        }

        /// <summary>
        /// Every failure, including network ones, is logged and yields null, so callers must check
        /// for null.
        /// </summary>
        internal static async Task<PayOrderResponse> PayOrder(OrderData orderData)
        {
            try
            {
                // MaxSum is sent as both amcom and SUM_GP, and Kol=1 marks a payment.
                var response = await Request($"setTalon24?fcard={orderData.Card.FCard}&ncard={orderData.Card.NCard}&amcom={orderData.MaxSum}&kassid={Settings.Default.KassId}&SUM_GP={orderData.MaxSum}&DATE={orderData.CloseDateTime}&Vid={Settings.Default.Vid}&Kol=1").ConfigureAwait(false) ?? string.Empty;

                if (string.IsNullOrEmpty(response))
                    throw new Exception($"Failed sended pay operation for order {orderData.OrderNumber}.");

                return Newtonsoft.Json.JsonConvert.DeserializeObject<PayOrderResponse>(response);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is System.Net.WebException)
            {
                Resto.Front.Api.PluginContext.Log.Error(ex, _source);
                return null;
            }
            catch (Exception ex)
            {
                Resto.Front.Api.PluginContext.Log.Error(ex, _source);
                return null;
            }
        }

        /// <summary>
        /// Builds the same request as PayOrder except Kol=-1. Unlike PayOrder, network failures are
        /// rethrown here, while other failures return null.
        /// </summary>
        internal static async Task<PayOrderResponse> ReturnPay(OrderData orderData)
        {
            try
            {
                Resto.Front.Api.PluginContext.Log.Info($"Returning pay operation for order {orderData.OrderNumber}.");

                var response = await Request($"setTalon24?fcard={orderData.Card.FCard}&ncard={orderData.Card.NCard}&amcom={orderData.MaxSum}&kassid={Settings.Default.KassId}&SUM_GP={orderData.MaxSum}&DATE={orderData.CloseDateTime}&Vid={Settings.Default.Vid}&Kol=-1").ConfigureAwait(false) ?? string.Empty;

                if (string.IsNullOrEmpty(response))
                    throw new Exception($"Failed sended pay operation for order {orderData.OrderNumber}.");

                return Newtonsoft.Json.JsonConvert.DeserializeObject<PayOrderResponse>(response);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is System.Net.WebException)
            {
                Resto.Front.Api.PluginContext.Log.Error(ex, _source);
                throw;
            }
            catch (Exception ex)
            {
                Resto.Front.Api.PluginContext.Log.Error(ex, _source);
                return null;
            }
        }

        /// <summary>
        /// Sends info=2 without Vid. The body is only checked for being non-empty, never parsed,
        /// and every exception propagates.
        /// </summary>
        internal static async Task CancelPayment(uint fCard, uint nCard)
        {
            try
            {
                var response = await Request($"getTalon24?fcard={fCard}&ncard={nCard}&info=2").ConfigureAwait(false) ?? string.Empty;

                if (string.IsNullOrEmpty(response))
                    throw new Exception($"Failed canceled payments for card {nCard}.");
            }
            catch (Exception)
            {
                throw;
            }
        }

        public void Dispose()
        {
            // This disposes the static client, so later calls fail until another ApiClient is
            // constructed.
            _httpClient?.Dispose();
        }
    }
}
