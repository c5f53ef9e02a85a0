/*
 * Holds per-order guest state: the order id and number, the scanned card, and the maximum
 * compensation sum. DialogHandler creates it with CloseDateTime null and OrderClosed false and
 * stores it through CustomDataHandler.
 */
using Newtonsoft.Json;
using System;

namespace Get.Front.CaltaLin.DTOs
{
    internal class OrderData
    {
        [JsonProperty("Id")]
        internal Guid Id { get; set; }

        [JsonProperty("OrderNumber")]
        internal int OrderNumber { get; set; }

        [JsonProperty("CloseDateTime")]
        internal DateTime? CloseDateTime { get; set; }

        [JsonProperty("Card")]
        internal Card Card { get; set; }

        [JsonProperty("MaxSum")]
        internal int MaxSum { get; set; }

        [JsonProperty("OrderClosed")]
        internal bool OrderClosed { get; set; }

        [JsonProperty("PayOrderResponse")]
        internal PayOrderResponse PayOrderResponse { get; set; }
    }
}
