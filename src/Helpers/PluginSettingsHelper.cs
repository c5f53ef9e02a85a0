/*
 * Validates the plugin's configuration against the Front API through read-only properties, each
 * returning true when its check passes. Failures are shown to the user with AddErrorMessage, and
 * several are also written to the log. Two getters have side effects: PinCorrect stores the
 * authenticated credentials and PaymentCorrect stores the chosen payment type on CaltaLinPlugin,
 * so code using those fields needs the matching check to have run and succeeded. PaymentCorrect
 * also reads CaltaLinPlugin.PaymentProcessor, which must be set before it is evaluated. Problems
 * are reported by returning false, except a missing category list, which throws, and exceptions
 * rewrapped by the Vid and KassId checks.
 */
using Get.Front.CaltaLin.Exceptions;
using Get.Front.CaltaLin.Properties;
using Resto.Front.Api;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Get.Front.CaltaLin.Helpers
{
    internal class PluginSettingsHelper
    {
        /// <summary>
        /// Проверяет, корректный ли пин-код
        /// </summary>
        internal static bool PinCorrect {
            get {
                // Any exception from authentication is treated as a wrong PIN: the user sees the
                // error message and the getter returns false instead of throwing. A null result
                // also yields false.
                try
                {
                    // Side effect: reading this property stores the credentials on CaltaLinPlugin,
                    // so later calls that need credentials depend on this check having run first.
                    CaltaLinPlugin.Credentials
                        = PluginContext.Operations.AuthenticateByPin(Settings.Default.Pin);
                    return CaltaLinPlugin.Credentials != null;
                }
                catch (Exception)
                {
                    PluginContext.Operations.AddErrorMessage("Некорректный пин-код. Исправьте пин-код в конфигурационном файле плагина и перезагрузите iikoFront.",
                        "UralCorpit Plugin");
                    return false;
                }
            }
        }
        /// <summary>
        /// Проверяет, корректны ли категории
        /// </summary>
        /// <exception cref="CategorySettingException"></exception>
        internal static bool CategoryCorrect {
            get {
                var categories = PluginContext.Operations.GetProductCategories()
                    ?? new List<Resto.Front.Api.Data.Assortment.IProductCategory>();

                // An empty or missing category list in the settings is a hard failure. After the
                // user message it throws CategorySettingException rather than returning false, and
                // this is checked before the host's categories are examined.
                if (Settings.Default.Categories == null || Settings.Default.Categories.Count == 0)
                {
                    PluginContext.Operations.AddErrorMessage("Не заполнено поле категорий в конфигурационном файле. Заполните конфигурационный файл и перезагрузите iikoFront.",
                       "UralCorpit Plugin");
                    throw new CategorySettingException("Category field in the configuration file is not filled in. Fill out the config and restart iikoFront.");
                }
                if (categories.Count == 0)
                {
                    PluginContext.Operations.AddErrorMessage("Не найдено ни одной категории. Создайте категорию и присвойте ее блюдам, которые должны участвовать в корпоративном питании.",
                        "UralCorpit Plugin");
                    PluginContext.Log.Error("No categories found. Create a category and assign it to dishes that should be included in corporate catering.");
                    return false;
                }

                // Keeps only host categories whose Name matches an entry in the configured list.
                // For a configured list of "Lunch" and host categories named "Lunch" and "Drinks",
                // one remains and the check passes.
                categories = categories
                    .Where(c => Settings.Default.Categories.Contains(c.Name))
                    .ToList() ?? new List<Resto.Front.Api.Data.Assortment.IProductCategory>();

                if (categories.Count == 0)
                {
                    PluginContext.Operations.AddErrorMessage("Категории из конфигурационного файла не найдены в iikoFront. Компенсация не будет применяться к заказам в случае отсутствия у блюд указанных категорий. Настройте категории в iikoOffice\\iikoChain перед началом работы.",
                        "UralCorpit Plugin");
                    PluginContext.Log.Error("Categories from configuration file not found in iikoFront. Compensation will not be applied to orders if dishes do not belong to the specified categories. Set up categories in iikoOffice\\iikoChain before starting work.");
                    return false;
                }

                return true;
            }
        }
        /// <summary>
        /// Проверяет корректность выбранного типа оплаты
        /// </summary>
        internal static bool PaymentCorrect {
            get {
                // Only enabled payment types registered for the plugin's payment system key count,
                // and a null result from the host is treated as none.
                var serverPayments = PluginContext.Operations.GetActivePaymentTypes(CaltaLinPlugin.PaymentProcessor.PaymentSystemKey)?
                    .Where(p => p.IsEnabled).ToList() ?? new List<Resto.Front.Api.Data.Payments.IPaymentType>();

                // Exactly one such type must exist; zero, and two or more, are both rejected with
                // a message and a false result.
                if (serverPayments.Count == 0)
                {
                    PluginContext.Operations.AddErrorMessage("Отсутствует тип оплаты. Создайте тип оплаты.",
                        "UralCorpit Plugin");
                    PluginContext.Log.Error("Payment type missing. Create a payment type and try it out.");
                    return false;
                }
                else if (serverPayments.Count > 1)
                {
                    PluginContext.Operations.AddErrorMessage("Найдено больше одного типа оплаты. Удалите лишние типы оплаты.",
                        "UralCorpit Plugin");
                    PluginContext.Log.Error("More than one payment type found. Remove unnecessary payment types and try again.");
                    return false;
                }
                else
                {
                    var paymentType = serverPayments.First();

                    // The single type is accepted only if it is not hidden, does not print a
                    // cheque, is combinable with other payments and is fiscalized as a discount.
                    // Any one of these being wrong rejects it and leaves
                    // CaltaLinPlugin.PaymentType unchanged.
                    if (!paymentType.IsHidden && !paymentType.PrintCheque
                        && paymentType.IsCombinable && paymentType.FiscalizeAsDiscount)
                    {
                        CaltaLinPlugin.PaymentType = paymentType;
                    }
                    else
                    {
                        PluginContext.Operations.AddErrorMessage("Тип оплаты настроен некорректно. Настройте корректный тип оплаты.",
                        "UralCorpit Plugin");
                        PluginContext.Log.Error("Payment type is configured incorrectly. Set up the correct payment type and try again.");
                        return false;
                    }
                }
                // On the accepting path PaymentType was just assigned, so this returns true.
                return CaltaLinPlugin.PaymentType != null;
            }
        }
        /// <summary>
        /// Проверяет корректно ли значение вида
        /// </summary>
        internal static bool VidCorrect {
            get {
                try
                {
                    // Vid must be non-empty and every character must satisfy char.IsDigit, so
                    // "123" passes while "", "12a" and "-5" fail; char.IsDigit also accepts
                    // non-Latin Unicode decimal digits. Any exception while reading settings is
                    // rethrown as SettingsException carrying only the message.
                    if (string.IsNullOrEmpty(Settings.Default.Vid) ||
                    !Settings.Default.Vid.All(c => char.IsDigit(c)))
                    {
                        PluginContext.Operations.AddErrorMessage("Некорректное значение для Vid в конфигурационном файле. Плагин не будет запущен. Исправьте настройки и перезагрузите iikoFront.", "UralCorpit Plugin");
                        return false;
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    throw new SettingsException(ex.Message);
                }
            }
        }
        /// <summary>
        /// Проверяет корректно ли значение kassId
        /// </summary>
        internal static bool KassIdCorrect {
            get {
                try
                {
                    // Applies the same rule as VidCorrect to KassId: it must be a non-empty string
                    // of digits only, with failures reported and exceptions rewrapped the same
                    // way.
                    if (string.IsNullOrEmpty(Settings.Default.KassId) ||
                        !Settings.Default.KassId.All(c => char.IsDigit(c)))
                    {
                        PluginContext.Operations.AddErrorMessage("Некорректное значение для KassId в конфигурационном файле. Плагин не будет запущен. Исправьте настройки и перезагрузите iikoFront.", "UralCorpit Plugin");
                        return false;
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    throw new SettingsException(ex.Message);
                }
            }
        }
    }
}
