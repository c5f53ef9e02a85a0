/*
 * Registers one button on the payment screen when constructed and removes it on Dispose by
 * disposing the subscription the front returned. On each click, the order, operation service and
 * view manager go to DialogHandler.SearchClient. Only if it returns true is the OrderData it
 * filled passed to OrderHandler.AddPayment.
 */
using Get.Front.CaltaLin.DTOs;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using System;

namespace Get.Front.CaltaLin.Handlers
{
    /// <summary>
    /// The payment-screen button that binds a guest by card and puts the allowance on the order.
    /// </summary>
    internal class ButtonsHandler : IDisposable
    {
        private readonly IDisposable _button;

        internal ButtonsHandler()
        {
            _button = PluginContext.Operations.AddButtonToPaymentScreen("Корпоративное питание", false, true, OnButtonClick).subscription;
        }

        private static void OnButtonClick((IOrder order, IOperationService os, IViewManager vm, (Guid buttonId, string caption, bool isChecked, string iconGeometry) state) args)
        {
            if (DialogHandler.SearchClient(args, out OrderData orderData))
                OrderHandler.AddPayment((args.order, args.os, args.vm), orderData);
        }

        public void Dispose()
        {
            _button.Dispose();
        }
    }
}
