/*
 * Starts the plugin by registering a payment processor as a payment system, subscribing a handler
 * to navigation to the payment screen, and creating an API client and a button handler, all kept
 * in one static disposable set. It then validates the configured settings: a bad PIN, Vid or
 * KassId shuts the plugin down, while category or payment-type problems are only logged. Dispose
 * releases everything registered.
 */
using System.Reactive.Disposables;
using Get.Front.CaltaLin.Api;
using Get.Front.CaltaLin.Extensions;
using Get.Front.CaltaLin.Handlers;
using Get.Front.CaltaLin.Helpers;
using Get.Front.CaltaLin.Processors;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Get.Front.CaltaLin.Exceptions;
using Get.Front.CaltaLin.Properties;
using System;

namespace Get.Front.CaltaLin
{
    [PluginLicenseModuleId(21016318)]
    internal class CaltaLinPlugin : IFrontPlugin
    {
        /// <summary>
        /// Static, so each construction replaces it and Dispose releases the set from the latest
        /// construction.
        /// </summary>
        private static CompositeDisposable _subs;

        internal static PaymentProcessor PaymentProcessor;
        internal static ICredentials Credentials;
        internal static IPaymentType PaymentType;

        public CaltaLinPlugin()
        {
            try
            {
                // Registrations collect in a set that _subs holds from the start, so if one
                // throws, Dispose still releases the ones already added.
                var subs = _subs = new CompositeDisposable();

                // The processor goes into a static field before it is registered, so code outside
                // this class can reach it through CaltaLinPlugin.PaymentProcessor.
                subs.Add(PaymentProcessor = new PaymentProcessor());
                subs.Add(PluginContext.Operations.RegisterPaymentSystem(PaymentProcessor));
                // The handler runs on every navigation to the payment screen until the set is
                // disposed.
                subs.Add(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(OrderHandler.CheckProcessedPayment));
                subs.Add(new ApiClient());
                subs.Add(new ButtonsHandler());

                // Checks run only after every registration is made, so a failing check leaves
                // those registrations in the set until Dispose.
                if (!PluginSettingsHelper.PinCorrect)
                    throw new AuthenticationException($"Incorrect PIN code. No employee with pin code {Settings.Default.Pin} found.");
                // Category and payment-type failures only log; startup continues and the success
                // message is still shown.
                if (!PluginSettingsHelper.CategoryCorrect)
                    PluginContext.Log.Error("Error checking category. Check that the category from the configuration file exists in iikoOffce\\iikoChain.");

                if (!PluginSettingsHelper.PaymentCorrect)
                    PluginContext.Log.Error("Error getting payment type. Check that the configured payment type is correct and try again.");
                if (!PluginSettingsHelper.VidCorrect)
                    throw new SettingsException("Incorrrect Vid.");
                if (!PluginSettingsHelper.KassIdCorrect)
                    throw new SettingsException("Incorrrect KassId.");

                PluginContext.Operations.AddNotificationMessage("Плагин корпоративного питания успешно запущен.", "Corpit Plugin");
            }
            catch (SettingsException ex)
            {
                PluginContext.Log.Error(ex);
                PluginContext.Shutdown();
            }
            catch (UriFormatException uriEx)
            {
                // A malformed URL is the only case that also shows an error message before
                // shutdown.
                PluginContext.Operations.AddErrorMessage("Некорректный формат URL в конфигурационном файле. Исправьте URL и попробуйте еще раз.", "Corpit Plugin");
                PluginContext.Log.Error(uriEx);
                PluginContext.Shutdown();
            }
            catch (CategorySettingException catEx)
            {
                PluginContext.Log.Error(catEx);
                PluginContext.Shutdown();
            }
            catch (AuthenticationException codEx)
            {
                PluginContext.Log.Error(codEx);
                PluginContext.Shutdown();
            }
            catch (Exception ex)
            {

                // Any other exception is logged without shutdown, so the plugin stays loaded with
                // whatever was registered before the failure.
                PluginContext.Log.Error(ex);
            }
        }

        public void Dispose()
        {
            _subs?.Dispose();
        }
    }
}
