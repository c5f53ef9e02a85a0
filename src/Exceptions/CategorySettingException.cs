/*
 * Exception for category setting problems, with an optional message passed to Exception.
 */
using System;

namespace Get.Front.CaltaLin.Exceptions
{
    internal class CategorySettingException : Exception
    {
        public CategorySettingException() { }

        public CategorySettingException(string message) : base(message) { }
    }
}
