/*
 * Exception for payment setting problems, with an optional message passed to Exception.
 */
using System;

namespace Get.Front.CaltaLin.Exceptions
{
    internal class PaymentSettingsException : Exception
    {
        public PaymentSettingsException() { }

        public PaymentSettingsException(string message) : base(message) { }
    }
}
