/*
 * Exception for general settings problems, with an optional message passed to Exception.
 */
using System;

namespace Get.Front.CaltaLin.Exceptions
{
    internal class SettingsException : Exception
    {
        public SettingsException() { }

        public SettingsException(string message) : base(message) { }
    }
}
