/*
 * Manages the plugin's payment on an order. AddPayment sums the non-deleted items whose category
 * is listed in Settings.Categories and replaces any payment of CaltaLinPlugin.PaymentType with one
 * for that sum. It then lowers that payment to the guest's MaxSum and saves the OrderData.
 * CheckProcessedPayment runs with a payment-screen navigation context and warns when a processed
 * plugin payment exceeds the total of qualifying items, or when no such items remain. After each
 * change, the order is read again by id so that later steps see its current payments.
 */
using Get.Front.CaltaLin.Constants;
using Get.Front.CaltaLin.DTOs;
using Get.Front.CaltaLin.Extensions;
using Get.Front.CaltaLin.Properties;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.OperationContexts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Get.Front.CaltaLin.Handlers
{
    internal class OrderHandler
    {
        /// <summary>
        /// Shows a popup and adds nothing when no item qualifies or when the qualifying total is
        /// below MaxSum. Any exception is logged and shown in a popup, never thrown.
        /// </summary>
        internal static void AddPayment((IOrder order, IOperationService operationService, Resto.Front.Api.UI.IViewManager viewManager) tuple,
            OrderData orderData)
        {
            try
            {
                // An item with no category qualifies only if Settings.Categories contains an empty
                // string. A null Items list gives an empty list.
                var orderProductItems = tuple.order.Items?.OfType<IOrderProductItem>().Where(i => !i.Deleted && Settings.Default.Categories.Contains(i.Product.Category?.Name ?? string.Empty))
                    .ToList() ?? new List<IOrderProductItem>();

                if (!orderProductItems.Any())
                {
                    tuple.viewManager.ShowOkPopup(Consts.Sender, "Невозможно добавить компенсацию в заказ. У блюд отсутсвуют категориии, указанные в конфигурационном файле.");
                    return;
                }

                // Only the first payment of the plugin type is found and deleted before the new
                // one is added.
                var existingPayment = tuple.order.Payments.FirstOrDefault(p => p.Type.Id == CaltaLinPlugin.PaymentType.Id);

                if (existingPayment != null)
                {
                    tuple.operationService.DeletePaymentItem(existingPayment, tuple.order, CaltaLinPlugin.Credentials);

                    // The order is read again by id so that the payment lookups below see the list
                    // after the deletion.
                    tuple.order = tuple.operationService.GetOrderById(tuple.order.Id);
                }

                var paymentSum = orderProductItems.Sum(p => p.ResultSum);

                // Example: qualifying items totalling 300 with a MaxSum of 500 are refused. With
                // 800, the payment is first added as 800 and then cut to 500.
                if (paymentSum < orderData.MaxSum)
                {
                    tuple.viewManager.ShowOkPopup("RenveRel Plugin \nВНИМАНИЕ", "Сумма к оплате блюд, на которые распространяется компенсация,\nменьше суммы компенсации, доступной гостю. \nПредложите гостю дополнить заказ блюдами с категориями, \nна которые распространяется компенсация, или выберите иной тип оплаты", "Закрыть");
                    return;
                }

                tuple.operationService.AddPaymentItem(paymentSum, null, CaltaLinPlugin.PaymentType, tuple.order, CaltaLinPlugin.Credentials);

                tuple.order = tuple.operationService.GetOrderById(tuple.order.Id);

                existingPayment = tuple.order.Payments.FirstOrDefault(p => p.Type.Id == CaltaLinPlugin.PaymentType.Id);

                // The new payment is looked up again on the fresh order, and MaxSum is passed for
                // all three sum arguments.
                tuple.operationService.ChangePaymentItemSum(orderData.MaxSum, orderData.MaxSum, orderData.MaxSum, existingPayment, tuple.order, CaltaLinPlugin.Credentials);

                // The guest data is saved only after the sum change succeeds; an exception earlier
                // leaves it unsaved.
                CustomDataHandler.AddOrUpdate(orderData);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex);

                tuple.viewManager.ShowOkPopup(Consts.Sender, "Ошибка добавления оплаты в заказ. Попробуйте еще раз или обратитесь в техническую поддержку.");
            }
        }

        /// <summary>
        /// Returns without action when the order has no plugin payment or when that payment is not
        /// Processed.
        /// </summary>
        internal static void CheckProcessedPayment((IOrder order, IPointOfSale pointOfSale, IOperationService operationService, Resto.Front.Api.UI.IViewManager viewManager, INavigatingToPaymentScreenOperationContext context) tuple)
        {
            try
            {
                var processedPayment = tuple.order.Payments.FirstOrDefault(p => p.Type.Id == CaltaLinPlugin.PaymentType.Id);

                if (processedPayment == null)
                {
                    return;
                }

                if (processedPayment.Status != PaymentStatus.Processed)
                {
                    return;
                }

                var orderProductItems = tuple.order.Items?.OfType<IOrderProductItem>().Where(i => !i.Deleted && Settings.Default.Categories.Contains(i.Product.Category?.Name ?? string.Empty))
                    .ToList() ?? new List<IOrderProductItem>();

                // Example: a processed payment of 500 passes when qualifying items total 500 or
                // more. A total of 400, or no qualifying items at all, raises the warning.
                if (orderProductItems.Any())
                {
                    if (processedPayment.Sum <= orderProductItems.Sum(p => p.ResultSum))
                    {
                        return;
                    }
                }

                var message = $"В заказе присутствует проведенный платеж '{processedPayment.Type.Name}' на сумму {processedPayment.Sum:C2}. Однако, состав заказа не подходит под условия списания компенсации. Удалите платеж вручную или дополните заказ необходимыми позициями для списания компенсации.";

                // The warning goes both to the order's error messages and to a popup, and this
                // path throws nothing.
                tuple.operationService.AddErrorMessage(message, Consts.Sender);
                tuple.viewManager.ShowOkPopup(Consts.Sender, message);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex);

                // Any failure during the check is logged and rethrown as
                // OperationCanceledException with a message for the cashier.
                throw new OperationCanceledException("Ошибка проверки заказа перед переходом на экран кассы. Обратитесь в техническую поддержку.");
            }
        }
    }
}
