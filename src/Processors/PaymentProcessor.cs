/*
 * Connects a corporate meal compensation payment type to the POS front. Adding the payment checks
 * settings, qualifying dishes and the guest record that CustomDataHandler keeps per order id, asks
 * the card service for the guest's current allowance and sets the payment sum to it. Pay sends the
 * charge once, and deleting or returning a charged payment sends a refund and drops the record.
 * That record is the state shared by all these calls: OnPaymentAdded refreshes MaxSum, Pay saves
 * CloseDateTime before charging and OrderClosed after a zero Error, and the refund paths read
 * OrderClosed. Service calls are async but are waited on synchronously with
 * GetAwaiter().GetResult().
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net.Http;
using System.Net;
using System.Threading.Tasks;
using Get.Front.CaltaLin.Api;
using Get.Front.CaltaLin.DTOs;
using Get.Front.CaltaLin.Extensions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using Get.Front.CaltaLin.Helpers;
using Get.Front.CaltaLin.Handlers;

namespace Get.Front.CaltaLin.Processors
{
    internal class PaymentProcessor : IPaymentProcessor
    {
        /// <summary>
        /// Key and display name are the same literal.
        /// </summary>
        public string PaymentSystemKey => "UralCorpit";
        public string PaymentSystemName => "UralCorpit";
        public void Dispose()
        {
        }

        /// <summary>
        /// Runs when a cashier adds this payment type to an order. Each rejection shows a popup and
        /// deletes the item instead of throwing, except the dish-total check, which throws so its
        /// message reaches the cashier after the item is removed in the catch below.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                var thisTerminal = PluginContext.Operations.GetHostTerminal();
                // Only the terminal that last changed the order carries on. Any other terminal
                // returns without checks, so it neither calls the service nor deletes the item.
                if (order.LastChangedTerminalId != thisTerminal.Id)
                    return;

                if (!PluginSettingsHelper.PaymentCorrect)
                {
                    viewManager.ShowErrorPopup("Тип оплаты не настроен. Настройте тип оплаты и попробуйте еще раз.");
                    operationService.DeletePaymentItem(paymentItem, order, CaltaLinPlugin.Credentials);
                    return;
                }

                // A dish qualifies when it is not deleted and its category name is listed in the
                // Categories setting. A product without a category is tested as an empty name, and
                // a null Items collection gives an empty list.
                var dishes = order.Items?.OfType<IOrderProductItem>()
                   .Where(i => !i.Deleted && Properties.Settings.Default.Categories.Contains(i.Product.Category?.Name ?? string.Empty))
                   .ToList() ?? new List<IOrderProductItem>();

                if (!dishes.Any())
                {
                    viewManager.ShowErrorPopup("Невозможно добавить компенсацию в заказ. У блюд отсутсвуют категориии, указанные в конфигурационном файле.");
                    operationService.DeletePaymentItem(paymentItem, order, CaltaLinPlugin.Credentials);
                    return;
                }

                // Without a stored guest record for this order id there is no card to look up, so
                // the payment cannot be sized.
                if (!CustomDataHandler.TryGet(order.Id, out var orderData) || orderData == null)
                {
                    viewManager.ShowErrorPopup("Информация о госте не найдена в заказе. Тип оплаты будет удален.");
                    operationService.DeletePaymentItem(paymentItem, order, CaltaLinPlugin.Credentials);
                    return;
                }

                if (orderData.MaxSum == 0)
                {
                    viewManager.ShowErrorPopup("Максимальная сумма компенсации для данного гостя равна нулю. Тип оплаты будет удален.");
                    operationService.DeletePaymentItem(paymentItem, order, CaltaLinPlugin.Credentials);
                    return;
                }

                // оплата заказа была отправлена ранее. Выставляем так же как было в запросе
                if (orderData.OrderClosed)
                {
                    viewManager.ShowErrorPopup("Заказ уже был закрыт ранее. Применена ранее добавленная сумма на оплату.");
                    operationService.ChangePaymentItemSum(orderData.MaxSum, orderData.MaxSum, orderData.MaxSum, paymentItem, order, CaltaLinPlugin.Credentials);
                    return;
                }

                // A null result means GetCompensation already showed its own popup, so here the
                // item is only deleted.
                var compensation = GetCompensation(orderData, order, viewManager).ConfigureAwait(false).GetAwaiter().GetResult();
                if (compensation == null)
                {
                    operationService.DeletePaymentItem(paymentItem, order, CaltaLinPlugin.Credentials);
                    return;
                }
                // The service's fresh allowance replaces the one saved at the scan.
                orderData.MaxSum = compensation.Amcom;

                // Example: qualifying dishes total 300 and the allowance is 500, so 300 < 500
                // throws. A total of 500 or more passes, and the payment is then set to the whole
                // allowance.
                var amountDishes = dishes.Select(p => p.ResultSum).Sum();
                if (amountDishes < orderData.MaxSum)
                    throw new PaymentActionFailedException("ВНИМАНИЕ\nСумма к оплате блюд, на которые распространяется компенсация,\nменьше суммы компенсации, доступной гостю. \nПредложите гостю дополнить заказ блюдами с категориями, \nна которые распространяется компенсация, или выберите иной тип оплаты");

                // The same value is passed for all three sums. The record is saved only after the
                // sum is set, carrying the refreshed MaxSum.
                operationService.ChangePaymentItemSum(orderData.MaxSum, orderData.MaxSum, orderData.MaxSum, paymentItem, order, CaltaLinPlugin.Credentials);
                CustomDataHandler.AddOrUpdate(orderData);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is WebException)
            {
                viewManager.ShowErrorPopup("Проверьте подключение к интернету.");
                operationService.DeletePaymentItem(paymentItem, order, CaltaLinPlugin.Credentials);
            }
            catch (PaymentActionFailedException)
            {
                operationService.DeletePaymentItem(paymentItem, order, CaltaLinPlugin.Credentials);
                throw;
            }
            catch (Exception)
            {
                viewManager.ShowErrorPopup("Ошибка, при чтении\\получении данных. Обратитесь в техническую поддержку.");
                operationService.DeletePaymentItem(paymentItem, order, CaltaLinPlugin.Credentials);
            }
        }

        /// <summary>
        /// Called when the order is paid. Every check failure throws, so the front does not
        /// complete the payment with this type.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                if (!PluginSettingsHelper.PaymentCorrect)
                {
                    throw new PaymentActionFailedException("Тип оплаты не настроен. Настройте тип оплаты и попробуйте еще раз.", false);
                }

                // Prepayments of this type are refused outright.
                if (paymentItem.IsPrepay)
                {
                    throw new PaymentActionFailedException($"Ошибка оплаты. Нельзя добавить предоплату типом {paymentItem.Type.Name}");
                }

                var dishes = order.Items?.OfType<IOrderProductItem>()
                    .Where(i => !i.Deleted && Properties.Settings.Default.Categories.Contains(i.Product.Category?.Name ?? string.Empty))
                    .ToList() ?? new List<IOrderProductItem>();

                if (!dishes.Any())
                    throw new PaymentActionFailedException("Невозможно добавить компенсацию в заказ. У блюд отсутсвуют категориии, указанные в конфигурационном файле.");

                if (!CustomDataHandler.TryGet(order.Id, out var orderData) || orderData == null)
                    throw new PaymentActionFailedException("Нельзя проводить оплату с типом оплаты корпоративного питания без привязанного к заказу гостя.");

                if (orderData.MaxSum == 0)
                    throw new PaymentActionFailedException("Максимальная сумма компенсации для данного гостя равна нулю. Необходимо сделать возврат заказа и удалить тип оплаты корпоративного питания.");

                // A repeated Pay on an order already charged sends no second request. It only
                // compares the stored allowance with the item sum cut to an int. Example: MaxSum
                // 500 and sum 500.00 return quietly, while a sum of 450 throws.
                if (orderData.CloseDateTime != null && orderData.OrderClosed)
                {
                    // если суммы попались разными, выдаем ошибку. Запрошееный сервером объем компенсации и объем компенсации из заказа должены совпадать
                    if (orderData.MaxSum != (int)paymentItem.Sum)
                        throw new PaymentActionFailedException("Запрос на закрытие заказа уже был отправлен ранее. Списанная компенсация не совпадает с текущей.");
                    return;
                }

                // The close time is stored before the request. A crash or failure after this point
                // still leaves it saved, and OrderClosed stays false until a zero Error comes
                // back.
                orderData.CloseDateTime = DateTime.Now;
                CustomDataHandler.AddOrUpdate(orderData);
                // A null reply becomes the same failure as an error code.
                var response = ApiClient.PayOrder(orderData).ConfigureAwait(false).GetAwaiter().GetResult() ?? throw new PaymentActionFailedException("Ошибка оплаты. Обратитесь в техническую поддержку.");
                
                // Any code but 0 is a failure. The close time stays saved, so the next attempt
                // sends the request again.
                if (response.Error != 0)
                {
                    PluginContext.Log.Error($"Error pay order. Response: {response.Error}");
                    throw new PaymentActionFailedException($"Ошибка списания компенсации по заказу {orderData.OrderNumber}. Отмените оплату заказа и обратитесь в техническую поддержку.");
                }

                orderData.PayOrderResponse = response;
                // Only code 0 reaches this point and marks the order as charged.
                orderData.OrderClosed = response.Error == 0;
                CustomDataHandler.AddOrUpdate(orderData);

                PluginContext.Operations.AddNotificationMessage($"Списание компенсации по заказу {orderData.OrderNumber} прошло успешно.", "UralCorpit Plugin");
            }
            catch (PaymentActionFailedException pe)
            {
                // A new exception is built from the message alone, so any other argument the
                // original was created with, such as the false at the settings check, is not
                // carried over.
                throw new PaymentActionFailedException(pe.Message);
            }
            catch (Exception e)
            {
                // Any other failure is logged with the order number and id, and the cashier sees a
                // generic retry message.
                PluginContext.Log.Error($"Error sending pay for order {order.Number} ({order.Id}).");
                PluginContext.Log.Error(e);
                throw new PaymentActionFailedException("Ошибка оплаты заказа. Обратитесь в техническую поддержку или попробуйте еще раз.");
            }
        }

        /// <summary>
        /// Called before a payment item of this type is removed. A failed refund throws and so
        /// blocks the removal. The bool from DeletePayment is ignored, so an uncharged payment is
        /// simply allowed to go.
        /// </summary>
        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                // Запрос о возние происходит вне заказа (может быть отменен). Из-за этого не получится отменить запрос в OnPaymentAdded. По этому проверка на наличие респона в словаре. 
                DeletePayment(order);
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e);
                throw new PaymentActionFailedException("Ошибка возврата. Обратитесь в техническую поддержку.");
            }
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                // A null orderId gives an empty string and so Guid.Empty, which returns with
                // nothing done.
                Guid.TryParse(orderId?.ToString() ?? string.Empty, out var id);

                if (id == Guid.Empty)
                    return;

                // Only a record marked as charged gets a refund. A missing or uncharged record
                // returns quietly, and an uncharged record is left in the store.
                if (CustomDataHandler.TryGet(id, out var orderData) && orderData != null)
                {
                    if (orderData.OrderClosed)
                    {
                        var result = ReturnOrderPay(orderData);
                        if (result == null || result.Error != 0)
                        {
                            PluginContext.Log.Error($"ReturnPay result is {result?.Error}");
                            throw new PaymentActionFailedException("Ошибка возврата компенсация. Обратитесь в техническую поддержку.");
                        }

                        // Removing the record after the refund means a later delete or return for
                        // this order finds nothing and sends no second refund.
                        CustomDataHandler.Remove(id);
                        PluginContext.Operations.AddNotificationMessage("Возврат компенсации прошел успешно. Гость отвязан от заказа.", "UralCorpit Plugin");
                    }
                }
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e);
                throw new PaymentActionFailedException("Ошибка возврата. Обратитесь в техническую поддержку.");
            }
        }

        /// <summary>
        /// Silent payment is never offered, and the silent and emergency methods below do nothing.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// Returning false means this processor does not handle editing of preliminary payments.
        /// </summary>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        { 
        }
        

        /// <summary>
        /// Looks up the guest's card by its two card fields and picks the first compensation entry
        /// with the expected fixed name. It returns that entry, or null after a popup when the card
        /// or a usable entry is missing.
        /// </summary>
        private async Task<Compensation> GetCompensation(OrderData orderData, IOrder order, IViewManager vm)
        {
            try
            {
                var compensationResponse = await ApiClient.GetCard(orderData.Card.FCard, orderData.Card.NCard).ConfigureAwait(false);
                if (compensationResponse == null || compensationResponse.Compensations == null || compensationResponse.Compensations.Count == 0)
                {
                    PluginContext.Log.Error($"Could not find guest with card number {orderData.Card.NCard}.");
                    vm.ShowErrorPopup("Не удалось найти гостя с указанным в заказе номером каты.");
                    return null;
                }

                var compensation = compensationResponse.Compensations.FirstOrDefault(x => x.Name == "Компенсация");
                // An entry counts only with a positive amount in Amcom and a positive Kol. Either
                // at zero or below rejects the guest.
                if (compensation == null || compensation.Amcom <= 0 || compensation.Kol <= 0)
                {
                    PluginContext.Log.Warn("No preferences for payment. The guest will not be added to the order.");
                    vm.ShowErrorPopup("Нет преференций для оплаты. Гость не будет добавлен к заказу.");
                    return null;
                }

                // Builds a fresh record with the service's amount as MaxSum and copies the card,
                // closed flag, pay response and close time from the old one. Reassigning the
                // parameter does not change the caller's object, which updates its own MaxSum.
                orderData = new OrderData()
                {
                    Id = order.Id,
                    OrderNumber = order.Number,
                    MaxSum = compensation.Amcom,
                    Card = orderData.Card,
                    OrderClosed = orderData.OrderClosed,
                    PayOrderResponse = orderData.PayOrderResponse,
                    CloseDateTime = orderData.CloseDateTime
                };

                // A failed save shows a popup and throws a plain exception, which the general
                // catch below turns into a PaymentActionFailedException.
                if (!CustomDataHandler.TryAdd(orderData))
                {
                    vm.ShowErrorPopup("Не удалось сохранить данные о госте в заказе. Обратитесь в техничкускую поддержку.");
                    throw new Exception($"Failed to add guest to order {order.Number} (id: {order.Id}).");
                }

                return compensation;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is WebException)
            {
                // Network exceptions pass through as they are, so OnPaymentAdded can show its
                // connection message.
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
                vm.ShowErrorPopup($"Ошибка проверки заказа {order.Number}. Обратитесь в техническую поддержку.");
                // Wrapping the error lets OnPaymentAdded delete the item and rethrow the message
                // to the front.
                throw new PaymentActionFailedException(ex.Message);
            }
        }

        /// <summary>
        /// Returns null on any failure, including a null reply. Callers treat null the same as a
        /// non-zero Error.
        /// </summary>
        private static PayOrderResponse ReturnOrderPay(OrderData orderData)
        {
            try
            {
                var result = ApiClient.ReturnPay(orderData).ConfigureAwait(false).GetAwaiter().GetResult();
                // A null reply throws here only to reach the catch below, which logs the failure
                // and turns it into null.
                return result ?? throw new Exception("Error return pay order.");
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"Error return pay for order {orderData.OrderNumber} ({orderData.Id}).");
                PluginContext.Log.Error(e);
                return null;
            }
        }

        /// <summary>
        /// Returns true only when a charged order was refunded and its record removed. It returns
        /// false when there is no record or the order was never charged, and the deletion goes
        /// ahead; a failed refund throws, so the charged payment is not deleted.
        /// </summary>
        private static bool DeletePayment(IOrder order)
        {
            try
            {
                // A record that exists but was never charged is left in the store, and false is
                // returned.
                if (CustomDataHandler.TryGet(order.Id, out var orderData) && orderData != null)
                {
                    if (orderData.OrderClosed)
                    {
                        var result = ReturnOrderPay(orderData);
                        if (result == null || result.Error != 0)
                        {
                            PluginContext.Log.Error($"ReturnPay result is {result?.Error}");
                            throw new PaymentActionFailedException("Ошибка возврата компенсация. Обратитесь в техническую поддержку.");
                        }

                        // The record is removed only after a zero Error, so a failed refund keeps
                        // it and a retry can refund again.
                        CustomDataHandler.Remove(order.Id);
                        PluginContext.Operations.AddNotificationMessage("Возврат компенсации прошел успешно. Гость отвязан от заказа.", "UralCorpit Plugin");
                        return true;
                    }
                }
                return false;
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e);
                throw new PaymentActionFailedException("Ошибка возврата. Обратитесь в техническую поддержку.");
            }
        }
    }
}
