namespace Get.Front.CaltaLin.Constants
{
    internal class Consts
    {
        /// <summary>
        /// The sender name of the handlers' popups and messages.
        /// </summary>
        internal const string Sender = "GalmeNex Plugin";
        internal const string OrderExternalKey = "GalmeNex";
    }
}
