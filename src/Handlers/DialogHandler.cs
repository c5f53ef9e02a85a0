/*
 * Asks the cashier to scan a guest card and parses its track into two numbers. It then fetches the
 * guest's compensation entries through ApiClient and, when a usable compensation exists, stores a
 * new OrderData for the order through CustomDataHandler. SearchClient is the synchronous entry
 * point: it blocks on the async dialog and turns network and card-format exceptions into error
 * popups, returning false instead of throwing. Any earlier record for the same order id is removed
 * before the new one is added. The tuple's data part is passed along but not read here.
 */
using Get.Front.CaltaLin.Api;
using Get.Front.CaltaLin.Constants;
using Get.Front.CaltaLin.DTOs;
using Get.Front.CaltaLin.Extensions;
using Get.Front.CaltaLin.Properties;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Get.Front.CaltaLin.Handlers
{
    internal class DialogHandler
    {
        private const string _source = nameof(DialogHandler);

        /// <summary>
        /// Returns true only when a guest record was created and stored, and orderData is null on
        /// every false path. The false paths include a cancelled scan, a guest with no
        /// compensation, a failed store and any exception. Unexpected exceptions are only logged,
        /// with no popup.
        /// </summary>
        internal static bool SearchClient((IOrder order, IOperationService operationService, IViewManager viewManager, (Guid paymentItemId, string callbackUrl, bool closeOrder, string externalKey) data) tuple,
            out OrderData orderData)
        {
            try
            {
                // GetAwaiter().GetResult() rethrows the original exception rather than an
                // AggregateException, so the type filters below can match it.
                orderData = SearchClientDialog(tuple).ConfigureAwait(false).GetAwaiter().GetResult();

                return orderData != null;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is WebException)
            {
                orderData = null;

                // A network failure during the lookup shows a connection-error popup and reports
                // that no guest was added.
                tuple.viewManager.ShowErrorPopup("Не удалось добавить гостя в заказ. Проверьте подключение к интернету.");

                return false;
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentOutOfRangeException || ex is OverflowException)
            {
                // These come from the card parsing: a track too short for Substring, text that is
                // not decimal or hex digits, or a value beyond the uint range.
                orderData = null;

                tuple.viewManager.ShowErrorPopup("Некорректный формат карты. Попробуйте еще раз.");

                return false;
            }
            catch (Exception ex)
            {
                orderData = null;

                PluginContext.Log.Error(ex, _source);

                return false;
            }
        }

        /// <summary>
        /// Returns null when no card was read or no guest qualifies. Only a card-slider result with
        /// a non-empty Track2 is accepted; any other dialog result counts as a cancel.
        /// </summary>
        private static async Task<OrderData> SearchClientDialog((IOrder order, IOperationService operationService, IViewManager viewManager, (Guid paymentItemId, string callbackUrl, bool closeOrder, string externalKey) data) tuple)
        {
            var inputDialogSettings = new ExtendedInputDialogSettings
            {
                EnableCardSlider = true,
                TabTitleBarcode = "Отсканируйте карту гостя"
            };
            var inputDialogResult = tuple.viewManager.ShowExtendedInputDialog(Consts.Sender,
                "Просканируйте карту гостя",
                inputDialogSettings,
                null,
                null);

            var card = string.Empty;
            uint fcard = 0;
            uint ncard = 0;

            if (!(inputDialogResult is CardInputDialogResult result) || string.IsNullOrEmpty(result.Track2))
            {
                return null;
            }

            card = result.Track2;

            if (Settings.Default.FullLog)
            {
                // The raw track is written to the log only when FullLog is on.
                PluginContext.Log.Info($"[DialogHandler] - Scaned card: {card}");
            }

            // In hex mode the leading zero bytes are stripped before splitting, so the first two
            // remaining hex digits become fcard. For example "00A1B2C3" becomes "A1B2C3", giving
            // fcard 0xA1 and ncard 0xB2C3, and "0005003039" gives fcard 0x05.
            if (Settings.Default.HexFormat)
            {
                // An all-zero track such as "0000" ends up empty here, and the Substring call
                // below then throws ArgumentOutOfRangeException.
                for (; card.StartsWith("00"); card = card.Remove(0, 2)) { }
            }
            else
            {
                // Decimal tracks drop their commas, so "123,45678" becomes "12345678", which gives
                // fcard 123 from the first three digits and ncard 45678 from the rest.
                card = card.Replace(",", string.Empty);
            }

            // Hex mode takes the first two digits as fcard and decimal mode the first three. A
            // shorter track throws ArgumentOutOfRangeException, which SearchClient reports as a
            // bad card format.
            fcard = Settings.Default.HexFormat ? Convert.ToUInt32(card.Substring(0, 2), 16) : Convert.ToUInt32(card.Substring(0, 3));
            ncard = Settings.Default.HexFormat ? Convert.ToUInt32(card.Substring(2), 16) : Convert.ToUInt32(card.Substring(3));

            var compensationInfo = !string.IsNullOrEmpty(card) ? await SearchClient(tuple.viewManager, fcard, ncard).ConfigureAwait(false) : null;

            // A missing or empty "kompes" list is treated as a guest that could not be found.
            if (compensationInfo == null || compensationInfo.Compensations == null || compensationInfo.Compensations.Count == 0)
            {
                PluginContext.Log.Error($"Could not find guest with card number {ncard}.");

                tuple.viewManager.ShowErrorPopup("Не удалось найти или добавить гостя в заказ.");

                return null;
            }

            // Only an entry named exactly "Компенсация" is used; if several entries share that
            // name, the first one wins.
            var compensation = compensationInfo.Compensations.FirstOrDefault(x => x.Name == "Компенсация");

            // The guest qualifies only when both Amcom and Kol are positive; otherwise a warning
            // popup is shown and nothing is stored.
            if (compensation == null || compensation.Amcom <= 0 || compensation.Kol <= 0)
            {
                PluginContext.Log.Warn("No preferences for payment. The guest will not be added to the order.");

                tuple.viewManager.ShowErrorPopup("Нет преференций для оплаты. Гость не будет добавлен к заказу.");

                return null;
            }

            // Removes any earlier guest record for this order, so TryAdd below starts with no
            // record for this order id.
            if (CustomDataHandler.TryGet(tuple.order.Id, out _))
            {
                CustomDataHandler.Remove(tuple.order.Id);
            }

            // MaxSum is the Amcom of the matched entry, and the close fields start as null and
            // false.
            OrderData orderData = new OrderData
            {
                Id = tuple.order.Id,
                OrderNumber = tuple.order.Number,
                MaxSum = compensation.Amcom,
                Card = new Card(fcard, ncard),
                CloseDateTime = null,
                OrderClosed = false
            };

            // If storing fails, the caller gets null, so the guest is never reported as linked.
            if (!CustomDataHandler.TryAdd(orderData))
            {
                tuple.viewManager.ShowErrorPopup("Не удалось сохранить данные о госте в заказе. Обратитесь в техничкускую поддержку.");

                PluginContext.Log.Error($"Failed to add guest to order {tuple.order.Number} (id: {tuple.order.Id}).");

                return null;
            }

            PluginContext.Log.Info($"Guest successfully added to order {tuple.order.Number} (id: {tuple.order.Id}).");

            PluginContext.Operations.AddNotificationMessage($"Гость успешно привязан к заказу {tuple.order.Number}. Доступная компенсация: {orderData.MaxSum}; Всего доступных компенсаций: {compensation.Kol}",
                Consts.Sender);

            return orderData;
        }

        /// <summary>
        /// Only forwards the lookup, and vm is not used. Network exceptions are rethrown unchanged
        /// so that the catch filters in SearchClient handle them.
        /// </summary>
        private static async Task<CompensationInfo> SearchClient(IViewManager vm, uint fcard, uint ncard)
        {
            try
            {
                return await ApiClient.GetCard(fcard, ncard).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is WebException)
            {
                throw;
            }
        }
    }
}
