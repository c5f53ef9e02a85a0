namespace Get.Front.CaltaLin.Constants
{
    internal class Consts
    {
        /// <summary>
        /// The same sender name that the handlers write out as a literal in their popups.
        /// </summary>
        internal const string Sender = "GalmeNex Plugin";
        internal const string OrderExternalKey = "GalmeNex";
    }
}
